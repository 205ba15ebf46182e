// Stand-in for the Revit API (RevitAPI.dll): in-memory, no rendering, no undo.
// Geometry: points, lines, transforms, locations and moving/copying elements.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB;

public class XYZ
{
    public XYZ() : this(0, 0, 0) { }
    public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; }
    public double Y { get; }
    public double Z { get; }

    public static XYZ Zero => new(0, 0, 0);
    public static XYZ BasisX => new(1, 0, 0);
    public static XYZ BasisY => new(0, 1, 0);
    public static XYZ BasisZ => new(0, 0, 1);

    public static XYZ operator +(XYZ a, XYZ b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static XYZ operator -(XYZ a, XYZ b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static XYZ operator -(XYZ a) => new(-a.X, -a.Y, -a.Z);
    public static XYZ operator *(XYZ a, double f) => new(a.X * f, a.Y * f, a.Z * f);
    public static XYZ operator *(double f, XYZ a) => a * f;
    public static XYZ operator /(XYZ a, double f) => new(a.X / f, a.Y / f, a.Z / f);

    public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
    public double DistanceTo(XYZ source) => (this - source).GetLength();
    public double DotProduct(XYZ source) => X * source.X + Y * source.Y + Z * source.Z;
    public XYZ CrossProduct(XYZ source) =>
        new(Y * source.Z - Z * source.Y, Z * source.X - X * source.Z, X * source.Y - Y * source.X);
    public XYZ Normalize()
    {
        double len = GetLength();
        return len < 1e-12 ? Zero : this / len;
    }
    public bool IsAlmostEqualTo(XYZ source) => IsAlmostEqualTo(source, 1e-9);
    public bool IsAlmostEqualTo(XYZ source, double tolerance) =>
        Math.Abs(X - source.X) <= tolerance && Math.Abs(Y - source.Y) <= tolerance && Math.Abs(Z - source.Z) <= tolerance;
    public override string ToString() =>
        string.Format(CultureInfo.InvariantCulture, "({0:F9}, {1:F9}, {2:F9})", X, Y, Z);
}

public class Transform
{
    internal Transform(XYZ origin, XYZ x, XYZ y, XYZ z) { Origin = origin; BasisX = x; BasisY = y; BasisZ = z; }

    public XYZ Origin { get; set; }
    public XYZ BasisX { get; set; }
    public XYZ BasisY { get; set; }
    public XYZ BasisZ { get; set; }

    public static Transform Identity => new(XYZ.Zero, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);
    public static Transform CreateTranslation(XYZ vector) => new(vector, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);
    public XYZ OfVector(XYZ vec) => BasisX * vec.X + BasisY * vec.Y + BasisZ * vec.Z;
    public XYZ OfPoint(XYZ point) => Origin + OfVector(point);

    // A right-handed frame at origin whose BasisZ is the given direction.
    internal static Transform FromBasisZ(XYZ origin, XYZ z)
    {
        z = z.Normalize();
        var x = (Math.Abs(z.Z) < 0.9 ? XYZ.BasisZ : XYZ.BasisX).CrossProduct(z).Normalize();
        return new Transform(origin, x, z.CrossProduct(x), z);
    }
}

public class IntersectionResult
{
    public IntersectionResult() { }
    public XYZ XYZPoint { get; internal set; }
    public double Parameter { get; internal set; }
    public double Distance { get; internal set; }
}

public abstract class Curve
{
    internal Curve() { }
    public abstract double Length { get; }
    public abstract XYZ GetEndPoint(int index);
    public abstract IntersectionResult Project(XYZ point);
    public abstract Curve CreateTransformed(Transform transform);
}

public class Line : Curve
{
    readonly XYZ start, end;

    Line(XYZ start, XYZ end) { this.start = start; this.end = end; }

    // Like Revit, refuses lines shorter than the short-curve tolerance (about 0.0026 ft).
    public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
    {
        if (endpoint1.DistanceTo(endpoint2) < 0.00256)
            throw new ArgumentException("Curve length is too small for Revit's tolerance.");
        return new Line(endpoint1, endpoint2);
    }

    public XYZ Origin => start;
    public XYZ Direction => (end - start).Normalize();
    public override double Length => start.DistanceTo(end);
    public override XYZ GetEndPoint(int index) => index switch
    {
        0 => start, 1 => end, _ => throw new ArgumentOutOfRangeException(nameof(index)),
    };

    // The nearest point of the bounded line; Parameter is the distance from the start.
    public override IntersectionResult Project(XYZ point)
    {
        double t = Math.Clamp((point - start).DotProduct(Direction), 0, Length);
        var p = start + Direction * t;
        return new IntersectionResult { XYZPoint = p, Parameter = t, Distance = point.DistanceTo(p) };
    }

    public override Curve CreateTransformed(Transform transform) =>
        new Line(transform.OfPoint(start), transform.OfPoint(end));
}

public class Location
{
    internal Location() { }
    public virtual bool Move(XYZ translation) => false;
}

// The curve drives the element's end connectors, so setting it moves them.
public class LocationCurve : Location
{
    internal LocationCurve(Curve curve) { Curve = curve; }
    public Curve Curve { get; set; }
    public override bool Move(XYZ translation)
    {
        Curve = Curve.CreateTransformed(Transform.CreateTranslation(translation));
        return true;
    }
}

public class LocationPoint : Location
{
    internal LocationPoint(XYZ point) { Point = point; }
    public XYZ Point { get; set; }
    public override bool Move(XYZ translation)
    {
        Point += translation;
        return true;
    }
}

public static class ElementTransformUtils
{
    // Moves the element's own geometry; connected neighbours stay where they are.
    public static void MoveElement(Document document, ElementId elementToMove, XYZ translation) =>
        document.GetElement(elementToMove)?.Location?.Move(translation);

    public static void MoveElements(Document document, ICollection<ElementId> elementsToMove, XYZ translation)
    {
        // An id with no element in the document, or whose Location cannot move, is passed over
        // without error here, unlike Revit, which throws ArgumentException for an id that is not
        // in the document.
        foreach (var id in elementsToMove) MoveElement(document, id, translation);
    }

    // A copy with the same type, level, size and system type, unconnected and in no system.
    public static ICollection<ElementId> CopyElement(Document document, ElementId elementToCopy, XYZ translation) =>
        CopyElements(document, new List<ElementId> { elementToCopy }, translation);

    // Copies several elements; links between two copied elements are kept between the copies.
    public static ICollection<ElementId> CopyElements(Document document, ICollection<ElementId> elementsToCopy, XYZ translation)
    {
        var copies = new Dictionary<Element, Element>();
        // Ids with no element in the document are dropped and a repeated id is copied once, so the
        // result can hold fewer ids than were given, unlike Revit, which throws ArgumentException
        // for an id not in the document.
        foreach (var e in elementsToCopy.Select(document.GetElement).Where(e => e != null))
            if (!copies.ContainsKey(e)) copies[e] = e.CopyTo(translation);
        foreach (var (source, copy) in copies)
            for (int i = 0; i < source.Conns.Count; i++)
                foreach (var other in source.Conns[i].links)
                    if (copies.TryGetValue(other.Owner, out var otherCopy))
                        copy.Conns[i].ConnectTo(otherCopy.Conns[other.Id]);
        return copies.Values.Select(e => e.Id).ToList();
    }
}
