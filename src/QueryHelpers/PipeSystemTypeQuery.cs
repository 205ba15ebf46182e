/*
 * Lists the piping system types used by a set of cached elements and filters those elements by a
 * chosen type. LoadSystemTypes counts the elements per SystemTypeId, skipping null and invalid
 * ids. It then keeps only the document's PipingSystemType elements that occur in those counts,
 * labels each as "Name (count)" and sorts them by label after an "<unselected>" entry with a null
 * Value. QueryFilter keeps the elements whose SystemTypeId equals the picked Value.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace PipingManager.QueryHelpers
{
    public class SystemTypeItem
    {
        public string Name { get; set; }
        public ElementId Value { get; set; }
    }
    public class PipeSystemTypeQuery
    {
        /// <summary>
        /// 현재 모델에 존재하는 Piping System Type 이름 리스트 반환
        /// </summary>
        public static List<SystemTypeItem> LoadSystemTypes(Document doc, IEnumerable<ElementCacheItem> filteredInstances)
        {
            // 1) "<unselected>" 항목을 맨 앞에 추가
            var names = new List<SystemTypeItem>
            {
                new SystemTypeItem { Name = "<unselected>", Value = null }
            };

            // filteredInstances에서 SystemTypeId별로 개수 집계
            var instancesCount = filteredInstances
                .Where(x => x.SystemTypeId != null && x.SystemTypeId != ElementId.InvalidElementId)
                .GroupBy(x => x.SystemTypeId)
                .ToDictionary(g => g.Key, g => g.Count());

            // 모델에서 모든 PipingSystemType을 가져오기
            var systemTypes = new FilteredElementCollector(doc)
                .OfClass(typeof(PipingSystemType))
                .WhereElementIsElementType()
                .Cast<PipingSystemType>()
                .Where(t => instancesCount.ContainsKey(t.Id)) // 사용 중인 타입만
                .Select(t => new SystemTypeItem
                {
                    Name = $"{t.Name} ({instancesCount[t.Id]})",
                    Value = t.Id
                })
                .OrderBy(x => x.Name)
                .ToList();

            // The placeholder stays first, because only the system types were sorted.
            names.AddRange(systemTypes);

            return names;
        }

        public static IEnumerable<ElementCacheItem> QueryFilter(IEnumerable<ElementCacheItem> filtered, ElementId pipeSystemTypeId)
        {
            // The Where is deferred, so the filtered result can be passed on to other QueryFilter
            // calls and is evaluated only when it is enumerated.
            return filtered.Where(x => x.SystemTypeId == pipeSystemTypeId);
        }
    }
}
