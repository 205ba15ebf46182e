/*
 * An unordered pair of element ids used as a dictionary key. The constructor stores the smaller id
 * value first, so (9, 5) and (5, 9) are equal, share a hash code and both print as "5-9".
 */
using Autodesk.Revit.DB;

namespace PipingManager.Actions;

public class ElementPair
{
    public ElementId Id1 { get; }
    public ElementId Id2 { get; }

    public ElementPair(ElementId idA, ElementId idB)
    {
        if (idA.Value < idB.Value)
        {
            Id1 = idA;
            Id2 = idB;
        }
        else
        {
            Id1 = idB;
            Id2 = idA;
        }
    }

    public override bool Equals(object obj)
    {
        if (obj is not ElementPair other) return false;
        return Id1 == other.Id1 && Id2 == other.Id2;
    }

    public override int GetHashCode()
    {
        return (Id1.Value, Id2.Value).GetHashCode();
    }

    public override string ToString()
    {
        return $"{Id1.Value}-{Id2.Value}";
    }
}
