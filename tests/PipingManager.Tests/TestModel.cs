using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Xunit;

// GlobalErrorRegistry, the licence settings and the stand-in's last UIApplication are shared state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PipingManager.Tests
{
    /// <summary>
    /// A small model on the Revit API stand-in: two levels, a pipe type, two piping system types
    /// and an active view.
    /// </summary>
    internal class TestModel
    {
        public Document Doc { get; } = new Document();
        public Level Ground { get; }
        public Level Upper { get; }
        public PipeType PipeType { get; }
        public PipingSystemType ColdWater { get; }
        public PipingSystemType HotWater { get; }

        public TestModel()
        {
            Ground = Level.Create(Doc, 0);
            Upper = Level.Create(Doc, 10);
            PipeType = new PipeType(Doc, "Standard");
            ColdWater = new PipingSystemType(Doc, "Domestic Cold Water");
            HotWater = new PipingSystemType(Doc, "Domestic Hot Water");
            Doc.ActiveView = new View(Doc, "Level 1");
        }

        public Pipe Pipe(XYZ start, XYZ end, PipingSystemType systemType = null, Level level = null)
        {
            return Autodesk.Revit.DB.Plumbing.Pipe.Create(Doc, (systemType ?? ColdWater).Id, PipeType.Id, (level ?? Ground).Id, start, end);
        }

        /// <summary>
        /// A piping system holding every connector of the given elements.
        /// </summary>
        public PipingSystem System(PipingSystemType systemType, string name, params Element[] members)
        {
            var system = PipingSystem.Create(Doc, systemType.Id, name);
            var connectors = new ConnectorSet();
            foreach (var connector in members.SelectMany(Connectors))
                connectors.Insert(connector);
            system.Add(connectors);
            return system;
        }

        public static Connector[] Connectors(Element element)
        {
            var manager = element is MEPCurve curve ? curve.ConnectorManager : ((FamilyInstance)element).MEPModel.ConnectorManager;
            return manager.Connectors.Cast<Connector>().ToArray();
        }

        public static XYZ P(double x, double y, double z = 0) => new XYZ(x, y, z);
    }
}
