// Does Revit's part for the add-in: starts it from its manifest, opens a model file of the Revit
// stand-in, presses the add-in's button and prints what came back.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

static class Program
{
    static int Main(string[] args)
    {
        string folder = AppDomain.CurrentDomain.BaseDirectory;
        // The manifest's AddIn element names, in its Assembly and FullClassName children, the DLL
        // (found beside this program) and the IExternalApplication class to create.
        XElement addIn = XDocument.Load(Path.Combine(folder, "Add3DPrintingApp.addin")).Root.Element("AddIn");
        Assembly assembly = Assembly.LoadFrom(Path.Combine(folder, addIn.Element("Assembly").Value));
        var addInApp = (IExternalApplication)assembly.CreateInstance(addIn.Element("FullClassName").Value);
        var uiControlledApp = new UIControlledApplication();
        addInApp.OnStartup(uiControlledApp);

        var revit = new Application();
        // args[0] is the path of the model file; run without an argument, it throws
        // IndexOutOfRangeException.
        var uiApp = new UIApplication(revit) { ActiveUIDocument = new UIDocument(revit.OpenDocumentFile(args[0])) };
        // Only the first button across all ribbon panels is pressed, and First throws if OnStartup
        // added none.
        PushButtonData button = uiControlledApp.GetRibbonPanels().SelectMany(panel => panel.GetItems()).First();
        var command = (IExternalCommand)Assembly.LoadFrom(button.AssemblyName).CreateInstance(button.ClassName);
        string message = "";
        // message starts empty, and the command can fill it through ref before it is printed.
        Result result = command.Execute(new ExternalCommandData { Application = uiApp }, ref message, new ElementSet());
        Console.WriteLine("Result: {0}; message: {1}", result, message);

        addInApp.OnShutdown(uiControlledApp);
        // Shutdown comes after the command; the exit code is 0 for Succeeded and 1 otherwise.
        return result == Result.Succeeded ? 0 : 1;
    }
}
