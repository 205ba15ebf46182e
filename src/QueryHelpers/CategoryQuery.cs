/*
 * Builds the category choices for a selection list from cached element data, and narrows that data
 * or a Revit collector to pipe-related categories. LoadCategories groups cached items by category
 * id and labels each group with a name and a count. It keeps only categories found in
 * CheckType.PipeRelatedCategories and sorts them by label after a leading "<unselected>" entry
 * whose Category is null. QueryFilter keeps the items whose CategoryId equals the chosen id.
 * QueryFilterAll restricts a collector to the same category list.
 */
using Autodesk.Revit.DB;
using PipingManager.Utils;
using System.Collections.Generic;
using System.Linq;

namespace PipingManager.QueryHelpers
{
    public class CategoryItem
    {
        public string Name { get; set; } = string.Empty;
        public Category? Category { get; set; }
        /// <summary>
        /// Returning Name lets a list control that has no display path still show the label.
        /// </summary>
        public override string ToString() => Name;
    }
    class CategoryQuery
    {
        /// <summary>
        /// Заповнює список категорій на основі відфільтрованих даних
        /// </summary>
        public static List<CategoryItem> LoadCategories(Document doc, IEnumerable<ElementCacheItem> filteredInstances)
        {
            // Index 0 stands for "no category filter"; UI.FillCombo selects this entry by default.
            var categories = new List<CategoryItem>
            {
                new CategoryItem { Name = "<unselected>", Category = null }
            };

            var categoriesFromData = filteredInstances
                .Where(x => x.CategoryId != null && x.CategoryId != ElementId.InvalidElementId)
                .GroupBy(x => x.CategoryId)
                .Select(group =>
                {
                    ElementId catId = group.Key;
                    Category? cat = Category.GetCategory(doc, catId);

                    // The cached name of the first item wins over the Revit category name, so 12
                    // pipes give "Pipes (12)".
                    string displayName = group.First().CategoryName ?? cat?.Name ?? "Unknown";
                    int count = group.Count();

                    return new CategoryItem
                    {
                        Name = $"{displayName} ({count})",
                        Category = cat
                    };
                })
                .Where(item =>
                {
                    // Groups whose id resolves to no Category are dropped here, even though they
                    // were labelled "Unknown" above.
                    if (item.Category == null) return false;
                    var catIdValue = item.Category.Id.Value;
                    return CheckType.PipeRelatedCategories.Any(x => x == catIdValue);
                })
                .OrderBy(item => item.Name)
                .ToList();

            categories.AddRange(categoriesFromData);
            return categories;
        }
            /// <summary>
            /// Фільтрація додаткової коллекції по вибраній категорії
            /// </summary>
            public static IEnumerable<ElementCacheItem> QueryFilter(IEnumerable<ElementCacheItem> filtered, ElementId categoryId)
            {
                return filtered.Where(x => x.CategoryId == categoryId);
            }
        public static void QueryFilterAll(FilteredElementCollector collector)
        {
            var documentCategoryIDs = CheckType.PipeRelatedCategories
                .Select(id => (BuiltInCategory)id)
                .ToList();
            collector.WherePasses(new ElementMulticategoryFilter(documentCategoryIDs));
        }
    }
}
