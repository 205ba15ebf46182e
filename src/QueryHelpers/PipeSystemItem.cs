/*
 * Holds a display label and an optional element id for one list choice.
 */
using Autodesk.Revit.DB;

namespace PipingManager.QueryHelpers
{
    public class PipeSystemItem
    {
        public string Name { get; set; } = string.Empty;
        public ElementId? Value { get; set; }
    }
}
