/*
 * Applies a chosen element type to a selection of piping elements, and merges one piping system
 * into another by moving its members onto the first system's type and name. ChangeType gathers
 * per-element failures into a single message and refreshes the view and the parent's cache only
 * when none occurred.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using PipingManager.Utils;
using System.Collections.Generic;

namespace PipingManager.Actions
{
    public class ActionType
    {
        /// <summary>
        /// Elements whose category differs from the new type's category are skipped without
        /// counting as errors. Example: five matching elements, two that cannot take a type and one
        /// for which the type is not valid, give "Error: Element cannot change types for 2
        /// elements, Its not valid type for 1 elements".
        /// </summary>
        public static (bool, string) ChangeType(Document doc, ICollection<ElementId> elementIds, ElementId newTypeId, ElementId newSystemId, string newSystemName, bool disconnect, QueryControl parent)
        {
            return Transactions.ActionTransaction(doc, "Change Type", action: () =>
            {
                var errorIds = new List<ElementId>();
                int wrongTypeCounter = 0;
                int wrongValidTypeCounter = 0;

                var newType = doc.GetElement(newTypeId);
                // The loop walks the ids returned by Replicator.Replicate, not elementIds, so any
                // disconnecting and retyping applies to those ids.
                var selectedIds = Replicator.Replicate(doc, elementIds);
                    
                foreach (var id in selectedIds)
                {
                    var el = doc.GetElement(id);

                    if (disconnect)
                    {
                        Connections.DisconnectElement(el, selectedIds);
                    }
                    if (el != null && newType != null && newType.Category != null && el.Category.Id == newType.Category.Id)
                    {
                        if (el.CanHaveTypeAssigned())
                        {
                            if (el.IsValidType(newTypeId))
                            {
                                el.ChangeTypeId(newTypeId);
                            }
                            else
                            {
                                errorIds.Add(id);
                                wrongValidTypeCounter++;
                            }
                        }
                        else
                        {
                            errorIds.Add(id);
                            wrongTypeCounter++;
                        }
                    }
                }

                if (errorIds.Count > 0)
                {
                    var errorMsgs = new List<string>();
                    if (wrongTypeCounter > 0 ) { errorMsgs.Add($"Element cannot change types for {wrongTypeCounter} elements"); }
                    if (wrongValidTypeCounter > 0) { errorMsgs.Add($"Its not valid type for {wrongValidTypeCounter} elements"); }
                    return (false, $"Error: {string.Join(", ", errorMsgs)}");
                }

                new UIDocument(doc).RefreshActiveView();
                parent.InitializeDataCache(doc);
                return (true, "Successfully changed type");
            });
        }

        /// <summary>
        /// Must be called while a transaction is open, since it sets parameters and regenerates
        /// without starting one. A member can be listed twice when it appears in both PipingNetwork
        /// and Elements; setting the same value twice changes nothing further.
        /// </summary>
        public static void MergeSystems(Document doc, PipingSystem system1, PipingSystem system2)
        {
            var systemName = system1.Name;
            var typeId = system1.GetTypeId();

            var elementList = new List<ElementId>();

            foreach (Element element in system2.PipingNetwork)
            {
                elementList.Add(element.Id);
            }
            foreach (Element element in system2.Elements)
            {
                elementList.Add(element.Id);
            }

            foreach (var elId in elementList)
            {
                Element rEl = doc.GetElement(elId);
                Parameter param = rEl.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM);
                if (param != null && !param.IsReadOnly)
                {
                    param.Set(typeId);
                }
            }
            // Regenerating first lets each curve's MEPSystem reflect the type change before the
            // renaming pass reads it.
            doc.Regenerate();

            foreach (var elId in elementList)
            {
                if (doc.GetElement(elId) is not MEPCurve mepCurve)
                    continue;

                // Only curves that ended up in a system other than system1 are renamed; an
                // exception from setting the name is swallowed and the loop goes on.
                if (mepCurve.MEPSystem is not PipingSystem sys || sys.Id == system1.Id)
                    continue;
                try
                {
                    sys.Name = systemName;
                } catch { }
            }
        }
        /// <summary>
        /// Returns the first unconnected connector of a pipe or family instance in the network, or
        /// null when every such connector is connected; flex pipes and other elements are not
        /// examined.
        /// </summary>
        private static Connector GetOpenConnector(PipingSystem system)
        {
            foreach (Element element in system.PipingNetwork)
            {
                ConnectorManager cm = null;
                if (element is Pipe pipe)
                    cm = pipe.ConnectorManager;
                else if (element is FamilyInstance fi)
                    cm = fi.MEPModel?.ConnectorManager;

                if (cm != null)
                {
                    foreach (Connector conn in cm.Connectors)
                    {
                        if (!conn.IsConnected)
                            return conn;
                    }
                }
            }
            return null;
        }
    }
}
