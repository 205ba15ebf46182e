/*
 * Moves selected piping elements to another piping system type while the rest of each of their
 * systems stays on the old type. ChangeSystemType groups the selection by current system type and
 * system, then works out which network members of each system stay behind. For each system it cuts
 * the links between moving and staying members and rewrites the system type parameter of the
 * moving ones. The target type is either an existing one given by id or one found or duplicated by
 * name. Both maps share the same outer and inner keys; only systems that resolve to a PipingSystem
 * appear in the second map and get processed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using PipingManager.Utils;

namespace PipingManager.Actions
{
    internal class ActionSystemType
    {
        /// <summary>
        /// Passing ElementId.InvalidElementId as systemTypeId selects the find-or-duplicate path by
        /// systemTypeNew; any other id is looked up as a PipingSystemType. The result is the
        /// success flag and message returned by the action.
        /// </summary>
        public static (bool, string) ChangeSystemType(Document doc, ICollection<ElementId> elementIds, ElementId systemTypeId, string systemTypeNew, QueryControl parent)
        {
            var systemMoveMap = SplitElementsByPipeSystems(doc, elementIds);
            // Selected elements without a resolvable system sit under ElementId.InvalidElementId
            // in the first map but get no entry in the second, so the loop below never moves them.
            var systemKeepMap = GetKeepingElements(doc, systemMoveMap);

            return Transactions.ActionTransactionGroup(doc, "Change System Type", action: () =>
            {
                // The loop walks the keep map rather than the move map, which is what skips those
                // unsystemed groups; every key found here also exists in systemMoveMap, so the two
                // lookups below always find an entry.
                foreach (var systemTypes in systemKeepMap)
                {
                    foreach (var systemElements in systemTypes.Value)
                    {
                        var moveIds = systemMoveMap[systemTypes.Key][systemElements.Key];
                        var stayIds = systemKeepMap[systemTypes.Key][systemElements.Key];
                        var moveEls = ElementIdsToElements(moveIds, doc);

                        // This runs once per system. For a second system under the same old type,
                        // CreateSystemType finds the type duplicated for the first system by its
                        // name instead of duplicating it again.
                        PipingSystemType newType = systemTypeId == ElementId.InvalidElementId
                            ? CreateSystemType(doc, systemTypes.Key, systemTypeNew)
                            : doc.GetElement(systemTypeId) as PipingSystemType;

                        // The list is empty when the whole network was selected, for example
                        // network {a, b, c} with a, b and c chosen, so nothing stays behind to cut
                        // from.
                        if (systemElements.Value.Count > 0)
                        {
                            DisconnectElements(doc, moveIds, stayIds);
                        }
                        // Throws if CreateSystemType returned null, for example when systemTypeNew is
                        // null.
                        MoveToNewPipingSystem(doc, moveEls, newType.Id);
                    }
                }

                // This is reached only after every system has been processed; the cache reload
                // lets the parent control read the new types.
                new UIDocument(doc).RefreshActiveView();
                parent.InitializeDataCache(doc);
                return (true, "Success Changed System Type");
            });
        }

        /// <summary>
        /// Ids that no longer resolve are dropped, so the list can be shorter than ids.
        /// </summary>
        private static List<Element> ElementIdsToElements(List<ElementId> ids, Document doc)
        {
            return ids.Select(id => doc.GetElement(id))
              .Where(e => e != null)
              .ToList();
        }

        /// <summary>
        /// Runs in its own transaction. Links from moving elements to elements outside the moving
        /// set are cut, the type is set, and then the same links are made again, so those
        /// neighbours stay attached. Links to staying elements were already cut by
        /// DisconnectElements and are no longer found here.
        /// </summary>
        private static void MoveToNewPipingSystem(Document doc, List<Element> elementsToMove, ElementId newSystemTypeId)
        {
            using Transaction trans = new(doc, "ApplyElements");
            trans.Start();

            var movingIds = new HashSet<ElementId>(elementsToMove.Select(e => e.Id));
            var connectionsToRestore = new List<(Connector OurConnector, Connector TheirConnector)>();


            foreach (var el in elementsToMove)
            {
                var connectorManager = GetConnectorManager(el);
                if (connectorManager == null) continue;

                foreach (Connector connector in connectorManager.Connectors)
                {
                    if (!connector.IsConnected)
                        continue;

                    foreach (Connector other in connector.AllRefs)
                    {
                        if (other.ConnectorType != ConnectorType.Logical && !movingIds.Contains(other.Owner.Id))
                        {
                            // Pairs are collected first so the AllRefs collection is not changed
                            // while it is being walked; the logical link to the system is no
                            // physical connection and is left alone.
                            connectionsToRestore.Add((connector, other));
                        }
                    }
                }
            }

            foreach (var (OurConnector, TheirConnector) in connectionsToRestore)
            {
                OurConnector.DisconnectFrom(TheirConnector);
            }

            // Elements without the parameter, or with it read-only, keep their old type but are
            // still reconnected below.
            foreach (var el in elementsToMove)
            {
                Parameter systemParam = el.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM);
                if (systemParam != null && !systemParam.IsReadOnly)
                {
                    systemParam.Set(newSystemTypeId);
                }
            }

            foreach (var (OurConnector, TheirConnector) in connectionsToRestore)
            {
                OurConnector.ConnectTo(TheirConnector);
            }

            trans.Commit();
        }

        /// <summary>
        /// Cuts only connections whose other end belongs to a staying element; links among moving
        /// elements and to anything else remain. stayingIds is a list, so each check is a linear
        /// scan.
        /// </summary>
        private static void DisconnectElements(Document doc, List<ElementId> movingIds, List<ElementId> stayingIds)
        {
            using Transaction trans = new(doc, "DisconnectElements");
            trans.Start();

            foreach (var movingId in movingIds)
            {
                var el = doc.GetElement(movingId);
                var connectorManager = GetConnectorManager(el);
                if (connectorManager == null) continue;

                foreach (Connector connector in connectorManager.Connectors)
                {
                    // A snapshot, since disconnecting changes the references being walked.
                    foreach (Connector other in connector.AllRefs.Cast<Connector>().ToList())
                    {
                        ElementId ownerId = other.Owner.Id;

                        if (stayingIds.Contains(ownerId))
                        {
                            connector.DisconnectFrom(other);
                        }
                    }
                }
            }
            trans.Commit();
        }

        /// <summary>
        /// Pipes and flex pipes give their own manager, and family instances give the one of their
        /// MEP model, which is null when there is no model. Anything else gives null, and callers
        /// skip it.
        /// </summary>
        private static ConnectorManager? GetConnectorManager(Element el)
        {
            return el is MEPCurve mepCurve ? mepCurve.ConnectorManager :
                   el is FamilyInstance fi ? fi.MEPModel?.ConnectorManager :
                   null;
        }

        /// <summary>
        /// Builds a map from old system type id to system id to selected element ids. Example:
        /// pipes p1 and p2 of type T in system S1 and fitting f of type T in S2 give {T: {S1: [p1,
        /// p2], S2: [f]}}. An element with no system goes under ElementId.InvalidElementId.
        /// </summary>
        private static Dictionary<ElementId, Dictionary<ElementId, List<ElementId>>> SplitElementsByPipeSystems(Document doc, ICollection<ElementId> elementIds)
        {
            Dictionary<ElementId, Dictionary<ElementId, List<ElementId>>> systemElementsMap = [];
            foreach (var id in elementIds)
            {
                Element el = doc.GetElement(id);
                if (el == null) continue;
                if (!(el is Pipe || el is FamilyInstance || el is FlexPipe)) continue;
                PipingSystem sys = GetSystemFromElement(el);
                // A family instance without the parameter, such as a non-piping one, is ignored.
                ElementId typeId = el.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM)?.AsElementId();
                if (typeId == null) continue;
                if (!systemElementsMap.ContainsKey(typeId))
                {
                    systemElementsMap[typeId] = [];
                }

                ElementId sysId = sys?.Id ?? ElementId.InvalidElementId;
                if (!systemElementsMap[typeId].ContainsKey(sysId))
                {
                    systemElementsMap[typeId][sysId] = [];
                }
                systemElementsMap[typeId][sysId].Add(el.Id);
            }
            return systemElementsMap;
        }

        /// <summary>
        /// For each system entry, lists the network members not among that entry's selected ids.
        /// Example: network {a, b, c, d} with a and b selected gives [c, d]. Keys that do not
        /// resolve to a PipingSystem, including InvalidElementId, get no entry.
        /// </summary>
        private static Dictionary<ElementId, Dictionary<ElementId, List<ElementId>>> GetKeepingElements(Document doc, Dictionary<ElementId, Dictionary<ElementId, List<ElementId>>> systemsMap)
        {
            var result = new Dictionary<ElementId, Dictionary<ElementId, List<ElementId>>>();

            foreach (var outerPair in systemsMap)
            {
                ElementId outerKey = outerPair.Key;

                foreach (var innerPair in outerPair.Value)
                {
                    ElementId systemId = innerPair.Key;
                    List<ElementId> processedElementIds = innerPair.Value;

                    if (doc.GetElement(systemId) is not PipingSystem system)
                        continue;

                    if (!result.ContainsKey(outerKey))
                        result[outerKey] = new Dictionary<ElementId, List<ElementId>>();

                    if (!result[outerKey].ContainsKey(systemId))
                        result[outerKey][systemId] = new List<ElementId>();

                    var networkElementIds = system.PipingNetwork.Cast<Element>().Select(e => e.Id).ToList();
                    result[outerKey][systemId] = [.. networkElementIds.Where(id => !processedElementIds.Contains(id))];
                }
            }

            return result;
        }

        /// <summary>
        /// Returns null for a null name; otherwise returns the existing type with exactly that
        /// name, or duplicates the current type under it. If currentTypeId resolves to no
        /// PipingSystemType, the transaction commits with no change and null is returned.
        /// </summary>
        private static PipingSystemType CreateSystemType(Document doc, ElementId currentTypeId, string? newTypeName)
        {
            PipingSystemType newType = null;
            if(newTypeName == null)
            {
                return null;
            }
            newType = new FilteredElementCollector(doc)
                .OfClass(typeof(PipingSystemType))
                .Cast<PipingSystemType>()
                .FirstOrDefault(x => x.Name == newTypeName);

            if (newType == null)
            {
                using Transaction tx = new(doc, "Create System");
                tx.Start();
                var originalType = doc.GetElement(currentTypeId) as PipingSystemType;
                if (originalType != null)
                {
                    newType = originalType.Duplicate(newTypeName) as PipingSystemType;
                }
                tx.Commit();
            }

            return newType;
        }

        /// <summary>
        /// A family instance reports the system of its first connector that belongs to a piping
        /// system. Instances without an MEP model or a connector manager give null.
        /// </summary>
        private static PipingSystem GetSystemFromElement(Element element)
        {
            if (element == null)
                return null;

            // Pipes and flex pipes both carry their system as MEP curves.
            if (element is MEPCurve pipe)
                return pipe.MEPSystem as PipingSystem;

            if (element is FamilyInstance fi && fi.MEPModel != null)
            {
                ConnectorManager connectors = fi.MEPModel.ConnectorManager;
                if (connectors == null)
                    return null;

                foreach (Connector conn in connectors.Connectors)
                {
                    if (conn.MEPSystem is PipingSystem system)
                        return system;
                }
            }
            return null;
        }
    }
}
