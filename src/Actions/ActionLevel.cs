using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PipingManager.Utils;
using System.Collections.Generic;
using System.Linq;

namespace PipingManager.Actions
{
    /// <summary>
    /// Level changes work on the level and offset parameters: pipes keep them in
    /// RBS_START_LEVEL_PARAM and RBS_OFFSET_PARAM, family instances in FAMILY_LEVEL_PARAM and
    /// INSTANCE_ELEVATION_PARAM; elements with neither are skipped.
    /// </summary>
    public class ActionLevel
    {
        /// <summary>
        /// Change Reference Level: the element takes the new level and keeps its place in space.
        /// </summary>
        public static (bool, string) ApplyLevelToElements(Document doc, ICollection<ElementId> elementIds, ElementId levelId, QueryControl parent)
        {
            var level = doc.GetElement(levelId) as Level;
            return Transactions.ActionTransaction(doc, "Change Reference Level", action: () =>
            {
                int changedCounter = Replicator.Replicate(doc, elementIds)
                    .Count(id => ChangeLevel(doc, doc.GetElement(id), level, keepPosition: true));

                return Refreshed(doc, parent, $"Changed reference level of {changedCounter} elements");
            });
        }

        /// <summary>
        /// Move to Level: the element takes the new level with the same offset, so it moves by the
        /// difference of the two levels' elevations.
        /// </summary>
        public static (bool, string) MoveToLevelElements(Document doc, ICollection<ElementId> elementIds, ElementId levelId, bool disconnect, QueryControl parent)
        {
            var level = doc.GetElement(levelId) as Level;
            return Transactions.ActionTransaction(doc, "Move to Level", action: () =>
            {
                var selectedIds = Replicator.Replicate(doc, elementIds);
                int movedCounter = 0;

                foreach (var id in selectedIds)
                {
                    var el = doc.GetElement(id);
                    if (GetCurrentLevel(doc, el) == null) continue;
                    if (disconnect)
                    {
                        Connections.DisconnectElement(el, selectedIds);
                    }
                    if (ChangeLevel(doc, el, level, keepPosition: false)) movedCounter++;
                }

                return Refreshed(doc, parent, $"Moved {movedCounter} elements to {level.Name}");
            });
        }

        /// <summary>
        /// Copy to Level: copies shifted by the difference of the levels' elevations, on the new
        /// level; elements of one level are copied together so links between them are kept.
        /// </summary>
        public static (bool, string) CopyToLevelElements(Document doc, ICollection<ElementId> elementIds, ElementId levelId, QueryControl parent)
        {
            var level = doc.GetElement(levelId) as Level;
            return Transactions.ActionTransaction(doc, "Copy to Level", action: () =>
            {
                int copiedCounter = 0;
                var byLevel = Replicator.Replicate(doc, elementIds)
                    .Select(id => doc.GetElement(id))
                    .Where(el => GetCurrentLevel(doc, el) != null)
                    .GroupBy(el => el.LevelId);

                foreach (var group in byLevel)
                {
                    var oldLevel = (Level)doc.GetElement(group.Key);
                    var copyIds = ElementTransformUtils.CopyElements(doc, group.Select(el => el.Id).ToList(),
                        new XYZ(0, 0, level.Elevation - oldLevel.Elevation));
                    copiedCounter += copyIds.Count(id => ChangeLevel(doc, doc.GetElement(id), level, keepPosition: true));
                }

                return Refreshed(doc, parent, $"Copied {copiedCounter} elements to {level.Name}");
            });
        }

        private static (Parameter, Parameter) GetLevelParameters(Element el)
        {
            return el is MEPCurve
                ? (el.get_Parameter(BuiltInParameter.RBS_START_LEVEL_PARAM), el.get_Parameter(BuiltInParameter.RBS_OFFSET_PARAM))
                : (el.get_Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM), el.get_Parameter(BuiltInParameter.INSTANCE_ELEVATION_PARAM));
        }

        /// <summary>
        /// Null for elements the level actions do not apply to.
        /// </summary>
        private static Level? GetCurrentLevel(Document doc, Element el)
        {
            var (levelParam, offsetParam) = GetLevelParameters(el);
            return levelParam != null && offsetParam != null ? doc.GetElement(el.LevelId) as Level : null;
        }

        /// <summary>
        /// Sets the level and the offset; with keepPosition the offset takes up the difference of
        /// the levels' elevations. Read-only parameters are recorded as errors.
        /// </summary>
        private static bool ChangeLevel(Document doc, Element el, Level level, bool keepPosition)
        {
            var oldLevel = GetCurrentLevel(doc, el);
            if (oldLevel == null) return false;

            var (levelParam, offsetParam) = GetLevelParameters(el);
            if (levelParam.IsReadOnly || offsetParam.IsReadOnly)
            {
                GlobalErrorRegistry.AddError(el.Id, $"Level of element {el.Id.Value} cannot be changed");
                return false;
            }

            double offset = offsetParam.AsDouble();
            if (keepPosition) offset += oldLevel.Elevation - level.Elevation;
            levelParam.Set(level.Id);
            offsetParam.Set(offset);
            return true;
        }

        private static (bool, string) Refreshed(Document doc, QueryControl parent, string message)
        {
            new UIDocument(doc).RefreshActiveView();
            parent.InitializeDataCache(doc);
            return (true, message);
        }
    }
}
