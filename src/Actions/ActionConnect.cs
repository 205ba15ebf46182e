/*
 * Reconnects open MEP connectors among a chosen set of Revit elements. ConnectSystems first
 * collects the open physical connectors of the given pipes and family instances. It pairs each
 * with the nearest open connector of another chosen element closer than len, and trims the pairs
 * so that each element ranks at most two links from its own side. Then, inside the delegate passed
 * to Transactions.ActionTransaction, each pair is joined in turn: ends on parallel axes are moved
 * together, bridged or given a union fitting, and other ends get an elbow, a tee or an elbow plus
 * a short pipe. Joins made early in that loop close connectors, so later pairs see fewer open
 * ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using PipingManager.Utils;
using Autodesk.Revit.DB.Plumbing;

namespace PipingManager.Actions;

/// <summary>
/// Holds no state; every method is static and works only through its arguments and the document.
/// </summary>
public class ActionConnect
{
    /// <summary>
    /// len is a distance in Revit internal length units (feet). It bounds the pair search, and
    /// later it decides whether close parallel ends are moved together or joined with a union
    /// fitting.
    /// </summary>
    public static (bool Success, string Message) ConnectSystems(Document doc, ICollection<ElementId> elementIds, double len)
    {
        // Gathered before the delegate runs, so the candidate list reflects the model before any
        // join.
        var unclosedConnectors = FindUnclosedConnectors(doc, elementIds);

        // Keys are "smaller-larger" element id text and values are distances in millimetres.
        var pairs = FindNearestConnectors(doc, unclosedConnectors, elementIds, len);

        return Transactions.ActionTransaction(doc, "Reconnect MEP Systems", () =>
        {
            var connected = ConnectPairs(doc, pairs, len);

            // connected has one entry per key that parsed, so joining 3 of 4 pairs gives "Success:
            // 3 from 4".
            int successCount = connected.Count(x => x);

            // The flag is true even when no pair was joined; only the message carries the count.
            return (true, $"Success: {successCount} from {connected.Count}");
        });
    }

    private static Dictionary<string, double> FindNearestConnectors(Document doc, List<Connector> unclosedConnectors,
        ICollection<ElementId> elementIds, double maxDistance)
    {
        // A set turns the two membership checks per connector into constant-time lookups.
        var elementIdsSet = new HashSet<ElementId>(elementIds);
        var uniquePairs = new Dictionary<ElementPair, double>();

        // Quadratic over the open connectors: each one scans all the others.
        foreach (var connector in unclosedConnectors)
        {
            XYZ origin = connector.Origin;
            ElementId elemId = connector.Owner.Id;

            if (!elementIdsSet.Contains(elemId))
                continue;

            Connector closestConnector = null;
            // Seeding with maxDistance makes the strict < below accept only connectors closer than
            // the limit. If none qualifies, closestConnector stays null and this connector adds no
            // pair.
            double minDistance = maxDistance;

            foreach (var otherConnector in unclosedConnectors)
            {
                ElementId otherElemId = otherConnector.Owner.Id;

                // Connectors on the same element never pair, which also keeps a repeated id's
                // duplicated connectors apart.
                if (otherElemId == elemId || !elementIdsSet.Contains(otherElemId))
                    continue;

                double distance = origin.DistanceTo(otherConnector.Origin);

                if (distance < minDistance)
                {
                    minDistance = distance;
                    closestConnector = otherConnector;
                }
            }

            if (closestConnector != null)
            {
                // Converts internal feet to millimetres (1 ft = 304.8 mm), so 0.5 ft is stored as
                // 152.4.
                double distanceInMm = minDistance * 304.8;
                // ElementPair orders the ids, so A→B and B→A share one entry that keeps the
                // shorter distance. For example, 12's nearest on 40 at 150 mm and 40's nearest on
                // 12 at 90 mm leave one entry, 12-40 at 90.
                var elementPair = new ElementPair(elemId, closestConnector.Owner.Id);

                if (!uniquePairs.ContainsKey(elementPair) || distanceInMm < uniquePairs[elementPair])
                {
                    uniquePairs[elementPair] = distanceInMm;
                }
            }
        }
        
        // Each pair becomes two directed links, so every element can rank its neighbours from its
        // own side.
        var elementLinks = new List<ElementLink>();
        foreach (var pair in uniquePairs)
        {
            long id1Value = pair.Key.Id1.Value;
            long id2Value = pair.Key.Id2.Value;
            double distance = pair.Value;
            
            elementLinks.Add(new ElementLink
            {
                SourceId = id1Value,
                TargetId = id2Value,
                Distance = distance
            });
            elementLinks.Add(new ElementLink
            {
                SourceId = id2Value,
                TargetId = id1Value,
                Distance = distance
            });
        }
        
        // Per source element only the two shortest links are kept, and a pair survives if either
        // end keeps it. If element 5 links to 7 (10 mm), 8 (20 mm) and 9 (30 mm), 5-9 survives
        // only when 9's own two shortest include 5.
        var filteredElementLinks = elementLinks
            .GroupBy(link => link.SourceId)
            .SelectMany(group => group.OrderBy(link => link.Distance).Take(2))
            .Distinct()
            .ToList();
        
        // Both directed links of a pair carry the same distance, so keeping the first one met
        // loses nothing. The '-' separator is what ConnectPairs splits on.
        var filteredUniquePairs = new Dictionary<string, double>();
        foreach (var link in filteredElementLinks)
        {
            long id1 = Math.Min(link.SourceId, link.TargetId);
            long id2 = Math.Max(link.SourceId, link.TargetId);
            string key = $"{id1}-{id2}";
            if (!filteredUniquePairs.ContainsKey(key))
            {
                filteredUniquePairs[key] = link.Distance;
            }
        }

        return filteredUniquePairs;
    }

    /// <summary>
    /// Joins the pairs one by one in dictionary order. Each join can close connectors, so a later
    /// pair may find nothing open and report false.
    /// </summary>
    private static List<bool> ConnectPairs(Document doc, Dictionary<string, double> filteredUniquePairs, double len)
    {
        var res = new List<bool>();
        
        foreach (var pair in filteredUniquePairs)
        {
            string key = pair.Key;
            
            // A negative id value adds another '-', giving more than two parts, so such a key is
            // skipped and adds no entry to res.
            string[] parts = key.Split('-');
            if (parts.Length != 2)
                continue;
            
            long id1Value = long.Parse(parts[0]);
            long id2Value = long.Parse(parts[1]);
            
            var elemId1 = new ElementId(id1Value);
            var elemId2 = new ElementId(id2Value);
            
            // An element deleted since the search comes back null, and ConnectMepElements then
            // returns false.
            var element1 = doc.GetElement(elemId1);
            var element2 = doc.GetElement(elemId2);

            bool connected = ConnectMepElements(doc, element1, element2, len);
            res.Add(connected);
        }

        return res;
    }

    /// <summary>
    /// Joins the two elements at their closest physical connectors of the same domain. Returns
    /// false for missing, identical or differently-typed elements, when the pipe-and-fitting
    /// fallback joins nothing, or when any Revit call throws.
    /// </summary>
    private static bool ConnectMepElements(Document doc, Element elem1, Element elem2, double len)
    {
        if (elem1 == null || elem2 == null) return false;
        if (elem1.Id == elem2.Id) return false;

        string type1 = GetElementSystemTypeName(elem1);
        string type2 = GetElementSystemTypeName(elem2);
        // An empty name means no system type could be read, so only two known, different names
        // reject the pair: "A" with "B" stops, "A" with "" goes on.
        if (!string.IsNullOrEmpty(type1) && !string.IsNullOrEmpty(type2) && type1 != type2)
            return false;

        var cm1 = GetConnectorManager(elem1);
        var cm2 = GetConnectorManager(elem2);
        if (cm1 == null || cm2 == null) return false;

        // Starting at double.MaxValue takes the closest open pair however far apart it is; len
        // only matters below, once the axes prove parallel.
        Connector closest1 = null, closest2 = null;
        double minDist = double.MaxValue;

        foreach (Connector c1 in cm1.Connectors)
        {
            // Logical connectors have no physical position to join, and connected ones are taken,
            // so both are ignored here as in the open-connector search.
            if (c1.ConnectorType == ConnectorType.Logical || c1.IsConnected) continue;
            foreach (Connector c2 in cm2.Connectors)
            {
                if (c2.ConnectorType == ConnectorType.Logical || c2.IsConnected) continue;
                // Only connectors of the same domain can be joined, so a piping connector never
                // pairs with a duct one.
                if (c1.Domain != c2.Domain) continue;

                double dist = c1.Origin.DistanceTo(c2.Origin);
                if (dist < minDist)
                {
                    minDist = dist;
                    closest1 = c1;
                    closest2 = c2;
                }
            }
        }

        if (closest1 == null || closest2 == null) return false;

        try
        {
            XYZ dir1 = closest1.CoordinateSystem.BasisZ;
            XYZ dir2 = closest2.CoordinateSystem.BasisZ;

            // BasisZ is the unit axis each connector faces along. The test accepts parallel axes
            // in either sense: |dot| within 0.01 of 1, about 8 degrees, so -0.995 passes and 0.98
            // does not.
            bool opposite = Math.Abs(Math.Abs(dir1.DotProduct(dir2)) - 1.0) < 0.01;

            if (opposite)
            {
                // Below len the ends are brought together; at len or farther they are left in
                // place for a union fitting.
                if (minDist < len)
                {
                    // Ends that already coincide skip the move and go straight to the join below.
                    if (!closest1.Origin.IsAlmostEqualTo(closest2.Origin))
                    {
                        // Points from closest1 to closest2.
                        XYZ moveVec = closest2.Origin - closest1.Origin;

                        // A curve is moved whole. Moving elem1 by moveVec lands closest1 on
                        // closest2, and moving elem2 by -moveVec lands closest2 on closest1; two
                        // fittings are never moved.
                        if (elem1 is MEPCurve)
                        {
                            ElementTransformUtils.MoveElement(doc, elem1.Id, moveVec);
                        }
                        else if (elem2 is MEPCurve)
                        {
                            ElementTransformUtils.MoveElement(doc, elem2.Id, -moveVec);
                        }
                        else
                        {
                            // Two fittings are bridged instead, with a pipe of the document's
                            // default pipe type on elem1's level.
                            XYZ firstPos = closest1.Origin;
                            XYZ otherPos = closest2.Origin;
                            ElementId pipeTypeId = doc.GetDefaultElementTypeId(ElementTypeGroup.PipeType);
                            ElementId levelId = elem1.LevelId;
                            // Created between the two connectors, the pipe is already joined to both.
                            var tempPipe = Pipe.Create(doc, pipeTypeId, levelId, closest1, closest2);
                            Connector tempConn1 = null;
                            Connector tempConn2 = null;
                            // The new pipe's two ends are told apart by which connector position
                            // each lies nearer to.
                            foreach (Connector c in tempPipe.ConnectorManager.Connectors)
                            {
                                if (c.Origin.DistanceTo(firstPos) < c.Origin.DistanceTo(otherPos))
                                    tempConn1 = c;
                                else
                                    tempConn2 = c;
                            }
                            // The bridge takes closest1's size. A connector with no round shape
                            // makes Radius throw, and the outer catch returns false.
                            tempPipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(closest1.Radius * 2);

                            // The guards skip joins that Pipe.Create already made.
                            if (!tempConn1.IsConnected) closest1.ConnectTo(tempConn1);
                            if (!tempConn2.IsConnected) closest2.ConnectTo(tempConn2);
                        }
                    }

                    // Joins the ends after a move, or when they already met; after the short pipe
                    // was added closest1 is no longer open and nothing is left to join.
                    if (!closest1.IsConnected) closest1.ConnectTo(closest2);
                }
                else
                {
                    // The parallel ends stay where they are and a union fitting is requested
                    // between them; a failure lands in the outer catch.
                    doc.Create.NewUnionFitting(closest1, closest2);
                }
            }
            else
            {
                // The axes are not parallel; only two straight curves can try an elbow here.
                if (elem1 is MEPCurve curve1 && elem2 is MEPCurve curve2)
                {
                    var location1 = curve1.Location as LocationCurve;
                    var location2 = curve2.Location as LocationCurve;
                    
                    if (location1 != null && location2 != null)
                    {
                        var line1 = location1.Curve as Line;
                        var line2 = location2.Curve as Line;
                        
                        if (line1 != null && line2 != null)
                        {
                            // The cross product of the directions measures the angle between the
                            // lines in 3D, so a vertical pipe meeting a horizontal one is a turn too.
                            XYZ lineDir1 = line1.Direction;
                            XYZ lineDir2 = line2.Direction;
                            
                            // Non-parallel lines can meet, so an elbow is tried first.
                            if (lineDir1.CrossProduct(lineDir2).GetLength() > 0.001)
                            {
                                // For unit directions the cross length is the sine of the angle,
                                // so only lines more than about 0.06 degrees apart reach this. A
                                // thrown elbow returns false without trying the fallback below.
                                try
                                {
                                    if (closest1 != null && closest2 != null)
                                    {
                                        doc.Create.NewElbowFitting(closest1, closest2);
                                        return true;
                                    }
                                }
                                catch (Exception)
                                {
                                    return false;
                                }
                            }
                        }
                    }
                }
                // Reached when the elbow is not attempted; the pair counts as joined only when
                // this fallback joined it.
                return ConnectFittingWithPipe(doc, elem1, closest1, elem2, closest2);
            }

            // Every path of the parallel-axis branch that does not throw ends here, so a move,
            // bridge or union fitting counts as success without a further check.
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Joins a fitting connector to a straight pipe without moving either. If the fitting projects
    /// onto the pipe's interior, the pipe is split there and a tee is added, with a short pipe when
    /// the tee's branch does not reach the fitting; if it projects onto an open end, an elbow and
    /// short pipe are used.
    /// </summary>
    public static bool ConnectParallelWithoutMoving(Document doc, MEPCurve existingPipe, Connector fittingConnector)
    {
        if (existingPipe == null || fittingConnector == null) return false;

        var locationCurve = existingPipe.Location as LocationCurve;
        if (locationCurve == null) return false;

        var line = locationCurve.Curve as Line;
        if (line == null) return false;
        try
        {
            XYZ fittingPoint = fittingConnector.Origin;
            // Projecting onto the bounded line gives its nearest point, so targetPoint lies
            // between the pipe's ends.
            IntersectionResult projection = line.Project(fittingPoint);
            XYZ targetPoint = projection.XYZPoint;
            ElementId pipeTypeId = doc.GetDefaultElementTypeId(ElementTypeGroup.PipeType);
            ElementId levelId = existingPipe.LevelId;
            // New pipes take the existing pipe's system type, or InvalidElementId when it belongs
            // to no system.
            ElementId systemTypeId = existingPipe.MEPSystem != null ? existingPipe.MEPSystem.GetTypeId() : ElementId.InvalidElementId;
            Connector newFittingConnector = null;

            double distToStart = line.GetEndPoint(0).DistanceTo(targetPoint);
            double distToEnd = line.GetEndPoint(1).DistanceTo(targetPoint);

            // Being 0.01 ft (about 3 mm) from both ends counts as interior. On a 10 ft pipe a
            // projection at 4 ft splits it, while one 0.005 ft from the start is treated as that
            // end.
            if (distToStart > 0.01 && distToEnd > 0.01)
            {
                // The existing pipe is shortened to the split point and a new pipe covers the
                // rest, so the tee gets two run connectors at the same point; an element joined at
                // the far end is moved over to the new pipe.
                Connector farEnd = existingPipe.ConnectorManager.Connectors.Cast<Connector>().FirstOrDefault(c => c.Origin.DistanceTo(line.GetEndPoint(1)) < 0.01);
                // AllRefs can include logical system links, so the first physical one is taken.
                Connector farLink = farEnd?.AllRefs.Cast<Connector>().FirstOrDefault(c => c.ConnectorType != ConnectorType.Logical);
                // Freed before shortening, so the link can move to the new pipe's far end.
                if (farLink != null) farEnd.DisconnectFrom(farLink);
                Line newLine = Line.CreateBound(line.GetEndPoint(0), targetPoint);
                locationCurve.Curve = newLine;
                
                // Covers the cut-off part, from the split point to the old far end, with the same
                // diameter.
                var newPipe = Pipe.Create(doc, systemTypeId, pipeTypeId, levelId, targetPoint, line.GetEndPoint(1));
                newPipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(existingPipe.Diameter);
                
                // Regenerating updates connector positions to the new geometry before the searches
                // by position below.
                doc.Regenerate();
                
                Connector connPipe1 = existingPipe.ConnectorManager.Connectors.Cast<Connector>().FirstOrDefault(c => c.Origin.DistanceTo(targetPoint) < 0.01);
                Connector connPipe2 = newPipe.ConnectorManager.Connectors.Cast<Connector>().FirstOrDefault(c => c.Origin.DistanceTo(targetPoint) < 0.01);
                // First throws when no connector sits at the old far end, and the catch then
                // returns false.
                if (farLink != null) newPipe.ConnectorManager.Connectors.Cast<Connector>().First(c => c.Origin.DistanceTo(line.GetEndPoint(1)) < 0.01).ConnectTo(farLink);

                // The two pipe ends at the split point are the run, and fittingConnector is the
                // branch.
                FamilyInstance tee = doc.Create.NewTeeFitting(connPipe1, connPipe2, fittingConnector);
                
                if (connPipe1 != null && connPipe2 != null)
                {
                    // The run sides are joined to the two pipes; the branch is joined to the
                    // fitting by the tee itself, else it is the tee's connector still open.
                    newFittingConnector = tee.MEPModel.ConnectorManager.Connectors.Cast<Connector>().FirstOrDefault(c => !c.IsConnected);
                    if (newFittingConnector == null) return true;
                }
            }
            else
            {
                // The projection fell on an end, so the pipe's connector at that end is used.
                Connector connExisting = existingPipe.ConnectorManager.Connectors.Cast<Connector>().FirstOrDefault(c => c.Origin.DistanceTo(targetPoint) < 0.01);
                
                // A connected end, or no connector at that point, falls through to return false.
                if (connExisting != null && !connExisting.IsConnected)
                {
                    // A short pipe runs from the pipe end to the fitting, and the elbow below
                    // turns from one to the other.
                    var tempPipe = Pipe.Create(doc, systemTypeId, pipeTypeId, levelId, targetPoint, fittingPoint);
                    tempPipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(existingPipe.Diameter);
                    
                    doc.Regenerate();
                    
                    Connector connTemp1 = tempPipe.ConnectorManager.Connectors.Cast<Connector>().FirstOrDefault(c => c.Origin.DistanceTo(targetPoint) < 0.01);
                    Connector connTemp2 = tempPipe.ConnectorManager.Connectors.Cast<Connector>().FirstOrDefault(c => c.Origin.DistanceTo(fittingPoint) < 0.01);
                    
                    doc.Create.NewElbowFitting(connExisting, connTemp1);
                    
                    if (connTemp2 != null)
                    {
                        connTemp2.ConnectTo(fittingConnector);
                    }
                    
                    return true;
                }
            }

            // Runs only after an open tee branch was found; otherwise the method reports false.
            if (newFittingConnector != null)
            {
                // Bridges the tee's open connector to the fitting with a short pipe of the
                // existing diameter.
                var tempPipe = Pipe.Create(doc, systemTypeId, pipeTypeId, levelId, newFittingConnector.Origin, fittingPoint);
                tempPipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(existingPipe.Diameter);
                
                doc.Regenerate();
                
                Connector connFitting1 = tempPipe.ConnectorManager.Connectors.Cast<Connector>().FirstOrDefault(c => c.Origin.DistanceTo(newFittingConnector.Origin) < 0.01);
                Connector connFitting2 = tempPipe.ConnectorManager.Connectors.Cast<Connector>().FirstOrDefault(c => c.Origin.DistanceTo(fittingPoint) < 0.01);
                
                newFittingConnector.ConnectTo(connFitting1);
                
                if (connFitting2 != null)
                {
                    connFitting2.ConnectTo(fittingConnector);
                }
                
                return true;
            }

            return false;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Sorts the pair into pipe and fitting in either order. pipeConnector is only checked for
    /// null, because the join works from the pipe's line and the fitting's connector.
    /// </summary>
    private static bool ConnectFittingWithPipe(Document doc, Element elem1, Connector closestFromElem1, Element elem2, Connector closestFromElem2)
    {
        MEPCurve pipe = null;
        Connector fittingConnector = null;
        Connector pipeConnector = null;
        
        // Only a pipe-and-fitting pair is handled; two pipes or two fittings leave pipe null and
        // false is returned.
        if (elem1 is MEPCurve curve1 && elem2 is FamilyInstance)
        {
            pipe = curve1;
            pipeConnector = closestFromElem1;
            fittingConnector = closestFromElem2;
        }
        else if (elem1 is FamilyInstance && elem2 is MEPCurve curve2)
        {
            pipe = curve2;
            pipeConnector = closestFromElem2;
            fittingConnector = closestFromElem1;
        }

        if (pipe != null && fittingConnector != null && pipeConnector != null)
        {
            return ConnectParallelWithoutMoving(doc, pipe, fittingConnector);
        }
        return false;
    }

    /// <summary>
    /// Returns the system type name of a curve's system, or that of the first connector in a system
    /// on a family instance. It returns empty when none is found, which ConnectMepElements treats
    /// as compatible with any type.
    /// </summary>
    private static string GetElementSystemTypeName(Element element)
    {
        if (element is MEPCurve mepCurve)
        {
            var systemTypeId = mepCurve.MEPSystem?.GetTypeId();
            if (systemTypeId != null && systemTypeId != ElementId.InvalidElementId)
            {
                var systemType = element.Document.GetElement(systemTypeId);
                return systemType?.Name ?? string.Empty;
            }
        }
        else if (element is FamilyInstance familyInstance)
        {
            var connectors = familyInstance.MEPModel?.ConnectorManager?.Connectors;
            if (connectors != null)
            {
                foreach (Connector conn in connectors)
                {
                    var systemTypeId = conn.MEPSystem?.GetTypeId();
                    if (systemTypeId != null && systemTypeId != ElementId.InvalidElementId)
                    {
                        var systemType = element.Document.GetElement(systemTypeId);
                        return systemType?.Name ?? string.Empty;
                    }
                }
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// Returns null for elements that are neither curves nor family instances with an MEP model,
    /// and ConnectMepElements then returns false.
    /// </summary>
    private static ConnectorManager GetConnectorManager(Element element)
    {
        if (element is MEPCurve mepCurve)
            return mepCurve.ConnectorManager;
        else if (element is FamilyInstance familyInstance)
            return familyInstance.MEPModel?.ConnectorManager;
        return null;
    }

    /// <summary>
    /// Collects physical connectors with nothing attached from curves and MEP family instances.
    /// Missing ids and other element kinds add nothing, and a repeated id adds its connectors
    /// twice.
    /// </summary>
    private static List<Connector> FindUnclosedConnectors(Document doc, ICollection<ElementId> elementIds)
    {
        var unclosedConnectors = new List<Connector>();

        foreach (var elementId in elementIds)
        {
            var element = doc.GetElement(elementId);
            if (element == null) continue;

            ConnectorSet connectors = null;

            if (element is MEPCurve mepCurve)
            {
                connectors = mepCurve.ConnectorManager?.Connectors;
            }
            else if (element is FamilyInstance familyInstance)
            {
                connectors = familyInstance.MEPModel?.ConnectorManager?.Connectors;
            }

            if (connectors != null && !connectors.IsEmpty)
            {
                foreach (Connector conn in connectors)
                {
                    if (conn.ConnectorType != ConnectorType.Logical)
                    {
                        if (!conn.IsConnected)
                        {
                            unclosedConnectors.Add(conn);
                        }
                    }
                }
            }
        }

        return unclosedConnectors;
    }
}
