using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using System.Collections.Generic;
using System.Linq;


namespace PipingManager.Utils
{
    /// <summary>
    /// Managing connections of elements
    /// </summary>
    internal class Connections
    {
        /// <summary>
        /// Disconnects a MEP element from any connected elements that are not included in the provided set of element IDs,
        /// effectively isolating the specified element from the rest of the system.
        /// </summary>
        /// <param name="el">The initial element to disconnect.</param>
        /// <param name="elementIds">A collection of element IDs that should remain connected to the initial element.</param>
        public static void DisconnectElement(Element el, ICollection<ElementId> elementIds)
        {
            // Stays null for elements with no connector manager, such as plain family instances
            // without an MEP model; those are left untouched.
            ConnectorSet? connectors = null;
            if (el is MEPCurve c)
            {
                connectors = c.ConnectorManager.Connectors;
            }
            else if (el is FamilyInstance fi && fi.MEPModel?.ConnectorManager != null)
            {
                connectors = fi.MEPModel.ConnectorManager.Connectors;
            }
            if (connectors == null) return;
            foreach (Connector conn in connectors)
            {
                // Unconnected connectors have no references worth walking, so they are skipped
                // before AllRefs is read.
                if (!conn.IsConnected) continue;
                // A snapshot, since disconnecting changes the references; the logical link to the
                // piping system is not a physical connection and cannot be cut.
                foreach (Connector refConn in conn.AllRefs.Cast<Connector>().Where(r => r.ConnectorType != ConnectorType.Logical).ToList())
                {
                    // Якщо елемент, до якого підключений коннектор, ВІДСУТНІЙ у списку вибраних
                    // тоді розриваємо з'єднання (робимо його "кінцевим")
                    if (!elementIds.Contains(refConn.Owner.Id))
                    {
                        // Disconnects only links whose owner is outside elementIds; links between
                        // two kept elements survive. Must run inside an open transaction.
                        conn.DisconnectFrom(refConn);
                    }
                }
            }
        }
    }
}
