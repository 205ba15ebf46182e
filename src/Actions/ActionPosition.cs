using Autodesk.Revit.DB;
using PipingManager.Utils;
using System.Collections.Generic;

namespace PipingManager.Actions
{
    /// <summary>
    /// Moves the selection by a vector in internal units (feet); the form has already converted mm
    /// and inch.
    /// </summary>
    public class ActionPosition
    {
        public static (bool, string) PositionChangeElements(Document doc, ICollection<ElementId> elementIds, double x, double y, double z, bool disconnect)
        {
            return Transactions.ActionTransaction(doc, "Change Position", action: () =>
            {
                var selectedIds = Replicator.Replicate(doc, elementIds);
                var moveVec = new XYZ(x, y, z);
                int movedCounter = 0;

                foreach (var id in selectedIds)
                {
                    var el = doc.GetElement(id);
                    // Elements without a location, such as insulation, follow their host and are
                    // skipped.
                    if (el.Location == null) continue;
                    if (el.Pinned)
                    {
                        GlobalErrorRegistry.AddError(id, $"Element {id.Value} is pinned and cannot be moved");
                        continue;
                    }
                    // Links to elements outside the selection are cut first, so those stay in place.
                    if (disconnect)
                    {
                        Connections.DisconnectElement(el, selectedIds);
                    }
                    ElementTransformUtils.MoveElement(doc, id, moveVec);
                    movedCounter++;
                }

                return (true, $"Moved {movedCounter} elements");
            });
        }
    }
}
