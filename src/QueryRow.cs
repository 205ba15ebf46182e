using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using PipingManager.QueryHelpers;
using PipingManager.Utils;

namespace PipingManager
{
    /// <summary>
    /// One list of a query row: its combo box and the selected entry, typed.
    /// </summary>
    public class QueryList<T> where T : class
    {
        private readonly ComboBox _combo;
        private readonly Func<T, object?> _value;

        public QueryList(ComboBox combo, Func<T, object?> value)
        {
            _combo = combo;
            _value = value;
        }

        public T? SelectedItem => _combo.SelectedItem as T;

        /// <summary>
        /// The chosen value; null for "&lt;unselected&gt;", which means no filter.
        /// </summary>
        public object? SelectedValue => SelectedItem == null ? null : _value(SelectedItem);

        /// <summary>
        /// Refills the list; the chosen entry stays chosen while it is still offered.
        /// </summary>
        public void Fill(List<T> items)
        {
            var chosen = SelectedValue;
            UI.FillCombo(_combo, items);
            var again = items.FirstOrDefault(item => chosen != null && chosen.Equals(_value(item)));
            if (again != null) _combo.SelectedItem = again;
        }
    }

    /// <summary>
    /// The six filter lists of one query row.
    /// </summary>
    public class QueryRow
    {
        public QueryList<CategoryItem> Category { get; }
        public QueryList<LevelItem> Level { get; }
        public QueryList<DiameterItem> Diameter { get; }
        public QueryList<TypeItem> Type { get; }
        public QueryList<SystemTypeItem> SystemType { get; }
        public QueryList<PipeSystemItem> SystemName { get; }

        public QueryRow(ComboBox category, ComboBox level, ComboBox diameter, ComboBox type, ComboBox systemType, ComboBox systemName)
        {
            Category = new QueryList<CategoryItem>(category, x => x.Category?.Id);
            Level = new QueryList<LevelItem>(level, x => x.Value);
            Diameter = new QueryList<DiameterItem>(diameter, x => x.Value);
            Type = new QueryList<TypeItem>(type, x => x.Value);
            SystemType = new QueryList<SystemTypeItem>(systemType, x => x.Value);
            SystemName = new QueryList<PipeSystemItem>(systemName, x => x.Value);
        }
    }
}
