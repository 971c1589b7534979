using Autodesk.Revit.UI;

public partial class Add3DPrintingApp : Autodesk.Revit.UI.IExternalApplication
{
    /// <summary>
    /// Set by the Upload command each time it runs. It starts empty until the first run.
    /// </summary>
    public static string tmpFilePath = "";
    
    /// <summary>
    /// Registers one ribbon button that runs the Upload command from this assembly's file.
    /// </summary>
    public Result OnStartup(UIControlledApplication application)
    {
        RibbonPanel panel = application.CreateRibbonPanel("3D Printing");
        panel.AddItem(new PushButtonData("Upload", "Upload", System.Reflection.Assembly.GetExecutingAssembly().Location, "Upload"));
        return Result.Succeeded;
    }

    public Result OnShutdown(UIControlledApplication application)
    {
        return Result.Succeeded;
    }
}
