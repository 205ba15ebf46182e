using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PipingManager.Utils;
using System.Collections.Generic;

namespace PipingManager.Actions
{
    public class ActionDiameter
    {
        /// <summary>
        /// Sets the pipe diameter (feet) on every selected element that has one; fittings and
        /// other elements without it take their size from the pipes and are skipped.
        /// </summary>
        public static (bool, string) ChangeDiameter(Document doc, ICollection<ElementId> elementIds, double diameter, bool disconnect, QueryControl parent)
        {
            return Transactions.ActionTransaction(doc, "Change Diameter", action: () =>
            {
                var selectedIds = Replicator.Replicate(doc, elementIds);
                int changedCounter = 0;

                foreach (var id in selectedIds)
                {
                    var el = doc.GetElement(id);
                    var param = el.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
                    if (param == null) continue;
                    if (param.IsReadOnly)
                    {
                        GlobalErrorRegistry.AddError(id, $"Diameter of element {id.Value} cannot be changed");
                        continue;
                    }
                    if (disconnect)
                    {
                        Connections.DisconnectElement(el, selectedIds);
                    }
                    param.Set(diameter);
                    changedCounter++;
                }

                new UIDocument(doc).RefreshActiveView();
                parent.InitializeDataCache(doc);
                return (true, $"Changed diameter of {changedCounter} elements");
            });
        }
    }
}
