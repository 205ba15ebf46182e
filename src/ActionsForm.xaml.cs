/*
 * Provides a panel for choosing one bulk edit for the pipe elements selected in Revit. It shows
 * only the inputs that edit needs and fills its combo boxes from an element cache. On Change, the
 * panel reads the live selection and checks the inputs. It then stores a lambda on one shared
 * ActionHandler and raises the ExternalEvent, so the edit runs later through Revit's external
 * event mechanism, and each edit's result goes to the parent QueryControl through
 * ApplyActionResult. Init and Setup must run first: without a parent, selection changes and clicks
 * are ignored, and without Setup the queries receive a null document.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PipingManager.Utils;
using PipingManager.Actions;
using PipingManager.ExternalHandlers;
using PipingManager.QueryHelpers;

namespace PipingManager
{
    public partial class ActionsForm : UserControl
    {
        private ExternalCommandData _commandData;
        private Document _doc;
        private QueryControl _parent;
        private ActionItem _selectedAction;
        /// <summary>
        /// Starts as an empty list, so the Load methods can enumerate it before SetElementsCache is
        /// called. SetElementsCache also swaps a null argument for an empty list.
        /// </summary>
        private List<ElementCacheItem> _cache = new();
        /// <summary>
        /// Created once in the constructor and raised by every action. Each click overwrites
        /// _handler.ActionToExecute before raising this event.
        /// </summary>
        private ExternalEvent _externalEvent;
        /// <summary>
        /// Holds the single lambda that the external event runs. The lambda's captured variables
        /// carry all inputs from the click.
        /// </summary>
        private ActionHandler _handler;

        public ActionItem SelectedAction
        {
            get => _selectedAction;
            // Writes the backing field and then raises PropertyChanged, so bindings to
            // SelectedAction refresh.
            set { _selectedAction = value; NotifyPropertyChanged(); }
        }

        /// <summary>
        /// The Value strings must match the case labels in ActionCombo_SelectionChanged and
        /// ChangeBtn_Click exactly. "unselected" matches neither switch, so choosing it hides every
        /// input and makes Change do nothing.
        /// </summary>
        public List<ActionItem> ActionOptions { get; } = new List<ActionItem>()
        {
            new ActionItem(){Value = "unselected", Name="Unselected..."},
            new ActionItem(){Value = "Color", Name="Change Color"},
            new ActionItem(){Value = "Level", Name="Change Reference Level"},
            new ActionItem(){Value = "Move to Level", Name="Move to Level"},
            new ActionItem(){Value = "Copy to Level", Name="Copy to Level"},
            new ActionItem(){Value = "Position", Name="Change Position"},
            new ActionItem(){Value = "Diameter", Name="Change Diameter"},
            new ActionItem(){Value = "Type", Name="Change Type"},
            new ActionItem(){Value = "System Type", Name="Change System Type"},
            new ActionItem(){Value = "Connect", Name="Reconnect Disconnected"}
        };

        public ActionsForm()
        {
            InitializeComponent();
            // Setting the control as its own DataContext lets the XAML bind directly to
            // ActionOptions and SelectedAction.
            DataContext = this;
            _handler = new ActionHandler();
            _externalEvent = ExternalEvent.Create(_handler);
            // Assigns the field directly, not the property, so no change notification is raised
            // during construction. The first entry, "Unselected...", is the initial state.
            _selectedAction = ActionOptions[0];
        }

        public void Init(QueryControl parent)
        {
            _parent = parent;
        }

        public void Setup(ExternalCommandData data)
        {
            _commandData = data;
            _doc = data.Application.ActiveUIDocument.Document;
        }

        public void SetElementsCache(
            List<ElementCacheItem> cache)
        {
            _cache = cache ?? new List<ElementCacheItem>();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged(
            [CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this,
                new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Resets the panel on every choice: it hides all action-specific inputs, then shows only
        /// those of the chosen action. Without the reset, inputs from the previous action would
        /// stay visible. The Type, Diameter and System Type combos are reloaded from the current
        /// cache each time their action is picked.
        /// </summary>
        private void ActionCombo_SelectionChanged(
            object sender, SelectionChangedEventArgs e)
        {
            // Selection changes that arrive before Init sets the parent are ignored. The hidden or
            // visible inputs then keep whatever state the XAML gave them.
            if (_parent == null) return;

            var combo = sender as System.Windows.Controls.ComboBox;
            var selected = combo?.SelectedItem as ActionItem;

            if (selected?.Value != null)
            {
                // Hides the level combo. Level, Move to Level and Copy to Level show it again
                // further down and reload its items.
                SetLevelVisibility(false);
                
                UI.Hide(SelectColorBtn,
                    DisconnectCheckBox,
                    ActionTypeCombo, ActionUnitCombo, ActionDiameterCombo, ActionSystemTypeCombo,
                    ActionPipeSystemTypeNewText, ActionConnectLengthLabel,
                    ActionConnectLengthText);

                UI.Hide(
                    PositionXInput, PositionYInput, PositionZInput,
                    PositionXLabel, PositionYLabel, PositionZLabel
                    );
                                
                switch (selected.Value)
                {
                    case "Color":
                        UI.Show(SelectColorBtn);
                        _parent.Activate();
                        this.Focus();
                        break;
                    case "Level":
                        SetLevelVisibility(true);
                        break;
                    case "Move to Level":
                        UI.Show(DisconnectCheckBox);
                        SetLevelVisibility(true);
                        break;
                    case "Copy to Level":
                        SetLevelVisibility(true);
                        break;
                    case "Position":
                        UI.Show(ActionUnitCombo, DisconnectCheckBox);
                        UI.Show(PositionXInput, PositionYInput, PositionZInput, PositionXLabel, PositionYLabel, PositionZLabel);
                        break;
                    case "Diameter":
                        UI.Show(DisconnectCheckBox, ActionDiameterCombo);
                        LoadActionDiameters();
                        break;
                    case "Type":
                        UI.Show(ActionTypeCombo, DisconnectCheckBox);
                        LoadActionTypes();
                        break;
                    case "System Type":
                        UI.Show(ActionSystemTypeCombo);
                        LoadActionSystemTypes();
                        break;
                    case "Connect":
                        UI.Show(ActionConnectLengthLabel, ActionConnectLengthText, ActionUnitCombo);
                        break;
                }
            }
        }

        /// <summary>
        /// Returns a category only when the parent query has exactly one row with a selected
        /// category. With zero rows, several rows or no category, it returns null, and
        /// LoadActionTypes then uses the whole cache.
        /// </summary>
        private ElementId GetCategoryId()
        {
            if (_parent == null) return null;

            ElementId cat = null;
            var rows = _parent.Rows;
            if (rows.Count == 1)
            {
                if (rows[0].Category.SelectedItem != null)
                {
                    if (rows[0]?.Category.SelectedItem?.Category != null)
                    {
                        cat = rows[0]?.Category.SelectedItem?.Category?.Id;
                    }
                }
            }
            return cat;
        }

        /// <summary>
        /// Returns null when no TypeItem is selected or its Value is null. ChangeBtn_Click then
        /// skips the Type action silently.
        /// </summary>
        private ElementId GetTypeId()
        {
            ElementId typeId = null;
            var typeItem = ActionTypeCombo.SelectedItem as TypeItem;
            if (typeItem != null && typeItem.Value != null)
            {
                typeId = typeItem.Value;
            }
            return typeId;
        }

        /// <summary>
        /// A missing selection and the "&lt;New&gt;" entry both yield ElementId.InvalidElementId. A
        /// missing selection is therefore handled like "&lt;New&gt;": it needs a name in the text
        /// box.
        /// </summary>
        private ElementId GetSystemTypeId()
        {
            var item = ActionSystemTypeCombo.SelectedItem
                       as SystemTypeItem;
            if (item != null)
                return item.Value;

            // invalid: "not selected"
            return ElementId.InvalidElementId;
        }

        /// <summary>
        /// Narrows the cache to the category from GetCategoryId when there is one, then lists the
        /// types of those elements. For example, with one query row on a pipe category, only that
        /// category's elements are searched.
        /// </summary>
        public void LoadActionTypes()
        {
            ElementId catId = GetCategoryId();

            var elements = _cache.AsEnumerable();

            if (catId != null)
                elements = CategoryQuery.QueryFilter(
                    elements, catId);

            var types = TypeQuery.LoadTypes(_doc, elements);
            UI.FillCombo(ActionTypeCombo, types);
        }

        private void LoadActionSystemTypes()
        {
            // Only system types found through the cached elements are listed. The "<New>" entry is
            // appended after them, so it is always last.
            var items = PipeSystemTypeQuery.LoadSystemTypes(_doc, _cache.AsEnumerable());

            // Add a "New" entry at the end
            items.Add(new SystemTypeItem()
            {
                Name = "<New>",
                Value = ElementId.InvalidElementId
            });

            UI.FillCombo(ActionSystemTypeCombo, items);
        }

        /// <summary>
        /// Decides from the selected item's id whether the free-text box for a new system type name
        /// is needed.
        /// </summary>
        public void ActionSystemTypeCombo_SelectionChanged(
            object sender, RoutedEventArgs e)
        {
            ElementId systemTypeId = GetSystemTypeId();

            // Null   → the selected item carries no id
            //          => hide the text box
            if (systemTypeId == null)
            {
                UI.Hide(ActionPipeSystemTypeNewText);
                return;
            }

            // InvalidElementId  → user picked the special "New" entry
            //                     => show the text box
            if (systemTypeId == ElementId.InvalidElementId)
            {
                UI.Show(ActionPipeSystemTypeNewText);
                return;
            }

            // Real ElementId → regular system type
            //                  => hide again
            UI.Hide(ActionPipeSystemTypeNewText);
        }

        /// <summary>
        /// Offers only the diameters found through the cached elements, so the choices follow the
        /// current query result.
        /// </summary>
        private void LoadActionDiameters()
        {
            var items = DiameterQuery.LoadDiameters(_doc, _cache.AsEnumerable());
            UI.FillCombo(ActionDiameterCombo, items);
        }

        /// <summary>
        /// When shown, the combo is refilled from the cache each time and the first level is
        /// preselected. A stale list from an earlier query is never kept.
        /// </summary>
        private void SetLevelVisibility(bool status)
        {
            if (status)
            {
                UI.Show(LevelCombo);
                LevelCombo.ItemsSource = LevelQuery.LoadLevels(_doc, _cache.AsEnumerable());
                LevelCombo.SelectedIndex = 0;
            }
            else
            {
                UI.Hide(LevelCombo);
            }
        }

        /// <summary>
        /// The chosen color is kept only as the preview's Fill brush. ChangeBtn_Click reads it back
        /// from there, so the preview is the single store of the pending color. Cancelling the
        /// dialog leaves the previous color in place.
        /// </summary>
        public void SelectColorBtn_Click(object sender, RoutedEventArgs e)
        {
            using (ColorSelectionDialog colorDlg = new ColorSelectionDialog())
            {
                // Execute the dialog
                ItemSelectionDialogResult dlgResult = colorDlg.Show();

                // "Confirmed" means the user clicked the "OK" button
                if (ItemSelectionDialogResult.Confirmed == dlgResult)
                {
                    Autodesk.Revit.DB.Color newColor = colorDlg.SelectedColor;
                    // Converts the Revit color to a WPF color channel by channel, using byte
                    // values 0 to 255.
                    SelectedColorPreview.Fill = new SolidColorBrush(System.Windows.Media.Color.FromRgb(newColor.Red, newColor.Green, newColor.Blue));
                }
            }
        }

        /// <summary>
        /// Rejects typed text that contains any character other than digits, comma, period or
        /// minus. For example, "12,5" is accepted and "1e3" is rejected because of the "e". The
        /// parse step later turns the comma into a period.
        /// </summary>
        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex(@"[^0-9,.-]+"); // only allow digits, comma, minus or fullstop
            e.Handled = regex.IsMatch(e.Text);
        }

        /// <summary>
        /// Uses the user's current Revit selection, not the cached query result. Elements without a
        /// category, or whose category id value is not in CheckType.PipeRelatedCategories, are
        /// dropped. Returns null when Setup has not run.
        /// </summary>
        private ICollection<ElementId> GetSelection()
        {
            if (_commandData == null) return null;

            var uidoc = _commandData.Application.ActiveUIDocument;
            var doc = uidoc.Document;

            // Keep only selected elements of pipe related categories
            var allCategoryFiltered = uidoc.Selection
                .GetElementIds()            // all selected IDs
                .Select(id => doc.GetElement(id))
                .Where(el => el != null
                             && el.Category != null
                             && CheckType.PipeRelatedCategories.Contains(el.Category.Id.Value))
                .Select(el => el.Id)
                .ToList();
            return allCategoryFiltered;
        }

        /// <summary>
        /// Reads the action from the combo box itself, not from SelectedAction. Whatever is visibly
        /// chosen is what runs.
        /// </summary>
        private void ChangeBtn_Click(object sender, RoutedEventArgs e)
        {
            var action = ActionCombo.SelectedItem as ActionItem;
            if (string.IsNullOrEmpty(action?.Value) || _commandData == null || _parent == null)
                return;

            // The document and the id list are taken now and captured by the lambdas, so the edit
            // applies to the selection as it was at click time.
            var doc = _commandData.Application.ActiveUIDocument.Document;
            var ids = GetSelection();

            if (ids == null || ids.Count == 0)
            {
                MessageBox.Show(
                    "No elements were selected or matched your filter criteria.\nPlease select elements or adjust your query before applying actions.",
                    "Selection Empty",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );
                return; // show alert message to select some elements
            }

            switch (action.Value)
            {
                case "Color":
                    // Acts only when the preview holds a SolidColorBrush, which happens only after
                    // the color dialog has been confirmed. Otherwise nothing is queued.
                    if(SelectedColorPreview.Fill is SolidColorBrush b)
                    {
                        var wpfColor = b.Color;
                        var revitColor = new Autodesk.Revit.DB.Color(wpfColor.R, wpfColor.G, wpfColor.B);
                        _handler.ActionToExecute = app =>
                        {
                            _parent.ApplyActionResult(
                                ActionColor.ApplyColorToElements(
                                    doc, ids, revitColor));
                        };
                        _externalEvent.Raise();
                    }
                    break;

                // Each level-based case checks for a LevelItem with a non-null Value. Without one,
                // nothing is queued and no message is shown.
                case "Level":
                    var selectedItem = LevelCombo.SelectedItem as LevelItem;
                    if (selectedItem != null && selectedItem.Value != null)
                    {
                        _handler.ActionToExecute = app =>
                        {
                            _parent.ApplyActionResult(
                                ActionLevel.ApplyLevelToElements(
                                    doc, ids, selectedItem.Value, _parent));
                        };
                        _externalEvent.Raise();
                    }
                    break;

                case "Move to Level":
                    var levelMoveItem = LevelCombo.SelectedItem as LevelItem;
                    if (levelMoveItem != null && levelMoveItem.Value != null)
                    {
                        var levelMoveId = levelMoveItem.Value;
                        _handler.ActionToExecute = app =>
                        {
                            // DisconnectCheckBox is read inside the lambda, so its state when the
                            // handler runs is used, not its state at the click.
                            _parent.ApplyActionResult(
                                ActionLevel.MoveToLevelElements(
                                    doc, ids, levelMoveId, DisconnectCheckBox.IsChecked.GetValueOrDefault(), _parent));
                        };
                        _externalEvent.Raise();
                    }
                    break;

                case "Copy to Level":
                    var levelCopyItem = LevelCombo.SelectedItem as LevelItem;
                    if (levelCopyItem != null && levelCopyItem.Value != null)
                    {
                        var levelCopyId = levelCopyItem.Value;
                        _handler.ActionToExecute = app =>
                        {
                            _parent.ApplyActionResult(
                                ActionLevel.CopyToLevelElements(
                                    doc, ids, levelCopyId, _parent));
                        };
                        _externalEvent.Raise();
                    }
                    break;

                case "Position":
                    double x = 0, y = 0, z = 0;
                    // Commas become periods before parsing with the invariant culture, so "2,5"
                    // and "2.5" both give 2.5. Empty text fails to parse, so all three fields must
                    // be filled in.
                    bool parseX = double.TryParse(PositionXInput.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out x);
                    bool parseY = double.TryParse(PositionYInput.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out y);
                    bool parseZ = double.TryParse(PositionZInput.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out z);

                    if (!parseX || !parseY || !parseZ)
                    {
                        MessageBox.Show("Please enter valid numbers for X, Y, and Z coordinates.", "Input Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // Only "mm" and "inch" are converted to Revit's internal feet; for example,
                    // 304.8 mm becomes 1.0. Any other unit, or no unit at all, passes the numbers
                    // through unchanged as feet.
                    var unit = ActionUnitCombo.SelectedItem as ComboBoxItem;

                    if (unit != null)
                    {
                        string content = unit.Content.ToString();
                        if (content == "mm")
                        {
                            x = UnitUtils.ConvertToInternalUnits(x, UnitTypeId.Millimeters);
                            y = UnitUtils.ConvertToInternalUnits(y, UnitTypeId.Millimeters);
                            z = UnitUtils.ConvertToInternalUnits(z, UnitTypeId.Millimeters);
                        }
                        if (content == "inch")
                        {
                            x = UnitUtils.ConvertToInternalUnits(x, UnitTypeId.Inches);
                            y = UnitUtils.ConvertToInternalUnits(y, UnitTypeId.Inches);
                            z = UnitUtils.ConvertToInternalUnits(z, UnitTypeId.Inches);
                        }
                    }
                    // The lambda captures x, y and z after the unit conversion, so the handler
                    // receives internal units.
                    _handler.ActionToExecute = app =>
                    {
                        _parent.ApplyActionResult(
                            ActionPosition.PositionChangeElements(doc, ids, x, y, z, DisconnectCheckBox.IsChecked.GetValueOrDefault()));
                    };
                    _externalEvent.Raise();
                    break;

                case "Diameter":
                    var diaItem = ActionDiameterCombo.SelectedItem as DiameterItem;

                    // The value is null when no diameter is chosen or the item carries none. In
                    // that case the action is skipped; otherwise it is cast to double for
                    // ChangeDiameter.
                    var diameterValue = diaItem?.Value;
                    if (diameterValue != null)
                    {
                        _handler.ActionToExecute = app =>
                        {
                            _parent.ApplyActionResult(
                                ActionDiameter.ChangeDiameter(doc, ids,
                                ((double)diameterValue), DisconnectCheckBox.IsChecked.GetValueOrDefault(), _parent));
                        };
                        _externalEvent.Raise();
                    }
                    break;

                case "Type":
                    var typeId = GetTypeId();

                    if (typeId != null)
                    {
                        // Both stay null, so this path never passes system information to
                        // ChangeType. Only the type id and the disconnect flag come from the form.
                        string systemName = null;
                        ElementId systemId = null;
                        _handler.ActionToExecute = app =>
                        {
                            _parent.ApplyActionResult(
                                ActionType.ChangeType(
                                    doc, ids, typeId, systemId, systemName, DisconnectCheckBox.IsChecked.GetValueOrDefault(), _parent));
                        };
                        _externalEvent.Raise();
                    }

                    break;

                case "System Type":
                    var systemTypeId = GetSystemTypeId();
                    // The text box contents are always sent, whether the selection is "<New>" or a
                    // real system type.
                    string systemTypeNew = ActionPipeSystemTypeNewText.Text;
                    // Validate: if Revit‐type‐id is invalid AND the new text box is empty → error
                    if (systemTypeId == ElementId.InvalidElementId && string.IsNullOrWhiteSpace(systemTypeNew))
                    {
                        MessageBox.Show(
                            "Please enter a valid System Type name. The field cannot be empty.",
                            "Input Error",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning
                        );
                        return;
                    }

                    _handler.ActionToExecute = app =>
                    {
                        _parent.ApplyActionResult(
                            ActionSystemType.ChangeSystemType(
                                doc, ids, systemTypeId, systemTypeNew, _parent));
                    };
                    _externalEvent.Raise();
                    break;

                case "Connect":
                    // Parsed like the position fields, so "1,5" gives 1.5 before any unit
                    // conversion.
                    var len = 0.0;
                    bool parseLength = double.TryParse(ActionConnectLengthText.Text.Replace(',', '.'),
                                         NumberStyles.Any,
                                         CultureInfo.InvariantCulture,
                                         out len);
                    if (!parseLength)
                    {
                        MessageBox.Show(
                            "Please enter a valid numerical value for the Connection Length.",
                            "Input Error",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        return;
                    }
                    // The check runs on the value as entered, before conversion. Zero, negative
                    // numbers and values like "-0" are all rejected.
                    if (len <= 0.0)
                    {
                        MessageBox.Show(
                            "Connection length must be greater than zero.",
                            "Input Error",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        return;
                    }

                    // convert if user chose mm or inch
                    var unitCombo = ActionUnitCombo.SelectedItem as ComboBoxItem;
                    // Positive values stay positive after conversion. With "mm", 1000 becomes
                    // about 3.28 feet.
                    if (unitCombo != null)
                    {
                        string sel = unitCombo.Content.ToString();
                        if (sel == "mm")
                            len = UnitUtils.ConvertToInternalUnits(len, UnitTypeId.Millimeters);
                        if (sel == "inch")
                            len = UnitUtils.ConvertToInternalUnits(len, UnitTypeId.Inches);
                        // imperial units: feet is native, no conversion needed
                    }

                    // now finally hand off to your handler
                    _handler.ActionToExecute = app =>
                    {
                        _parent.ApplyActionResult(
                            ActionConnect.ConnectSystems(doc, ids, len));
                    };
                    _externalEvent.Raise();

                    break;
            }
        }

        /// <summary>
        /// Unlike the other actions, this one collects the selected views inside the lambda, so
        /// they are read when the event runs. It reports a count directly on the parent's status
        /// label instead of going through ApplyActionResult.
        /// </summary>
        public void ChangeTemplateView()
        {
            if (_commandData == null || _parent == null) return;
            var doc = _commandData.Application.ActiveUIDocument.Document;
            _handler.ActionToExecute = app =>
            {
                var views = ActionTemplateView.getSelectedViews(_commandData);
                int result = ActionTemplateView.ChangeView(doc, views);

                // Writes the number of views ChangeView reported, for example "Changed 3 views".
                _parent.StatusActionLabel.Text = $"Changed {result} views";
            };
            _externalEvent.Raise();
        }
    }
}
