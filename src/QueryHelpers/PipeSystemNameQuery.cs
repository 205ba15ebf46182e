/*
 * Builds a picker list of piping system names and filters cached elements by the picked system.
 * LoadSystemNames puts an "<unselected>" entry with a null Value first. It then adds each piping
 * system in the document whose name occurs in the given instances, labelled with a usage count and
 * sorted by label. The Value of a picked entry is the id that QueryFilter takes. QueryFilter
 * resolves that id back to a system name and matches it against each item's comma-separated
 * SystemName.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace PipingManager.QueryHelpers
{
    public class PipeSystemNameQuery
    {

        /// <summary>
        /// Pipe 요소의 SystemName 및 그룹핑된 이름 리스트를 반환합니다.
        /// </summary>
        /// <returns>SystemName 리스트</returns>
        public static List<PipeSystemItem> LoadSystemNames(Document doc, IEnumerable<ElementCacheItem> filteredInstances)
        {
            // 1) "<unselected>" 항목을 맨 앞에 추가
            var names = new List<PipeSystemItem>
            {
                new PipeSystemItem { Name = "<unselected>", Value = null }
            };

            // 2) filteredInstances에서 SystemName별 개수 집계
            var countsBySystemName = filteredInstances
                .Where(x => !string.IsNullOrEmpty(x.SystemName))
                .SelectMany(x => x.SystemName
                    .Split(',')
                    .Select(name => name.Trim())
                    .Distinct()
                )
                .GroupBy(name => name)
                .ToDictionary(g => g.Key, g => g.Count());

            // 3) 모델의 Pipe 시스템에서 SystemName 목록 가져오기 (사용 중인 것만)
            var systemNames = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_PipingSystem) // 파이프 시스템 카테고리만 필터링
                .WhereElementIsNotElementType()
                .Cast<PipingSystem>()
                .Where(s => countsBySystemName.ContainsKey(s.Name)) // 사용 중인 것만 필터링
                .Select(s =>
                {
                    // Each instance counts at most once per name, because its list is trimmed and
                    // de-duplicated. For example, SystemName "A, B, A" adds one to A and one to B,
                    // and two such instances label A as "A (2)". Systems that share a name each
                    // get their own entry with the same count.
                    int cnt = countsBySystemName.TryGetValue(s.Name, out int c) ? c : 0;
                    return new PipeSystemItem
                    {
                        Name = cnt > 0
                            ? $"{s.Name} ({cnt})"
                            : s.Name,
                        Value = s.Id
                    };
                })
                .OrderBy(x => x.Name)
                .ToList();

            // 4) 리스트에 추가
            names.AddRange(systemNames);

            return names;
        }

        public static IEnumerable<ElementCacheItem> QueryFilter(IEnumerable<ElementCacheItem> filtered, Document doc, ElementId pipeSystemNameId)
        {
            // A null id, an id with no element, or an element that is not a PipingSystem all leave
            // pipeSystem null, and then the input is returned unchanged.
            var pipeSystem = pipeSystemNameId == null ? null : doc.GetElement(pipeSystemNameId) as PipingSystem;
            if (pipeSystem != null && !string.IsNullOrEmpty(pipeSystem.Name))
            {
                var systemNameStr = pipeSystem.Name;
                // Matching is exact and case-sensitive after trimming, so "A" matches an item
                // whose SystemName is "A, B" but not one whose SystemName is "a". The filter is
                // deferred until the result is enumerated.
                filtered = filtered.Where(x =>
                    !string.IsNullOrEmpty(x.SystemName) &&
                    x.SystemName.Split(',').Select(n => n.Trim()).Contains(systemNameStr)
                );
            }
            return filtered;
        }
    }
}
