using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

public class UploadTests
{
    // Each test gets its own temp folder, where the uploader also puts its uploads.
    private readonly string tmp = Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tmp", Path.GetRandomFileName())).FullName;
    /// <summary>
    /// Holds the document opened by the latest Run, so a test can inspect it after the command,
    /// such as the active view's parameters.
    /// </summary>
    private Document doc;

    public UploadTests()
    {
        Environment.SetEnvironmentVariable("TMPDIR", tmp);
    }

    private Result Run(string title, params string[] model)
    {
        string path = Path.Combine(tmp, title + ".txt");
        File.WriteAllLines(path, model);
        var revit = new Autodesk.Revit.ApplicationServices.Application();
        var uiApp = new UIApplication(revit) { ActiveUIDocument = new UIDocument(doc = revit.OpenDocumentFile(path)) };
        string message = "";
        return new Upload().Execute(new ExternalCommandData { Application = uiApp }, ref message, new ElementSet());
    }

    private string[] Uploads()
    {
        return File.ReadAllLines(Path.Combine(tmp, "upload3yd", "uploads.txt"));
    }

    // The corners of every triangle of a binary STL file.
    private static float[] Corners(string path)
    {
        byte[] stl = File.ReadAllBytes(path);
        // Bytes 80 to 83 hold the triangle count, and each record is a 12-byte normal, nine 4-byte
        // floats and 2 attribute bytes; a 12-triangle box gives 84 + 12 × 50 = 684 bytes, the size
        // uploads.txt reports.
        int count = BitConverter.ToInt32(stl, 80);
        Assert.Equal(84 + 50 * count, stl.Length);
        // Value i lies in record i / 9, after its normal, at float i % 9; for example i = 10 reads
        // offset 84 + 50 + 12 + 4 = 150.
        return Enumerable.Range(0, count * 9).Select(i => BitConverter.ToSingle(stl, 84 + 50 * (i / 9) + 12 + 4 * (i % 9))).ToArray();
    }

    [Fact]
    public void OnStartupRegistersTheUploadButton()
    {
        var app = new Add3DPrintingApp();
        var uiControlledApp = new UIControlledApplication();
        Assert.Equal(Result.Succeeded, app.OnStartup(uiControlledApp));
        PushButtonData button = uiControlledApp.GetRibbonPanels().SelectMany(panel => panel.GetItems()).Single();
        Assert.Equal("Upload", button.ClassName);
        Assert.Equal(typeof(Upload).Assembly.Location, button.AssemblyName);
        Assert.Equal(Result.Succeeded, app.OnShutdown(uiControlledApp));
    }

    [Fact]
    public void ActiveThreeDViewIsUploadedInInches()
    {
        Assert.Equal(Result.Succeeded, Run("Maße", "units DUT_DECIMAL_INCHES", "view 1 ThreeD", "element 2 Walls 0 0 0 1 1 1", "active 1"));
        Assert.Equal(Path.Combine(tmp, "Maße.stl"), Add3DPrintingApp.tmpFilePath);
        Assert.Equal(new[] { "Maße.stl 684 in revit_1_1" }, Uploads());
        // Checks the value that Upload left in the active view's graphics style parameter.
        Assert.Equal(6, doc.ActiveView.get_Parameter(BuiltInParameter.MODEL_GRAPHICS_STYLE).AsInteger());
        // The box spans 0 to 1 foot, so inch display units give only the corner values 0 and 12.
        Assert.Equal(new[] { 0f, 12f }, Corners(Add3DPrintingApp.tmpFilePath).Distinct().OrderBy(c => c));
    }

    [Fact]
    public void EveryCategoryIsExportedInMillimetres()
    {
        // Two boxes of 12 triangles give 24 triangles and 84 + 24 × 50 = 1284 bytes, and their
        // corners at 0, 0.5, 1 and 2 feet become 0, 152.4, 304.8 and 609.6 millimetres.
        Assert.Equal(Result.Succeeded, Run("mm", "units DUT_MILLIMETERS", "view 1 ThreeD", "element 2 Walls 0 0 0 1 1 1", "element 3 Floors 1 0 0 2 1 0.5", "active 1"));
        float[] corners = Corners(Add3DPrintingApp.tmpFilePath);
        Assert.Equal(24 * 9, corners.Length);
        Assert.Equal(new[] { 0f, 152.4f, 304.8f, 609.6f }, corners.Distinct().OrderBy(c => c));
        Assert.Equal(new[] { "mm.stl 1284 mm revit_1_1" }, Uploads());
    }

    [Fact]
    public void FamilyDocumentExportsEveryElement()
    {
        // Both the Walls box and the Doors box end up in the file: 2 × 12 triangles of 9 corner
        // values.
        Assert.Equal(Result.Succeeded, Run("family", "family", "view 1 ThreeD", "element 2 Walls 0 0 0 1 1 1", "element 3 Doors 0 0 0 1 1 1", "active 1"));
        Assert.Equal(24 * 9, Corners(Add3DPrintingApp.tmpFilePath).Length);
    }

    [Fact]
    public void ViewWithNothingToExportFails()
    {
        // The element line has no box coordinates, so it has no triangles; nothing is exported,
        // and neither the STL nor the upload folder appears.
        Assert.Equal(Result.Failed, Run("empty", "view 1 ThreeD", "element 2 Walls", "active 1"));
        Assert.False(File.Exists(Add3DPrintingApp.tmpFilePath));
        Assert.False(Directory.Exists(Path.Combine(tmp, "upload3yd")));
    }

    [Fact]
    public void SelectedViewportOnASheetIsUploaded()
    {
        // The selection lists the element first, then the viewport of the plain 3D view and that
        // of the template, and the upload still carries the 684-byte box.
        Assert.Equal(Result.Succeeded, Run("sheet", "view 1 DrawingSheet", "view 2 ThreeD template", "view 3 ThreeD",
            "viewport 4 2", "viewport 5 3", "element 6 Walls 0 0 0 1 1 1", "active 1", "select 6 5 4"));
        Assert.Equal(new[] { "sheet.stl 684 in revit_1_1" }, Uploads());
    }

    [Fact]
    public void SheetWithoutAThreeDViewportShowsItsMessageAndFails()
    {
        foreach (string name in new[] { "error_select", "error_solid", "error_stl" })
            Assert.False(string.IsNullOrEmpty(Resources3yd.RM.GetString(name)), name);
        int shown = 0;
        // Closes every open form each 100 ms and counts it, so a message shown by Upload cannot
        // stop the test.
        var timer = new Timer { Interval = 100 };
        timer.Tick += (sender, e) =>
        {
            foreach (Form box in System.Windows.Forms.Application.OpenForms.Cast<Form>().ToList())
            {
                box.Close();
                shown++;
            }
        };
        timer.Start();
        // Three failing sheets: nothing selected, a selected element that is not a viewport, and a
        // viewport whose view is a floor plan.
        Assert.Equal(Result.Failed, Run("select", "view 1 DrawingSheet", "active 1"));
        Assert.Equal(Result.Failed, Run("solid", "view 1 DrawingSheet", "element 2 Walls 0 0 0 1 1 1", "active 1", "select 2"));
        Assert.Equal(Result.Failed, Run("stl", "view 1 DrawingSheet", "view 2 FloorPlan", "viewport 3 2", "active 1", "select 3"));
        timer.Stop();
        // One message for each failing run.
        Assert.Equal(3, shown);
    }
}
