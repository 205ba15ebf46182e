using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Collections.Generic;
using System.Linq;

namespace PipingManager.Actions
{
    public class ActionTemplateView
    {
        /// <summary>
        /// Returns how many views had a template removed; detail level is set to Fine on every
        /// non-template view, with or without a template.
        /// </summary>
        public static int ChangeView(Document doc, List<View> selectedViews)
        {
            using (Transaction tx = new Transaction(doc, "Reset Templates and Set Fine Detail"))
            {
                tx.Start();
                int removedTemplates = 0;
                foreach (View view in selectedViews)
                {
                    if (!view.IsTemplate)
                    {
                        // The template is removed first because an applied template would lock the
                        // detail level; sheets, schedules and legends have none to set.
                        if (view.ViewTemplateId != ElementId.InvalidElementId)
                        {
                            view.ViewTemplateId = ElementId.InvalidElementId;
                            removedTemplates++;
                        }
                        if (view.CanModifyDetailLevel()) view.DetailLevel = ViewDetailLevel.Fine;
                    }
                }
                tx.Commit();
                return removedTemplates;
            }
        }

        /// <summary>
        /// Returns the selected non-template views, or all named non-template views when none are selected.
        /// </summary>
        public static List<View> getSelectedViews(ExternalCommandData commandData)
        {
            UIDocument uiDoc = commandData.Application.ActiveUIDocument;
            Document doc = uiDoc.Document;
            ICollection<ElementId> selectedIds = uiDoc.Selection.GetElementIds();
            // Non-template views among the current selection
            List<View> validViews = selectedIds.Select(id => doc.GetElement(id))
                                    .OfType<View>()
                                    .Where(v => !v.IsTemplate)
                                    .ToList();

            if (validViews.Count == 0)
            {
                // With nothing usable selected, every non-template view with a name parameter in
                // the document is processed instead.
                validViews = new FilteredElementCollector(doc)
                    .OfClass(typeof(View))
                    .Cast<View>()
                    .Where(v => !v.IsTemplate)
                    .Where(v => v.get_Parameter(BuiltInParameter.VIEW_NAME) != null)
                    .ToList();
            }
            return validViews;
        }
    }
}
