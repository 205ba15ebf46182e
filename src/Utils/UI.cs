/*
 * Helpers for WPF controls. Show and Hide accept any mix of elements and collections and walk
 * collections recursively. They set each UIElement to Visible or Collapsed and skip nulls and any
 * other objects. FillCombo and FillComboItems replace a combo's items with those of any
 * enumerable.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;


namespace PipingManager.Utils
{
    public class UI
    {
        /// <summary>
        /// Changes the visibility of one or more UI elements to visible
        /// </summary>
        public static void Show(params object[] inputs)
        {
            if (inputs == null) return;
            foreach (var input in inputs)
            {
                if (input == null) continue;

                // 1. ПЕРЕВІРКА НА КОЛЕКЦІЮ
                if (input is IEnumerable enumerable && !(input is string))
                {
                    foreach (var item in enumerable)
                    {
                        // Nested collections, such as a list of panels passed among other
                        // arguments, are flattened to any depth.
                        Show(item); // Рекурсия
                    }
                    continue;
                }

                // 2. ОБРОБКА UIElement
                if (input is UIElement element)
                {
                    element.Visibility = Visibility.Visible;
                }
            }
        }
        /// <summary>
        /// Changes the visibility of one or more UI elements to collapsed
        /// </summary>
        public static void Hide(params object[] inputs)
        {
            if (inputs == null) return;
            foreach (var input in inputs)
            {
                if (input == null) continue;
                if (input is IEnumerable enumerable && !(input is string))
                {
                    foreach (var item in enumerable)
                    {
                        Hide(item);
                    }
                    continue;
                }
                if (input is UIElement element)
                {
                    // Collapsed also removes the element from layout, so the surrounding controls
                    // close the gap.
                    element.Visibility = Visibility.Collapsed;
                }
            }
        }

        public static void FillCombo(ComboBox combo, object items)
        {
            combo.Items.Clear();
            // nameof yields just "Name", so any item with a Name property displays by it,
            // including CategoryItem, DiameterItem and LevelItem.
            combo.DisplayMemberPath = nameof(Autodesk.Revit.DB.Category.Name);
            // A non-enumerable items argument leaves the combo empty.
            if (items is IEnumerable collection)
            {
                foreach (var item in collection)
                {
                    combo.Items.Add(item);
                }
            }
            // Index 0 is the "<unselected>" entry in the lists built by the query helpers.
            combo.SelectedIndex = 0;
        }

        public static void FillComboItems(ItemCollection comboItems, object items)
        {
            // Unlike FillCombo, this leaves the display path and the current selection untouched.
            comboItems.Clear();
            if (items is IEnumerable collection)
            {
                foreach (var item in collection)
                {
                    comboItems.Add(item);
                }
            }
        }
    }
}
