// Stand-in for the Revit API (RevitAPI.dll): in-memory, no rendering, no undo.
// MEP: connectors, MEP curves, family instances (fittings) and systems.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB;

public class Connector
{
    internal readonly List<Connector> links = new();
    internal MEPSystem system;
    // Fittings only: place relative to the owner's LocationPoint, outward direction, radius.
    internal XYZ offset = XYZ.Zero, direction = XYZ.BasisZ;
    internal double radius;
    internal ConnectorType type = ConnectorType.End;

    internal Connector(ConnectorManager manager, int id) { ConnectorManager = manager; Id = id; }

    public ConnectorManager ConnectorManager { get; }
    public Element Owner => ConnectorManager.Owner;
    public int Id { get; }
    /// <summary>
    /// In this stub every connector reports a round profile and the piping domain. In Revit these
    /// follow the connector's owner, so duct and cable tray connectors can be rectangular or oval
    /// and belong to other domains.
    /// </summary>
    public ConnectorProfileType Shape => ConnectorProfileType.Round;
    public Domain Domain => Domain.DomainPiping;
    public ConnectorType ConnectorType => type;
    public MEPSystem MEPSystem => system;
    public bool IsConnected => links.Count > 0;
    // A connector in a system also refers to the system's logical connector.
    public ConnectorSet AllRefs => new(system == null ? links : links.Append(system.logical));
    public XYZ Origin => CoordinateSystem.Origin;

    // BasisZ points out of the owner: a pipe's start faces back along the pipe, its end forward.
    public Transform CoordinateSystem
    {
        get
        {
            if (Owner.Location is not LocationCurve { Curve: var c })
                return Transform.FromBasisZ(((LocationPoint)Owner.Location).Point + offset, direction);
            var d = (c.GetEndPoint(1) - c.GetEndPoint(0)).Normalize();
            return Transform.FromBasisZ(c.GetEndPoint(Id), Id == 0 ? -d : d);
        }
    }

    public double Radius
    {
        get => Owner is MEPCurve m ? m.Diameter / 2 : radius;
        set { if (Owner is MEPCurve m) m.Diameter = 2 * value; else radius = value; }
    }

    // Links both connectors; when only one side is in a system, the other side's network joins it.
    // An end connector takes one physical link only.
    public void ConnectTo(Connector connector)
    {
        if (connector == null || connector == this || links.Contains(connector)) return;
        if (IsConnected || connector.IsConnected)
            throw new InvalidOperationException("The connector is already connected to another connector.");
        links.Add(connector);
        connector.links.Add(this);
        if (system != null && connector.system == null) system.Join(connector.Owner);
        else if (connector.system != null && system == null) connector.system.Join(Owner);
    }

    public void DisconnectFrom(Connector connector)
    {
        if (type == ConnectorType.Logical || connector?.type == ConnectorType.Logical)
            throw new InvalidOperationException("A logical connection cannot be disconnected.");
        links.Remove(connector);
        connector?.links.Remove(this);
    }
}

public class ConnectorSet : IEnumerable
{
    readonly List<Connector> items = new();
    public ConnectorSet() { }
    internal ConnectorSet(IEnumerable<Connector> connectors) { items.AddRange(connectors); }
    public bool Insert(Connector item)
    {
        if (item == null || items.Contains(item)) return false;
        items.Add(item); return true;
    }
    public bool Contains(Connector item) => items.Contains(item);
    public int Size => items.Count;
    public bool IsEmpty => items.Count == 0;
    public IEnumerator GetEnumerator() => items.ToList().GetEnumerator();
}

public class ConnectorManager
{
    internal readonly List<Connector> list = new();
    internal ConnectorManager(Element owner, int count)
    {
        Owner = owner;
        for (int i = 0; i < count; i++) list.Add(new Connector(this, i));
    }
    public Element Owner { get; }
    public ConnectorSet Connectors => new(list);
}

public class MEPModel
{
    internal MEPModel(Element owner, int connectors) { ConnectorManager = new ConnectorManager(owner, connectors); }
    public ConnectorManager ConnectorManager { get; }

    internal MEPModel CopyFor(Element owner)
    {
        var copy = new MEPModel(owner, Conns.Count);
        for (int i = 0; i < Conns.Count; i++)
        {
            var (from, to) = (Conns[i], copy.Conns[i]);
            (to.offset, to.direction, to.radius) = (from.offset, from.direction, from.radius);
        }
        return copy;
    }

    internal List<Connector> Conns => ConnectorManager.list;
}

public class MEPCurveType : ElementType
{
    internal MEPCurveType(Document document, string name, BuiltInCategory category, string familyName)
        : base(document, name, category, familyName) { }
}

// A straight run between two end connectors (0 at the curve's start, 1 at its end).
public class MEPCurve : Element
{
    LocationCurve location;
    ConnectorManager connectors;
    Level level;

    internal MEPCurve(Document document, ElementId systemTypeId, ElementId typeId, Level level, Line line) : base(document)
    {
        (this.typeId, this.systemTypeId, this.level) = (typeId ?? ElementId.InvalidElementId, systemTypeId ?? ElementId.InvalidElementId, level);
        (location, connectors) = (new LocationCurve(line), new ConnectorManager(this, 2));
    }

    public ConnectorManager ConnectorManager => connectors;
    public MEPSystem MEPSystem => connectors.list.Select(c => c.system).FirstOrDefault(s => s != null);
    public double Diameter { get; set; } = 1.0 / 12;
    public override Location Location => location;
    public Level ReferenceLevel { get => level != null && level.IsValidObject ? level : null; set => level = value; }
    public override ElementId LevelId => ReferenceLevel?.Id ?? ElementId.InvalidElementId;

    internal override bool Typed => true;
    internal override bool Accepts(ElementType type) => type is MEPCurveType && type.Cat == Cat;
    internal override IList<Connector> Conns => connectors.list;

    double MiddleZ => (location.Curve.GetEndPoint(0).Z + location.Curve.GetEndPoint(1).Z) / 2;

    internal override void DefineParameters()
    {
        base.DefineParameters();
        DefineSystemParameters();
        Def(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, "Diameter", StorageType.Double, () => Diameter,
            v => { Diameter = (double)v; return true; });
        // Changes the level only: the geometry stays where it is.
        Def(BuiltInParameter.RBS_START_LEVEL_PARAM, "Reference Level", StorageType.ElementId, () => LevelId,
            v => Document.GetElement((ElementId)v) is Level l && (level = l) != null);
        Def(BuiltInParameter.RBS_OFFSET_PARAM, "Middle Elevation", StorageType.Double, () => MiddleZ - LevelElevation,
            v => location.Move(new XYZ(0, 0, LevelElevation + (double)v - MiddleZ)));
    }

    internal override Element CopyTo(XYZ translation)
    {
        var copy = (MEPCurve)CloneNew();
        copy.location = new LocationCurve(location.Curve.CreateTransformed(Transform.CreateTranslation(translation)));
        copy.connectors = new ConnectorManager(copy, 2);
        return copy;
    }
}

public class FamilySymbol : ElementType
{
    internal FamilySymbol(Document document, string name, BuiltInCategory category, string familyName)
        : base(document, name, category, familyName) { }
}

public class FamilyInstance : Element
{
    LocationPoint location;
    MEPModel mepModel;
    Level level;

    internal FamilyInstance(Document document, FamilySymbol symbol, Level level, XYZ point) : base(document) =>
        (typeId, this.level, location) = (symbol.Id, level, new LocationPoint(point));

    public FamilySymbol Symbol { get => Document.GetElement(typeId) as FamilySymbol; set => ChangeTypeId(value.Id); }
    public MEPModel MEPModel => mepModel;
    public override Location Location => location;
    public override ElementId LevelId => level != null && level.IsValidObject ? level.Id : ElementId.InvalidElementId;

    internal override BuiltInCategory Cat => (Document.GetElement(typeId) as ElementType)?.Cat ?? BuiltInCategory.INVALID;
    internal override bool Typed => true;
    internal override bool Accepts(ElementType type) => type is FamilySymbol && type.Cat == Cat;
    internal override IList<Connector> Conns => mepModel?.Conns ?? (IList<Connector>)Array.Empty<Connector>();
    internal void AttachModel(MEPModel model) => mepModel = model;

    internal override void DefineParameters()
    {
        base.DefineParameters();
        if (mepModel != null) DefineSystemParameters();
        Def(BuiltInParameter.FAMILY_LEVEL_PARAM, "Level", StorageType.ElementId, () => LevelId,
            v => Document.GetElement((ElementId)v) is Level l && (level = l) != null); // geometry stays
        Def(BuiltInParameter.INSTANCE_ELEVATION_PARAM, "Elevation from Level", StorageType.Double,
            () => location.Point.Z - LevelElevation,
            v => location.Move(new XYZ(0, 0, LevelElevation + (double)v - location.Point.Z)));
    }

    internal override Element CopyTo(XYZ translation)
    {
        var copy = (FamilyInstance)CloneNew();
        copy.location = new LocationPoint(location.Point + translation);
        copy.mepModel = mepModel?.CopyFor(copy);
        return copy;
    }
}

public class MEPSystemType : ElementType
{
    internal MEPSystemType(Document document, string name, BuiltInCategory category, string familyName)
        : base(document, name, category, familyName) { }
}

// A system made of connectors; its members are the owners of those connectors.
public class MEPSystem : Element
{
    internal readonly List<Connector> connectors = new();
    internal readonly Connector logical;
    string name;

    internal MEPSystem(Document document, ElementId systemTypeId, string name) : base(document)
    {
        typeId = systemTypeId ?? ElementId.InvalidElementId;
        var prefix = document.GetElement(typeId)?.Name ?? "System";
        for (int n = 1; string.IsNullOrEmpty(name); n++)
            if (!NameTaken(prefix + " " + n)) name = prefix + " " + n;
        this.name = name;
        logical = new ConnectorManager(this, 1).list[0];
        logical.type = ConnectorType.Logical;
    }

    public override string Name { get => name; set => name = value; }

    public ElementSet Elements
    {
        get
        {
            var set = new ElementSet();
            foreach (var e in connectors.Select(c => c.Owner).Where(o => o.IsValidObject).OrderBy(o => o.Id.Value))
                set.Insert(e);
            return set;
        }
    }

    // Each connector joins this system; its owner becomes a member and takes the system's type.
    public void Add(ConnectorSet connectors)
    {
        foreach (Connector c in connectors)
        {
            if (c.system == this) continue;
            c.system?.connectors.Remove(c);
            c.system = this;
            this.connectors.Add(c);
            c.Owner.systemTypeId = typeId;
        }
    }

    internal override bool Typed => true;
    internal override bool Accepts(ElementType type) => type is MEPSystemType && type.Cat == Cat;
    internal override void TypeChanged() => connectors.ForEach(c => c.Owner.systemTypeId = typeId);

    bool NameTaken(string candidate) =>
        Document.elements.Values.OfType<MEPSystem>().Any(s => s != this && s.name == candidate);

    // The element's free connectors join, then everything linked to them that is in no system yet.
    internal void Join(Element element)
    {
        var joined = element.Conns.Where(c => c.system == null).ToList();
        if (joined.Count == 0) return;
        foreach (var c in joined) { c.system = this; connectors.Add(c); }
        element.systemTypeId = typeId;
        foreach (var other in joined.SelectMany(c => c.links).ToList())
            if (other.system == null) Join(other.Owner);
    }
}
