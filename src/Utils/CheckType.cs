using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using System.Collections.Generic;

namespace PipingManager.Utils
{
    /// <summary>
    /// Holds the category rule the add-in filters by; ElementMulticategoryFilter and the category
    /// list both read PipeRelatedCategories, so adding a category here changes both.
    /// </summary>
    public class CheckType
    {
        // Визначає список категорій, які відносяться до трубної системи
        public static readonly HashSet<long> PipeRelatedCategories = new HashSet<long>
        {
            (long)BuiltInCategory.OST_PipeCurves,   // Труби (криві)
            (long)BuiltInCategory.OST_PipeFitting,  // Фітинги (з'єднання)
            (long)BuiltInCategory.OST_PipeAccessory,// Арматура (крани, засувки)
            (long)BuiltInCategory.OST_PipeInsulations,
            (long)BuiltInCategory.OST_MechanicalEquipment,
            (long)BuiltInCategory.OST_PlumbingFixtures,
            (long)BuiltInCategory.OST_Sprinklers
        };

        // Перевіряє, чи є категорія категорією системи трубопроводів
        public static bool IsPipeSystemCategory(ElementId Id)
        {
            if (Id == null) return false;
            // Only the piping system category counts; a null id returns false instead of throwing.
            return Id.Value == (long)BuiltInCategory.OST_PipingSystem;
        }
        public static bool IsPipeCategory(ElementId Id)
        {
            if (Id == null) return false;
            return Id.Value == (long)BuiltInCategory.OST_PipeCurves;
        }

        // Перевіряє, чи є конкретний елемент трубою
        public static bool IsPipe(Element? el)
        {
            // Pattern match is false for null, so callers may pass a missing element.
            return el is Pipe;
        }
    }
}
