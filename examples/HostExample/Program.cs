// Host example: plays Revit's part for the add-in on the Revit API stand-in. It builds a small
// model (two levels, three connected pipes and an elbow in one piping system), runs the add-in's
// command as Revit would and keeps the WPF loop going until the query window closes.
using System;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;

internal static class Program
{
    [STAThread]
    private static int Main()
    {
        var doc = new Document();
        var ground = Level.Create(doc, 0);
        ground.Name = "Level 1";
        var upper = Level.Create(doc, 10);
        upper.Name = "Level 2";
        doc.ActiveView = new View(doc, "Level 1 plan");

        var pipeType = new PipeType(doc, "Standard");
        var systemType = new PipingSystemType(doc, "Domestic Cold Water");
        var pipe1 = Pipe.Create(doc, systemType.Id, pipeType.Id, ground.Id, new XYZ(0, 0, 1), new XYZ(10, 0, 1));
        var pipe2 = Pipe.Create(doc, systemType.Id, pipeType.Id, ground.Id, new XYZ(10, 0, 1), new XYZ(10, 10, 1));
        var pipe3 = Pipe.Create(doc, systemType.Id, pipeType.Id, ground.Id, new XYZ(10, 10, 1), new XYZ(20, 10, 1));
        var elbow = doc.Create.NewElbowFitting(Connector(pipe1, 1), Connector(pipe2, 0));
        Connector(pipe2, 1).ConnectTo(Connector(pipe3, 0));

        var system = PipingSystem.Create(doc, systemType.Id, "Domestic Cold Water 1");
        var connectors = new ConnectorSet();
        foreach (var owner in new Element[] { pipe1, pipe2, pipe3 })
            connectors.Insert(Connector((MEPCurve)owner, 0));
        connectors.Insert(elbow.MEPModel.ConnectorManager.Connectors.Cast<Connector>().First());
        system.Add(connectors);

        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        string message = string.Empty;
        var result = new PipingManager.Command().Execute(
            new ExternalCommandData(new UIApplication(doc)), ref message, new ElementSet());
        Console.WriteLine($"Command: {result} {message}");

        var window = app.Windows.OfType<PipingManager.QueryControl>().FirstOrDefault();
        if (window == null) return result == Result.Failed ? 1 : 0;
        window.Closed += (sender, e) => app.Shutdown();
        return app.Run();
    }

    private static Connector Connector(MEPCurve curve, int index)
    {
        return curve.ConnectorManager.Connectors.Cast<Connector>().First(c => c.Id == index);
    }
}
