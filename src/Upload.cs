/*
 * Runs as a Revit command that exports a 3D view to an STL file and hands that file to a native
 * uploader. It first asks the native library for a temporary STL path, seeded with the document
 * title. It then picks the view: the active view if it is 3D, otherwise the 3D view behind the
 * first selected viewport. Inside one transaction it raises that view's detail level and graphics
 * style, keeping the change only if at least one parameter write reported success. It then exports
 * through StlExport.ExportToSTL and, on success, starts the upload with an inch or millimetre tag
 * derived from the model's length units.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Runtime.InteropServices;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.Attributes;


/// <summary>
/// Manual mode lets Execute open its own Transaction for the view parameter changes.
/// </summary>
[Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
public class Upload : Autodesk.Revit.UI.IExternalCommand
{
    
    /// <summary>
    /// Both native functions use the cdecl convention, and each string argument is marshalled as a
    /// wide-character pointer.
    /// </summary>
    [DllImport("upload3yd.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void StartUpload([MarshalAs(UnmanagedType.LPWStr)] String filePath,
                                   [MarshalAs(UnmanagedType.LPWStr)] String unit, [MarshalAs(UnmanagedType.LPWStr)] String origin);

    /// <summary>
    /// The StringBuilder is marshalled as a Unicode buffer that the native side may overwrite, and
    /// Execute reads its contents back after the call.
    /// </summary>
    [DllImport("upload3yd.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern void GetTempStlFilePath(StringBuilder desiredFileName, int bufferLength);


    public Result Execute(ExternalCommandData revit, ref string message, ElementSet elements)
    {
        
        UIApplication uiapp = revit.Application;
        UIDocument uiDoc = uiapp.ActiveUIDocument;
        Autodesk.Revit.DB.Document doc = uiDoc.Document;

        View3D view = null;
        Element ele = null;

        string modelFileName = "";
        // A null title leaves the seed empty instead of passing null into the StringBuilder.
        if (doc.Title != null) modelFileName = doc.Title;
        
        // Capacity 260 is passed as the buffer length. A title longer than that grows the capacity
        // to the title's length, and that larger value is what gets passed.
        StringBuilder fileBuilder = new StringBuilder(modelFileName, 260);
        GetTempStlFilePath(fileBuilder, fileBuilder.Capacity);
        modelFileName = fileBuilder.ToString();
        // The path is kept in the application's static field and is also used locally for the
        // export and the upload.
        Add3DPrintingApp.tmpFilePath = modelFileName;

        if (doc.ActiveView.ViewType == Autodesk.Revit.DB.ViewType.ThreeD)
        {
            // Case 1) User is in a 3D View
            view = (View3D)doc.ActiveView;
        }
        else
        {
            // Case 2) User is not in a 3D View. Use the view of the first
            //         selected viewport.

            ICollection<Autodesk.Revit.DB.ElementId> selectedIds = uiDoc.Selection.GetElementIds();

            // An empty selection fails here with error_select. A non-empty selection that holds no
            // viewport falls through to error_solid below.
            if (selectedIds.Count > 0)
            {
                foreach (ElementId id in selectedIds)
                {
                    Element element = uiDoc.Document.GetElement(id);
                    // Only the first viewport in the selection's enumeration order is used; any
                    // others are ignored.
                    if (element is Viewport)
                    {
                        ele = element;
                        break;
                    }
                    
                }
            }
            
            else
            {
                MessageBox.Show(Resources3yd.RM.GetString("error_select"));
                return Result.Failed;
            }
            if (ele != null)
            {
                // Get3dView returns null when the viewport's view is not a non-template View3D,
                // which leads to the error_stl branch.
                view = Get3dView(doc, (ele as Viewport).ViewId);
            }
            else
            {
                MessageBox.Show(Resources3yd.RM.GetString("error_solid"));
                return Result.Failed;
            }
        }

        if (view != null)
        {
            // Changing view parameters needs an open transaction, and the using block disposes it
            // after the commit or rollback.
            using (Transaction t = new Transaction(doc, "Set view detail and model graphics style."))
            {
                t.Start();

                bool succeeded = false;

                try
                {
                    Parameter detailPara = view.get_Parameter(BuiltInParameter.VIEW_DETAIL_LEVEL);
                    if (detailPara != null)
                    {
                        // Each Set comes first, so that the short-circuit never skips it.
                        succeeded = detailPara.Set((int)Autodesk.Revit.DB.ViewDetailLevel.Fine) || succeeded;
                    }

                    Parameter graphicsStylePara = view.get_Parameter(BuiltInParameter.MODEL_GRAPHICS_STYLE);
                    if (graphicsStylePara != null)
                    {
                        // The graphics style is written as a raw integer value. When the parameter
                        // is missing, this write is skipped and succeeded is left as it was.
                        succeeded = graphicsStylePara.Set(6) || succeeded;
                    }
                }
                catch (Exception)
                {
                    // Any exception rolls back both writes, including one that had already
                    // succeeded.
                    succeeded = false;
                }

                // For example, if the detail write returns true and the style parameter is
                // missing, the result is a commit; if both are missing, the result is a rollback.
                // In both cases the export below still runs.
                if (succeeded) t.Commit(); else t.RollBack();
            }
        }
        else
        {
            MessageBox.Show(Resources3yd.RM.GetString("error_stl"));
            return Result.Failed;
        }
        Units modelUnits = doc.GetUnits();
        // The length format options decide both the units handed to the exporter and the unit tag
        // sent with the upload.
        FormatOptions modelFormatOptions = modelUnits.GetFormatOptions(UnitType.UT_Length);

       
        bool isExported = false;

        try
        {
            isExported = _3D_Printing_App.StlExport.ExportToSTL(modelFileName, modelFormatOptions, revit.Application, view);
        }
        catch (FileNotFoundException)
        {
            // A FileNotFoundException from the export is treated as the exporter assembly being
            // absent. Both answers return Failed, and Yes first opens the store link.
            DialogResult dialogResult = MessageBox.Show("Please install \"STL Exporter for Revit\" to fully enjoy the 3D Printing App. See the documentation of the 3D Printing App for further informations. The official Autodesk Exchange Store offers the STL Exporter for free.\n\nWould you like to go to the Store and download it now?", "STL Exporter is missing", MessageBoxButtons.YesNo);
            string apiLink;

            // The store link is chosen by whether the application's version number string contains
            // the character 5.
            if (uiapp.Application.VersionNumber.Contains("5"))
            {
                apiLink = "http://tinyurl.com/STLExporterForRevit2015";
            }
            else
            {
                apiLink = "http://tinyurl.com/STLExporterForRevit2016";
            }
            
            
            if (dialogResult == DialogResult.Yes)
            {
                System.Diagnostics.Process.Start(apiLink);
                return Result.Failed;
            }
            else return Result.Failed;
        }
        if (isExported)
        {
            // Convert STL model to mm/inch
            Autodesk.Revit.DB.DisplayUnitType currentModelUnit = modelFormatOptions.DisplayUnits;
            // The four imperial display types map to "in"; for example, DUT_FEET_FRACTIONAL_INCHES
            // gives "in", while metres or centimetres give "mm". The STL file is already written
            // by this point, so only the tag and the temporary DisplayUnits differ.
            if ((modelFormatOptions.DisplayUnits == Autodesk.Revit.DB.DisplayUnitType.DUT_DECIMAL_INCHES) ||
                              (modelFormatOptions.DisplayUnits == Autodesk.Revit.DB.DisplayUnitType.DUT_FEET_FRACTIONAL_INCHES) ||
                              (modelFormatOptions.DisplayUnits == Autodesk.Revit.DB.DisplayUnitType.DUT_FRACTIONAL_INCHES) ||
                              (modelFormatOptions.DisplayUnits == Autodesk.Revit.DB.DisplayUnitType.DUT_DECIMAL_FEET))
            {
                modelFormatOptions.DisplayUnits = Autodesk.Revit.DB.DisplayUnitType.DUT_DECIMAL_INCHES;
                StartUpload(modelFileName, "in", "revit_1_1");
            }
            else
            {
                modelFormatOptions.DisplayUnits = Autodesk.Revit.DB.DisplayUnitType.DUT_MILLIMETERS;
                StartUpload(modelFileName, "mm", "revit_1_1");
            }
            // The original DisplayUnits value is restored after StartUpload returns. If
            // StartUpload throws, this line is skipped.
            modelFormatOptions.DisplayUnits = currentModelUnit;
            return Result.Succeeded;
        }
        else return Result.Failed;
    }



    // Helper method to return a 3d view (either the passed-in view or the first non-camera, non-template 3d view)
    private View3D Get3dView(Autodesk.Revit.DB.Document doc, ElementId ownerViewId = null)
    {

        // With an id, the method returns the first non-template View3D whose id matches it, or
        // null if none match; without an id, it returns the first non-template View3D. Example: a
        // viewport showing a floor plan matches no View3D, so the result is null.
        bool filterID = ownerViewId != null;
        // get the 3d view (use specified viewId if specified, otherwise get first instance we find)
        foreach (View3D v3 in new FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.View3D)))
        {
            if (v3 == null) return null;
            if (
                (!v3.IsTemplate)
                &&
                (
                  (filterID && v3.Id.IntegerValue == ownerViewId.IntegerValue)
                  || !filterID
                ))
            {
                return v3;
            }
        }
        return null;
    }
}
