// Stand-in for the Revit API (RevitAPI.dll): in-memory, no rendering, no undo.
// Pipes, piping systems and the fitting factories of Document.Create.
using System;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Plumbing
{
    public class PipeType : MEPCurveType
    {
        // Stand-in: in Revit pipe types come with the template or by Duplicate.
        public PipeType(Document doc, string name) : base(doc, name, BuiltInCategory.OST_PipeCurves, "Pipe Types") { }
    }

    public class Pipe : MEPCurve
    {
        internal Pipe(Document document, ElementId systemTypeId, ElementId typeId, Level level, Line line)
            : base(document, systemTypeId, typeId, level, line) { }

        internal override BuiltInCategory Cat => BuiltInCategory.OST_PipeCurves;

        public static Pipe Create(Document document, ElementId systemTypeId, ElementId pipeTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint) =>
            new(document, systemTypeId, pipeTypeId, document.GetElement(levelId) as Level, Line.CreateBound(startPoint, endPoint));

        // A pipe between the connectors, linked to both, with the start connector's size and system type.
        public static Pipe Create(Document document, ElementId pipeTypeId, ElementId levelId, Connector startConnector, Connector endConnector)
        {
            var pipe = new Pipe(document, startConnector.Owner.systemTypeId, pipeTypeId, document.GetElement(levelId) as Level,
                Line.CreateBound(startConnector.Origin, endConnector.Origin)) { Diameter = startConnector.Radius * 2 };
            pipe.Conns[0].ConnectTo(startConnector);
            pipe.Conns[1].ConnectTo(endConnector);
            return pipe;
        }
    }

    public class FlexPipe : MEPCurve
    {
        internal FlexPipe(Document document, ElementId systemTypeId, ElementId typeId, Level level, Line line)
            : base(document, systemTypeId, typeId, level, line) { }
        internal override BuiltInCategory Cat => BuiltInCategory.OST_FlexPipeCurves;
    }

    public class PipingSystemType : MEPSystemType
    {
        // Stand-in: in Revit system types come with the template or by Duplicate.
        public PipingSystemType(Document doc, string name) : base(doc, name, BuiltInCategory.OST_PipingSystem, "Piping System") { }
    }

    public class PipingSystem : MEPSystem
    {
        internal PipingSystem(Document document, ElementId systemTypeId, string name) : base(document, systemTypeId, name) { }

        internal override BuiltInCategory Cat => BuiltInCategory.OST_PipingSystem;
        public ElementSet PipingNetwork => Elements;

        // An empty system; an empty name gets "<type name> N".
        public static PipingSystem Create(Document document, ElementId pipingSystemTypeId, string name) =>
            new(document, pipingSystemTypeId, name);
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    // Reached by DB.Document.Create.
    public class Document
    {
        readonly Autodesk.Revit.DB.Document doc;
        internal Document(Autodesk.Revit.DB.Document document) { doc = document; }

        public FamilyInstance NewElbowFitting(Connector connector1, Connector connector2) => NewFitting("Elbow", connector1, connector2);
        public FamilyInstance NewUnionFitting(Connector connector1, Connector connector2) => NewFitting("Union", connector1, connector2);
        public FamilyInstance NewTeeFitting(Connector connector1, Connector connector2, Connector connector3) =>
            NewFitting("Tee", connector1, connector2, connector3);

        // A pipe fitting at the first connector, with one connector facing and linked to each given one.
        FamilyInstance NewFitting(string family, params Connector[] targets)
        {
            if (targets.Any(c => c == null)) throw new ArgumentNullException(nameof(targets), "A connector is null.");
            var symbol = doc.elements.Values.OfType<FamilySymbol>()
                .FirstOrDefault(s => s.Cat == BuiltInCategory.OST_PipeFitting && s.FamilyName == family)
                ?? new FamilySymbol(doc, "Standard", BuiltInCategory.OST_PipeFitting, family);
            var first = targets[0].Owner;
            var origin = targets[0].Origin;
            var fitting = new FamilyInstance(doc, symbol, doc.GetElement(first.LevelId) as Level, origin);
            var model = new MEPModel(fitting, targets.Length);
            fitting.AttachModel(model);
            fitting.systemTypeId = first.systemTypeId;
            for (int i = 0; i < targets.Length; i++)
            {
                var c = model.Conns[i];
                c.offset = targets[i].Origin - origin;
                c.direction = -targets[i].CoordinateSystem.BasisZ;
                c.radius = targets[i].Radius;
                c.ConnectTo(targets[i]);
            }
            return fitting;
        }
    }
}
