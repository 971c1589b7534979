using Autodesk.Revit.UI;

public partial class Add3DPrintingApp : Autodesk.Revit.UI.IExternalApplication
{
    /// <summary>
    /// Set by the Upload command each time it runs. It starts empty until the first run.
    /// </summary>
    public static string tmpFilePath = "";
    
    public Result OnShutdown(UIControlledApplication application)
    {
        return Result.Succeeded;
    }
}
