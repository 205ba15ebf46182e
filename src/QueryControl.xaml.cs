using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PipingManager.ExternalHandlers;
using PipingManager.QueryHelpers;

namespace PipingManager
{
    /// <summary>
    /// The modeless query window: narrows the cached pipe-related elements with the lists of its
    /// row, selects the matches in Revit and hosts the actions panel.
    /// </summary>
    public partial class QueryControl : Window
    {
        private readonly ExternalCommandData _commandData;
        private readonly ExternalEvent _externalEvent;
        private readonly ActionHandler _handler;
        private Document _doc;
        private List<ElementCacheItem> _cache = new();
        // Set while the lists are refilled, so their own selection changes start no refill.
        private bool _refreshing;

        public List<QueryRow> Rows { get; }

        public QueryControl(ExternalCommandData commandData)
        {
            InitializeComponent();
            _commandData = commandData;
            _handler = new ActionHandler();
            _externalEvent = ExternalEvent.Create(_handler);
            Rows = [new QueryRow(CategoryCombo, LevelCombo, DiameterCombo, TypeCombo, SystemTypeCombo, SystemNameCombo)];

            ActionsPanel.Init(this);
            ActionsPanel.Setup(commandData);
            InitializeDataCache(commandData.Application.ActiveUIDocument.Document);
        }

        /// <summary>
        /// Caches every non-type element of the pipe-related categories and refills the lists.
        /// </summary>
        public void InitializeDataCache(Document doc)
        {
            _doc = doc;
            var collector = new FilteredElementCollector(doc).WhereElementIsNotElementType();
            CategoryQuery.QueryFilterAll(collector);
            _cache = collector.Select(e => new ElementCacheItem(e)).ToList();
            ActionsPanel.SetElementsCache(_cache);
            RefreshLists();
        }

        public void ApplyActionResult((bool, string) result)
        {
            StatusActionLabel.Text = result.Item2;
        }

        /// <summary>
        /// The cached items that pass every choice of the row except the given list's own.
        /// </summary>
        private IEnumerable<ElementCacheItem> Matching(object? except)
        {
            var row = Rows[0];
            var items = _cache.AsEnumerable();
            if (row.Category != except && row.Category.SelectedValue is ElementId categoryId)
                items = CategoryQuery.QueryFilter(items, categoryId);
            if (row.Level != except && row.Level.SelectedValue is ElementId levelId)
                items = LevelQuery.QueryFilter(items, levelId);
            if (row.Diameter != except && row.Diameter.SelectedValue is double diameter)
                items = DiameterQuery.QueryFilter(items, diameter);
            if (row.Type != except && row.Type.SelectedValue is ElementId typeId)
                items = TypeQuery.QueryFilter(items, typeId);
            if (row.SystemType != except && row.SystemType.SelectedValue is ElementId systemTypeId)
                items = PipeSystemTypeQuery.QueryFilter(items, systemTypeId);
            if (row.SystemName != except && row.SystemName.SelectedValue is ElementId systemId)
                items = PipeSystemNameQuery.QueryFilter(items, _doc, systemId);
            return items;
        }

        private void RefreshLists()
        {
            var row = Rows[0];
            _refreshing = true;
            row.Category.Fill(CategoryQuery.LoadCategories(_doc, Matching(row.Category)));
            row.Level.Fill(LevelQuery.LoadLevels(_doc, Matching(row.Level)));
            row.Diameter.Fill(DiameterQuery.LoadDiameters(_doc, Matching(row.Diameter)));
            row.Type.Fill(TypeQuery.LoadTypes(_doc, Matching(row.Type)));
            row.SystemType.Fill(PipeSystemTypeQuery.LoadSystemTypes(_doc, Matching(row.SystemType)));
            row.SystemName.Fill(PipeSystemNameQuery.LoadSystemNames(_doc, Matching(row.SystemName)));
            _refreshing = false;
        }

        private void QueryCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_refreshing) RefreshLists();
        }

        /// <summary>
        /// Sets Revit's selection to the matching elements; the actions work on that selection.
        /// </summary>
        private void SelectBtn_Click(object sender, RoutedEventArgs e)
        {
            var ids = Matching(null).Select(x => x.Id).ToList();
            _handler.ActionToExecute = app =>
            {
                _commandData.Application.ActiveUIDocument.Selection.SetElementIds(ids);
                StatusActionLabel.Text = $"Selected {ids.Count} elements";
            };
            _externalEvent.Raise();
        }

        private void TemplateViewBtn_Click(object sender, RoutedEventArgs e)
        {
            ActionsPanel.ChangeTemplateView();
        }
    }
}
