/*
 * Lists the element types used by a set of cached elements and filters those elements by a chosen
 * type. LoadTypes counts the elements per TypeId, ignoring null and invalid ids. It labels each
 * counted type as "FamilyName: Name (count)" and returns the labels sorted, after an
 * "<unselected>" entry with a null Value. QueryFilter keeps the elements whose TypeId equals the
 * picked Value.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Linq;

namespace PipingManager.QueryHelpers
{
    public class TypeItem
    {
        public string Name { get; set; }
        public ElementId Value { get; set; }
    }
    class TypeQuery
    {
        /// <summary>
        /// 현재 모델에 존재하는 타입 이름 리스트 반환
        /// </summary>
        public static List<TypeItem> LoadTypes(Document doc, IEnumerable<ElementCacheItem> filteredInstances)
        {
            // 1) "<unselected>" 항목을 맨 앞에 추가
            var names = new List<TypeItem>
            {
                new TypeItem { Name = "<unselected>", Value = null }
            };

            // filteredInstances에서 TypeId별로 개수 집계
            var instancesCount = filteredInstances
                .Where(x => x.TypeId != null && x.TypeId != ElementId.InvalidElementId)
                .GroupBy(x => x.TypeId)
                .ToDictionary(g => g.Key, g => g.Count());

            // 모델에서 모든 타입을 가져오기
            var typesCollector = new FilteredElementCollector(doc)
                .WhereElementIsElementType()
                .Cast<ElementType>()
                .Where(t => instancesCount.ContainsKey(t.Id)) // 사용 중인 타입만
                .Select(t => new TypeItem
                {
                    Name = $"{t.FamilyName}: {t.Name} ({instancesCount[t.Id]})",
                    Value = t.Id
                })
                .OrderBy(x => x.Name)
                .ToList();

            names.AddRange(typesCollector);

            return names;
        }

        public static IEnumerable<ElementCacheItem> QueryFilter(IEnumerable<ElementCacheItem> filtered, ElementId typeId)
        {
            // The filter is deferred and only runs when the caller enumerates the result.
            return filtered.Where(x => x.TypeId == typeId);
        }
    }
}
