using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.DB.Plumbing;
using System.Collections.Generic;

namespace PipingManager.Utils
{
    /// <summary>
    /// Managing elements creation
    /// </summary>
    internal class Replicator
    {
        /// <summary>
        /// Replicates a collection of Revit elements, including expanding piping systems into their individual network elements,
        /// and returns a set of all unique element IDs involved.
        /// </summary>
        /// <param name="doc">The Revit document containing the elements.</param>
        /// <param name="elementIds">A collection of element IDs to replicate.</param>
        /// <returns>A HashSet of unique element IDs that were either directly copied or part of an expanded piping system.</returns>
        public static HashSet<ElementId> Replicate(Document doc, ICollection<ElementId> elementIds)
        {
            // Уникальність
            var copiedElements = new HashSet<ElementId>();

            // A null input returns an empty set instead of throwing.
            if (elementIds != null)
            {
                foreach (var id in elementIds)
                {
                    Element? e = doc.GetElement(id);

                    // Ids that no longer resolve in the document are silently dropped.
                    if (e != null)
                    {
                        // A piping system is replaced by its network members; the system element
                        // itself is never added.
                        if (e is PipingSystem ps)
                        {
                            // Duplicates across systems or direct picks collapse in the HashSet,
                            // so each element appears once.
                            foreach (Element pipe in ps.PipingNetwork)
                            {
                                copiedElements.Add(pipe.Id);
                            }
                        }
                        else
                        {
                            copiedElements.Add(e.Id);
                        }
                    }
                }
            }
     
            return copiedElements;
        }
    }
}
