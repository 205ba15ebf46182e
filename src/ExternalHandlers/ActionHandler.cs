/*
 * Runs whatever delegate is assigned to ActionToExecute each time Revit calls the external event
 * handler, and does nothing when none is set.
 */
using Autodesk.Revit.UI;
using System;

namespace PipingManager.ExternalHandlers
{
    public class ActionHandler : IExternalEventHandler
    {
        public Action<UIApplication> ActionToExecute { get; set; }

        public void Execute(UIApplication app)
        {
            ActionToExecute?.Invoke(app);
        }

        public string GetName()
        {
            return "ActionHandler";
        }
    }
}
