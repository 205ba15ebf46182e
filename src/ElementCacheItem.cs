using Autodesk.Revit.DB;
using PipingManager.QueryHelpers;

namespace PipingManager
{
    /// <summary>
    /// What the query lists need of one element, read once when the cache is built; SystemName
    /// holds the comma-separated names of every system the element belongs to.
    /// </summary>
    public class ElementCacheItem
    {
        public ElementId Id { get; }
        public ElementId CategoryId { get; }
        public string? CategoryName { get; }
        public ElementId LevelId { get; }
        public double Diameter { get; }
        public ElementId TypeId { get; }
        public ElementId SystemTypeId { get; }
        public string SystemName { get; }

        public ElementCacheItem(Element e)
        {
            Id = e.Id;
            CategoryId = e.Category?.Id ?? ElementId.InvalidElementId;
            CategoryName = e.Category?.Name;
            LevelId = e.LevelId;
            Diameter = DiameterQuery.GetElementDiameter(e);
            TypeId = e.GetTypeId();
            SystemTypeId = e.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM)?.AsElementId() ?? ElementId.InvalidElementId;
            SystemName = e.get_Parameter(BuiltInParameter.RBS_SYSTEM_NAME_PARAM)?.AsString() ?? string.Empty;
        }
    }
}
