/*
 * Builds level choices from cached element data and filters that data by a chosen level.
 * LoadLevels counts cached items for each valid LevelId and resolves each id to a Level in the
 * document. It drops ids that are not levels and orders the rest by elevation after a null
 * "<unselected>" entry. QueryFilter keeps the items whose LevelId equals the chosen id.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Linq;

namespace PipingManager.QueryHelpers
{
    public class LevelItem
    {
        public string? Name { get; set; }
        public ElementId? Value { get; set; }
    }
    public class FilteredElementData
    {
        public Element? Element { get; set; }
        public ElementId? ComputedLevelId { get; set; }
    }
    class LevelQuery
    {
        /// <summary>
        /// Заповнює список рівнів на основі відфільтрованих даних
        /// </summary>
        public static List<LevelItem> LoadLevels(Document doc, IEnumerable<ElementCacheItem> filteredInstances)
        {
            var levels = new List<LevelItem>
            {
                new LevelItem { Name = "<unselected>", Value = null }
            };

            var levelGroup = filteredInstances
                .Where(x => x.LevelId != null && x.LevelId != ElementId.InvalidElementId)
                .GroupBy(x => x.LevelId) // group — це IGrouping<ElementId, ElementCacheItem>
                .ToDictionary(g => g.Key, g => g.Count());

            // Each label reads like "Level 1 (8)", pairing the level name with the number of
            // cached items on it.
            var levelsFromData = levelGroup
                .Select(kvp => new
                {
                    Level = doc.GetElement(kvp.Key) as Level,
                    Count = kvp.Value
                })
                .Where(x => x.Level != null)
                .OrderBy(x => x.Level!.Elevation)
                .Select(x => new LevelItem
                {
                    Name = $"{x.Level!.Name} ({x.Count})",
                    Value = x.Level.Id
                })
                .ToList();

            levels.AddRange(levelsFromData);
            return levels;

        }
        /// <summary>
        /// Фільтрація додаткової коллекції по вибраному рівню
        /// </summary>
        public static IEnumerable<ElementCacheItem> QueryFilter(IEnumerable<ElementCacheItem> filtered, ElementId levelId)
        {
            return filtered.Where(x => x.LevelId == levelId);
        }
    }
}
