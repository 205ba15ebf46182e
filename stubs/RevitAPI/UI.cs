// Stand-in for the Revit API (RevitAPI.dll and RevitAPIUI.dll): in-memory, no rendering, no undo.
// Attributes, commands, UI documents, selection and external events; there is no window and no idle loop.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Analysis
{
    // Revit's analysis classes are not needed; the namespace exists because add-in code imports it.
    internal static class AnalysisNamespace { }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual = 1, ReadOnly = 2 }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }
}

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }
    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }
    public enum ItemSelectionDialogResult { Confirmed, Canceled, Failed }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public class ExternalCommandData
    {
        // Stand-in: Revit passes this to IExternalCommand.Execute.
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; }
    }

    public class UIApplication
    {
        internal static volatile UIApplication MostRecent;

        // Stand-in: a session with one open document.
        public UIApplication(Document activeDocument)
        {
            ActiveUIDocument = new UIDocument(activeDocument);
            MostRecent = this;
        }

        public UIDocument ActiveUIDocument { get; }
    }

    public class UIDocument
    {
        static readonly ConditionalWeakTable<Document, Selection.Selection> selections = new();

        public UIDocument(Document document) { Document = document; }
        public Document Document { get; }
        // Every UIDocument of one Document shares its selection.
        public Selection.Selection Selection => selections.GetValue(Document, _ => new Selection.Selection());
        public void RefreshActiveView() { } // nothing is drawn
    }

    // No idle loop: Raise runs the handler at once with the most recently made UIApplication.
    public class ExternalEvent : IDisposable
    {
        readonly IExternalEventHandler handler;
        bool disposed;

        ExternalEvent(IExternalEventHandler handler) { this.handler = handler; }
        public static ExternalEvent Create(IExternalEventHandler handler) => new(handler);

        public ExternalEventRequest Raise()
        {
            if (disposed) return ExternalEventRequest.Denied;
            handler.Execute(UIApplication.MostRecent);
            return ExternalEventRequest.Accepted;
        }

        public void Dispose() => disposed = true;
    }

    // No dialog in the stand-in: Show returns Canceled and the selected colour stays the original.
    public class ColorSelectionDialog : IDisposable
    {
        public ColorSelectionDialog() { }
        public Color OriginalColor { get; set; } = new Color(0, 0, 0);
        public Color SelectedColor => OriginalColor;
        public ItemSelectionDialogResult Show() => ItemSelectionDialogResult.Canceled;
        public void Dispose() { }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public class Selection
    {
        List<ElementId> ids = new();
        internal Selection() { }
        public ICollection<ElementId> GetElementIds() => ids.ToList();
        public void SetElementIds(ICollection<ElementId> elementIds) => ids = elementIds.ToList();
    }
}
