/*
 * Collects element ids and error messages in static lists that persist across calls until Clear
 * runs. AddError stores each id only once but keeps every message. HasErrors looks only at the
 * ids.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace PipingManager.Utils
{
    public static class GlobalErrorRegistry
    {
        // Список ID "зламаних" елементів
        public static List<ElementId> FailedIds { get; } = new List<ElementId>();

        // Список повідомлень
        public static List<string> ErrorMessages { get; } = new List<string>();

        public static void AddError(ElementId id, string message)
        {
            if (!FailedIds.Contains(id)) FailedIds.Add(id);
            ErrorMessages.Add(message);
        }

        public static void Clear()
        {
            FailedIds.Clear();
            ErrorMessages.Clear();
        }

        public static bool HasErrors => FailedIds.Count > 0;
    }
}
