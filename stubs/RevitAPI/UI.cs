// Stand-in for Revit's API (RevitAPI.dll), not Revit itself: the UI members that the add-in and the
// example call. The example does Revit's part: it creates these and presses the ribbon's buttons.
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);

        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public class ExternalCommandData
    {
        public UIApplication Application { get; set; }
    }

    public class UIApplication
    {
        public UIApplication(ApplicationServices.Application application) { Application = application; }

        public ApplicationServices.Application Application { get; }

        public UIDocument ActiveUIDocument { get; set; }
    }

    public class UIDocument
    {
        public UIDocument(Document document)
        {
            Document = document;
            Selection = new Selection(document.SelectedIds);
        }

        public Document Document { get; }

        public Selection Selection { get; }
    }

    public class Selection
    {
        private readonly ICollection<ElementId> ids;

        internal Selection(ICollection<ElementId> ids) { this.ids = ids; }

        public ICollection<ElementId> GetElementIds() { return ids; }
    }

    public class UIControlledApplication
    {
        private readonly List<RibbonPanel> panels = new List<RibbonPanel>();

        /// <summary>
        /// The name is dropped, unlike Revit, which shows the panel under that name.
        /// </summary>
        public RibbonPanel CreateRibbonPanel(string panelName)
        {
            var panel = new RibbonPanel();
            panels.Add(panel);
            return panel;
        }

        public List<RibbonPanel> GetRibbonPanels() { return panels; }
    }

    public class RibbonPanel
    {
        private readonly List<PushButtonData> items = new List<PushButtonData>();

        public PushButtonData AddItem(PushButtonData itemData)
        {
            items.Add(itemData);
            return itemData;
        }

        public IList<PushButtonData> GetItems() { return items; }
    }

    public class PushButtonData
    {
        /// <summary>
        /// name and text are dropped, where Revit's PushButtonData keeps them for the button.
        /// </summary>
        public PushButtonData(string name, string text, string assemblyName, string className)
        {
            AssemblyName = assemblyName;
            ClassName = className;
        }

        // The path of the assembly that holds ClassName, the IExternalCommand that the button runs.
        public string AssemblyName { get; }

        public string ClassName { get; }
    }
}
