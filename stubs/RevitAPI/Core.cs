// Stand-in for the Revit API (RevitAPI.dll): in-memory, no rendering, no undo.
// Core model: ids, enums, Document, Element, types, categories, parameters, levels, units, collectors.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB;

public class ElementId : IEquatable<ElementId>
{
    public ElementId(long id) { Value = id; }
    public ElementId(BuiltInCategory category) : this((long)category) { }
    public ElementId(BuiltInParameter parameter) : this((long)parameter) { }
    public long Value { get; }
    public static ElementId InvalidElementId => new ElementId(-1);
    public bool Equals(ElementId other) => other is not null && other.Value == Value;
    public override bool Equals(object obj) => Equals(obj as ElementId);
    public override int GetHashCode() => Value.GetHashCode();
    public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
    public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(ElementId a, ElementId b) => !(a == b);
}

public enum BuiltInCategory
{
    INVALID = -1,
    OST_PipeCurves = -2008044, OST_PipeFitting = -2008049, OST_PipeAccessory = -2008055,
    OST_PipeInsulations = -2008122, OST_FlexPipeCurves = -2008050, OST_PipingSystem = -2008043,
    OST_MechanicalEquipment = -2001140, OST_PlumbingFixtures = -2001160, OST_Sprinklers = -2008099,
    OST_Levels = -2000240, OST_Views = -2000279,
}

// The numbers are recalled from Revit, not checked against it: code should use the names only.
public enum BuiltInParameter
{
    INVALID = -1,
    ELEM_TYPE_PARAM = -1002052, VIEW_NAME = -1002062,
    FAMILY_LEVEL_PARAM = -1001352, INSTANCE_ELEVATION_PARAM = -1001360,
    RBS_START_LEVEL_PARAM = -1114000, RBS_OFFSET_PARAM = -1114132,
    RBS_PIPE_DIAMETER_PARAM = -1140223, RBS_CONDUIT_DIAMETER_PARAM = -1140109, RBS_CABLETRAY_DIAMETER_PARAM = -1140124,
    RBS_SYSTEM_NAME_PARAM = -1140324, RBS_PIPING_SYSTEM_TYPE_PARAM = -1140325,
}

public enum StorageType { None = 0, Integer = 1, Double = 2, String = 3, ElementId = 4 }
public enum ElementTypeGroup { PipeType }
public enum ConnectorProfileType { Invalid = -1, Round = 0, Rectangular = 1, Oval = 2 }
public enum ConnectorType { Invalid = 0, End = 1, Curve = 2, Physical = 3, Reference = 4, Logical = 8 }
public enum Domain { DomainUndefined = 0, DomainHvac = 1, DomainElectrical = 2, DomainPiping = 3, DomainCableTrayConduit = 4 }
public enum UnitSystem { Imperial = 0, Metric = 1 }

public class Document
{
    internal readonly SortedDictionary<long, Element> elements = new();
    internal readonly List<FailureMessage> failures = new();
    readonly Dictionary<ElementTypeGroup, ElementId> defaults = new();
    readonly Dictionary<BuiltInCategory, Category> categories = new();
    readonly Units units = new(UnitSystem.Metric);
    Autodesk.Revit.Creation.Document create;
    long nextId = 1000;

    // Stand-in: an empty model.
    public Document() { }

    public string Title { get; internal set; } = "Project1";
    // The setter is a stand-in; Revit changes the active view through the UI.
    public View ActiveView { get; set; }
    public Autodesk.Revit.Creation.Document Create => create ??= new Autodesk.Revit.Creation.Document(this);

    public Element GetElement(ElementId id) =>
        id is null ? throw new ArgumentNullException(nameof(id)) : elements.TryGetValue(id.Value, out var e) ? e : null;
    public Units GetUnits() => units;
    public void Regenerate() { } // geometry and connectors are always current

    public ElementId GetDefaultElementTypeId(ElementTypeGroup defaultTypeId)
    {
        if (defaults.TryGetValue(defaultTypeId, out var id) && GetElement(id) is ElementType) return id;
        return elements.Values.OfType<Autodesk.Revit.DB.Plumbing.PipeType>().FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
    }

    public void SetDefaultElementTypeId(ElementTypeGroup defaultTypeId, ElementId typeId) => defaults[defaultTypeId] = typeId;

    public ICollection<ElementId> Delete(ElementId elementId)
    {
        var e = GetElement(elementId);
        if (e == null) return new List<ElementId>();
        foreach (var c in e.Conns)
        {
            foreach (var other in c.links.ToList()) c.DisconnectFrom(other);
            c.system?.connectors.Remove(c);
            c.system = null;
        }
        if (e is MEPSystem s)
        {
            foreach (var c in s.connectors) c.system = null;
            s.connectors.Clear();
        }
        elements.Remove(e.Id.Value);
        e.valid = false;
        if (ActiveView == e) ActiveView = null;
        return new List<ElementId> { e.Id };
    }

    // Queues the failure; the running transaction handles it on Commit.
    public FailureMessageKey PostFailure(FailureMessage failure)
    {
        failures.Add(failure);
        return new FailureMessageKey();
    }

    internal void Register(Element e)
    {
        e.Id = new ElementId(nextId++);
        elements[e.Id.Value] = e;
    }

    internal Category CategoryOf(BuiltInCategory c)
    {
        if (!Category.Names.ContainsKey(c)) return null;
        if (!categories.TryGetValue(c, out var cat)) categories[c] = cat = new Category(c);
        return cat;
    }
}

public class Element
{
    Dictionary<BuiltInParameter, Parameter> parameters;
    string name;
    internal ElementId typeId = ElementId.InvalidElementId;
    internal ElementId systemTypeId = ElementId.InvalidElementId;
    internal bool valid = true;

    internal Element(Document document) { Document = document; document.Register(this); }

    public Document Document { get; }
    public ElementId Id { get; internal set; }
    public bool Pinned { get; set; }
    public bool IsValidObject => valid;
    // An instance without a name of its own shows its type's name, as in Revit.
    public virtual string Name
    {
        get => name ?? (Document.GetElement(typeId) as ElementType)?.Name ?? string.Empty;
        set => name = value;
    }
    public Category Category => Document.CategoryOf(Cat);
    public virtual ElementId LevelId => ElementId.InvalidElementId;
    public virtual Location Location => null;

    public ElementId GetTypeId() => typeId;
    public bool CanHaveTypeAssigned() => Typed;
    public bool IsValidType(ElementId typeId) => Typed && Document.GetElement(typeId) is ElementType t && Accepts(t);
    public ElementId ChangeTypeId(ElementId typeId)
    {
        if (!IsValidType(typeId)) throw new ArgumentException("The type is not valid for this element.", nameof(typeId));
        this.typeId = typeId;
        TypeChanged();
        return Id;
    }

    public Parameter get_Parameter(BuiltInParameter parameterId) => FindParameter(parameterId);
    public Parameter LookupParameter(string name)
    {
        FindParameter(BuiltInParameter.INVALID);
        return parameters.Values.FirstOrDefault(p => p.Definition.Name == name);
    }

    internal virtual BuiltInCategory Cat => BuiltInCategory.INVALID;
    internal virtual bool Typed => false;
    internal virtual bool Accepts(ElementType type) => false;
    internal virtual void TypeChanged() { }
    internal virtual IList<Connector> Conns => Array.Empty<Connector>();
    internal double LevelElevation => (Document.GetElement(LevelId) as Level)?.Elevation ?? 0;

    internal virtual Parameter FindParameter(BuiltInParameter id)
    {
        if (parameters == null) { parameters = new(); DefineParameters(); }
        return parameters.TryGetValue(id, out var p) ? p : null;
    }

    internal virtual void DefineParameters()
    {
        if (Typed) Def(BuiltInParameter.ELEM_TYPE_PARAM, "Type", StorageType.ElementId, () => typeId,
            v => { if (!IsValidType((ElementId)v)) return false; ChangeTypeId((ElementId)v); return true; });
    }

    internal void Def(BuiltInParameter id, string label, StorageType st, Func<object> get, Func<object, bool> set = null) =>
        parameters[id] = new Parameter(label, st, get, set);

    // System type and system name, shared by pipes and pipe fittings.
    internal void DefineSystemParameters()
    {
        Def(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM, "System Type", StorageType.ElementId, () => systemTypeId, v =>
        {
            systemTypeId = (ElementId)v;
            return true;
        });
        Def(BuiltInParameter.RBS_SYSTEM_NAME_PARAM, "System Name", StorageType.String, () =>
        {
            var names = Conns.Where(c => c.system != null).Select(c => c.system.Name).Distinct().ToList();
            return names.Count == 0 ? null : string.Join(", ", names);
        });
    }

    // A registered shallow copy with a new id; subclasses then renew their geometry and connectors.
    internal Element CloneNew()
    {
        var e = (Element)MemberwiseClone();
        e.parameters = null;
        e.valid = true;
        Document.Register(e);
        return e;
    }

    internal virtual Element CopyTo(XYZ translation) =>
        throw new InvalidOperationException($"{GetType().Name} elements cannot be copied.");
}

public class ElementType : Element
{
    readonly BuiltInCategory category;

    internal ElementType(Document document, string name, BuiltInCategory category, string familyName) : base(document) =>
        (Name, this.category, FamilyName) = (name, category, familyName);

    public string FamilyName { get; }
    internal override BuiltInCategory Cat => category;

    // A new type of the same kind with the same settings and a new name.
    public ElementType Duplicate(string name)
    {
        var t = (ElementType)CloneNew();
        t.Name = name;
        return t;
    }
}

public class Category
{
    internal static readonly Dictionary<BuiltInCategory, string> Names = new()
    {
        [BuiltInCategory.OST_PipeCurves] = "Pipes", [BuiltInCategory.OST_PipeFitting] = "Pipe Fittings",
        [BuiltInCategory.OST_PipeAccessory] = "Pipe Accessories", [BuiltInCategory.OST_PipeInsulations] = "Pipe Insulations",
        [BuiltInCategory.OST_FlexPipeCurves] = "Flex Pipes", [BuiltInCategory.OST_PipingSystem] = "Piping Systems",
        [BuiltInCategory.OST_MechanicalEquipment] = "Mechanical Equipment", [BuiltInCategory.OST_PlumbingFixtures] = "Plumbing Fixtures",
        [BuiltInCategory.OST_Sprinklers] = "Sprinklers", [BuiltInCategory.OST_Levels] = "Levels", [BuiltInCategory.OST_Views] = "Views",
    };

    internal Category(BuiltInCategory category) => (BuiltInCategory, Id, Name) = (category, new ElementId(category), Names[category]);

    public ElementId Id { get; }
    public string Name { get; }
    public BuiltInCategory BuiltInCategory { get; }

    public static Category GetCategory(Document document, ElementId categoryId) =>
        categoryId is null || categoryId.Value < int.MinValue || categoryId.Value > int.MaxValue
            ? null : document.CategoryOf((BuiltInCategory)(int)categoryId.Value);

    public static Category GetCategory(Document document, BuiltInCategory categoryId) => document.CategoryOf(categoryId);
}

public class Definition
{
    internal Definition(string name) { Name = name; }
    public string Name { get; }
}

// A live view on one value of an element: reading always reflects the element's current state.
public class Parameter
{
    readonly Func<object> get;
    readonly Func<object, bool> set;

    internal Parameter(string name, StorageType storageType, Func<object> get, Func<object, bool> set) =>
        (Definition, StorageType, this.get, this.set) = (new Definition(name), storageType, get, set);

    public Definition Definition { get; }
    public StorageType StorageType { get; }
    public bool HasValue => get() != null;
    public bool IsReadOnly => set == null;

    public double AsDouble() => get() is double d ? d : 0;
    public int AsInteger() => get() is int i ? i : 0;
    public string AsString() => StorageType == StorageType.String ? get() as string : null;
    public ElementId AsElementId() => get() as ElementId ?? ElementId.InvalidElementId;

    public bool Set(double value) => Put(StorageType.Double, value);
    public bool Set(int value) => Put(StorageType.Integer, value);
    public bool Set(string value) => Put(StorageType.String, value);
    public bool Set(ElementId value) => value is not null && Put(StorageType.ElementId, value);
    bool Put(StorageType st, object value) => st == StorageType && set != null && set(value);
}

public class Level : Element
{
    double elevation;

    internal Level(Document document, double elevation) : base(document) { this.elevation = elevation; }

    public static Level Create(Document document, double elevation)
    {
        var level = new Level(document, elevation);
        var taken = document.elements.Values.OfType<Level>().Where(l => l != level).Select(l => l.Name).ToHashSet();
        int n = taken.Count + 1;
        while (taken.Contains("Level " + n)) n++;
        level.Name = "Level " + n;
        return level;
    }

    internal override BuiltInCategory Cat => BuiltInCategory.OST_Levels;
    public double ProjectElevation => elevation;
    public double Elevation => elevation;

    internal override Element CopyTo(XYZ translation) => Create(Document, elevation + translation.Z);
}

public class Units
{
    public Units(UnitSystem unitSystem) { }
}

public class ForgeTypeId : IEquatable<ForgeTypeId>
{
    public ForgeTypeId() : this(string.Empty) { }
    public ForgeTypeId(string typeId) { TypeId = typeId ?? string.Empty; }
    public string TypeId { get; }
    public bool Empty() => TypeId.Length == 0;
    public bool Equals(ForgeTypeId other) => other is not null && other.TypeId == TypeId;
    public override bool Equals(object obj) => Equals(obj as ForgeTypeId);
    public override int GetHashCode() => TypeId.GetHashCode();
    public override string ToString() => TypeId;
    public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
}

public static class UnitTypeId
{
    public static ForgeTypeId Millimeters => new("autodesk.unit.unit:millimeters-1.0.1");
    public static ForgeTypeId Meters => new("autodesk.unit.unit:meters-1.0.1");
    public static ForgeTypeId Inches => new("autodesk.unit.unit:inches-1.0.1");
    public static ForgeTypeId Feet => new("autodesk.unit.unit:feet-1.0.1");
}

public static class SpecTypeId
{
    public static ForgeTypeId Length => new("autodesk.spec.aec:length-2.0.0");
    public static ForgeTypeId PipeSize => new("autodesk.spec.aec.piping:pipeSize-2.0.0");
}

// Internal length unit is the foot.
public static class UnitUtils
{
    static readonly Dictionary<ForgeTypeId, double> perFoot =
        new() { [UnitTypeId.Feet] = 1, [UnitTypeId.Inches] = 12, [UnitTypeId.Millimeters] = 304.8, [UnitTypeId.Meters] = 0.3048 };

    static double PerFoot(ForgeTypeId unit) =>
        unit is not null && perFoot.TryGetValue(unit, out var f) ? f : throw new ArgumentException($"Unsupported unit '{unit}'.");

    public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value * PerFoot(unitTypeId);
    public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value / PerFoot(unitTypeId);
}

public static class UnitFormatUtils
{
    // Lengths are shown in millimetres, e.g. "76.2 mm".
    public static string Format(Units units, ForgeTypeId specTypeId, double value, bool forEditing) =>
        Math.Round(value * 304.8, 2).ToString("0.##", CultureInfo.InvariantCulture) + " mm";
}

public abstract class ElementFilter
{
    internal ElementFilter() { }
    public bool PassesFilter(Element element) => Passes(element);
    internal abstract bool Passes(Element element);
}

public class ElementMulticategoryFilter : ElementFilter
{
    readonly HashSet<long> ids;
    public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) { ids = categories.Select(c => (long)c).ToHashSet(); }
    internal override bool Passes(Element e) => e.Category != null && ids.Contains(e.Category.Id.Value);
}

// Each call narrows this collector in place and returns it; enumerates in id order.
public class FilteredElementCollector : IEnumerable<Element>
{
    readonly Document doc;
    readonly List<Func<Element, bool>> tests = new();

    public FilteredElementCollector(Document document) { doc = document; }

    FilteredElementCollector Narrow(Func<Element, bool> test) { tests.Add(test); return this; }
    public FilteredElementCollector OfClass(Type type) => Narrow(type.IsInstanceOfType);
    public FilteredElementCollector OfCategory(BuiltInCategory category) => Narrow(e => e.Category?.BuiltInCategory == category);
    public FilteredElementCollector WhereElementIsElementType() => Narrow(e => e is ElementType);
    public FilteredElementCollector WhereElementIsNotElementType() => Narrow(e => e is not ElementType);
    public FilteredElementCollector WherePasses(ElementFilter filter) => Narrow(filter.Passes);

    public IList<Element> ToElements() => Matches().ToList();
    public ICollection<ElementId> ToElementIds() => Matches().Select(e => e.Id).ToList();
    public Element FirstElement() => Matches().FirstOrDefault();
    public int GetElementCount() => Matches().Count();

    IEnumerable<Element> Matches() => doc.elements.Values.ToList().Where(e => tests.All(t => t(e)));
    public IEnumerator<Element> GetEnumerator() => Matches().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class ElementSet : IEnumerable
{
    readonly List<Element> items = new();
    public ElementSet() { }
    public bool Insert(Element element)
    {
        if (element == null || items.Contains(element)) return false;
        items.Add(element);
        return true;
    }
    public bool Contains(Element element) => items.Contains(element);
    public int Size => items.Count;
    public bool IsEmpty => items.Count == 0;
    public IEnumerator GetEnumerator() => items.ToList().GetEnumerator();
}
