// Stand-in for the Revit API (RevitAPI.dll): in-memory, no rendering, no undo.
// Views keep their settings and per-element graphic overrides; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB;

public enum ViewDetailLevel { Undefined = 0, Coarse = 1, Medium = 2, Fine = 3 }
public enum FillPatternTarget { Drafting = 0, Model = 1 }
public enum ViewType { FloorPlan = 1, Schedule = 5, DrawingSheet = 6, Legend = 11 }

public class View : Element
{
    readonly Dictionary<long, OverrideGraphicSettings> overrides = new();
    ViewDetailLevel detailLevel = ViewDetailLevel.Coarse;

    // Stand-in: in Revit views are made by the View subclasses' Create methods.
    public View(Document doc, string name, bool isTemplate = false, ViewType viewType = ViewType.FloorPlan) : base(doc)
    {
        (Name, IsTemplate, ViewType) = (name, isTemplate, viewType);
    }

    internal override BuiltInCategory Cat => BuiltInCategory.OST_Views;
    public bool IsTemplate { get; }
    public ViewType ViewType { get; }
    public ElementId ViewTemplateId { get; set; } = ElementId.InvalidElementId;

    View Template => IsTemplate ? null : Document.GetElement(ViewTemplateId) as View;

    // Sheets, schedules and legends have no detail level; an applied template controls it:
    // reading gives the template's, setting throws.
    public ViewDetailLevel DetailLevel
    {
        get => Template?.DetailLevel ?? detailLevel;
        set => detailLevel = CanModifyDetailLevel() ? value
            : throw new InvalidOperationException("The detail level of this view cannot be modified.");
    }

    public bool CanModifyDetailLevel() => Template == null && ViewType is not (ViewType.Schedule or ViewType.DrawingSheet or ViewType.Legend);

    /// <summary>
    /// This stub stores the copy without checking for an open transaction, unlike Revit, which
    /// throws when a view is modified outside a transaction.
    /// </summary>
    public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrideGraphicSettings) =>
        overrides[elementId.Value] = overrideGraphicSettings.Copy();

    public OverrideGraphicSettings GetElementOverrides(ElementId elementId) =>
        overrides.TryGetValue(elementId.Value, out var o) ? o.Copy() : new OverrideGraphicSettings();

    internal override Parameter FindParameter(BuiltInParameter id) =>
        id == BuiltInParameter.VIEW_NAME && string.IsNullOrEmpty(Name) ? null : base.FindParameter(id);

    internal override void DefineParameters()
    {
        base.DefineParameters();
        Def(BuiltInParameter.VIEW_NAME, "View Name", StorageType.String, () => Name, v =>
        {
            if (string.IsNullOrEmpty((string)v)) return false;
            Name = (string)v;
            return true;
        });
    }
}

public class Color
{
    Color() { }
    public Color(byte red, byte green, byte blue) { (Red, Green, Blue, IsValid) = (red, green, blue, true); }

    public byte Red { get; set; }
    public byte Green { get; set; }
    public byte Blue { get; set; }
    public bool IsValid { get; }
    public static Color InvalidColorValue => new();

    public override bool Equals(object obj) =>
        obj is Color c && c.IsValid == IsValid && c.Red == Red && c.Green == Green && c.Blue == Blue;
    public override int GetHashCode() => HashCode.Combine(IsValid, Red, Green, Blue);
}

public class OverrideGraphicSettings
{
    public OverrideGraphicSettings() { }
    internal OverrideGraphicSettings Copy() => (OverrideGraphicSettings)MemberwiseClone();

    public Color ProjectionLineColor { get; private set; } = Color.InvalidColorValue;
    public ElementId SurfaceForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
    public Color SurfaceForegroundPatternColor { get; private set; } = Color.InvalidColorValue;
    public bool IsSurfaceForegroundPatternVisible { get; private set; } = true;

    public OverrideGraphicSettings SetProjectionLineColor(Color color) { ProjectionLineColor = color; return this; }
    public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId fillPatternId) { SurfaceForegroundPatternId = fillPatternId; return this; }
    public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color) { SurfaceForegroundPatternColor = color; return this; }
    public OverrideGraphicSettings SetSurfaceForegroundPatternVisible(bool visible) { IsSurfaceForegroundPatternVisible = visible; return this; }
}

public class FillPattern
{
    // Stand-in: a named pattern, solid or hatched, without grids.
    public FillPattern(string name, FillPatternTarget target, bool isSolidFill = true) { (Name, Target, IsSolidFill) = (name, target, isSolidFill); }
    public string Name { get; set; }
    public FillPatternTarget Target { get; set; }
    public bool IsSolidFill { get; }
}

public class FillPatternElement : Element
{
    readonly FillPattern pattern;

    internal FillPatternElement(Document document, FillPattern fillPattern) : base(document) { pattern = fillPattern; }
    public override string Name { get => pattern.Name; set => pattern.Name = value; }
    public static FillPatternElement Create(Document document, FillPattern fillPattern) =>
        new(document, new FillPattern(fillPattern.Name, fillPattern.Target, fillPattern.IsSolidFill));
    public FillPattern GetFillPattern() => new(pattern.Name, pattern.Target, pattern.IsSolidFill);

    public static FillPatternElement GetFillPatternElementByName(Document document, FillPatternTarget target, string name) =>
        document.elements.Values.OfType<FillPatternElement>()
            .FirstOrDefault(e => e.pattern.Target == target && e.pattern.Name == name);
}
