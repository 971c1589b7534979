// Stand-in for Revit's API (RevitAPI.dll), not Revit itself: only the members that the add-in, the
// STL exporter replacement and the example call. A document is read from a model file (see README.md);
// every element shows in every view, and a parameter only keeps the value set.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual }

    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        /// <summary>
        /// Fixed at "2016" in this stub, whereas Revit reports the version that is running.
        /// </summary>
        public string VersionNumber { get; } = "2016";

        public Autodesk.Revit.DB.Document OpenDocumentFile(string path)
        {
            // Reads a text model file as the Document constructor parses it, unlike Revit, which
            // opens project and family files.
            return new Autodesk.Revit.DB.Document(path);
        }
    }
}

namespace Autodesk.Revit.DB
{
    public enum ViewType { FloorPlan, DrawingSheet, ThreeD }

    public enum ViewDetailLevel { Fine = 3 }

    public enum BuiltInParameter { VIEW_DETAIL_LEVEL, MODEL_GRAPHICS_STYLE }

    public enum UnitType { UT_Length }

    public enum DisplayUnitType { DUT_DECIMAL_FEET, DUT_FEET_FRACTIONAL_INCHES, DUT_DECIMAL_INCHES, DUT_FRACTIONAL_INCHES, DUT_MILLIMETERS }

    public class ElementId
    {
        public ElementId(int id) { IntegerValue = id; }

        public int IntegerValue { get; }
    }

    public class ElementSet { }

    public class Category
    {
        public string Name { get; set; }

        public CategoryNameMap SubCategories { get; } = new CategoryNameMap();

        /// <summary>
        /// Always true in this stub; Revit answers per category and view.
        /// </summary>
        public bool get_AllowsVisibilityControl(View view) { return true; }
    }

    public class CategoryNameMap : List<Category>
    {
        public int Size { get { return Count; } }
    }

    public class Parameter
    {
        private int value;

        /// <summary>
        /// Stores any value and returns true, with none of Revit's checks for an open transaction
        /// or a read-only parameter.
        /// </summary>
        public bool Set(int value) { this.value = value; return true; }

        public int AsInteger() { return value; }
    }

    public class Element
    {
        public ElementId Id { get; internal set; }

        public Category Category { get; internal set; }

        // Triangles of three corners (x, y, z) in feet.
        public List<double[][]> Triangles { get; } = new List<double[][]>();

        private readonly Dictionary<BuiltInParameter, Parameter> parameters = new Dictionary<BuiltInParameter, Parameter>();

        public Parameter get_Parameter(BuiltInParameter id)
        {
            Parameter parameter;
            // Any parameter id gives a parameter, created on first ask, where Revit gives null for
            // one the element does not have.
            if (!parameters.TryGetValue(id, out parameter)) parameters[id] = parameter = new Parameter();
            return parameter;
        }
    }

    public class View : Element
    {
        public ViewType ViewType { get; internal set; }
    }

    public class View3D : View
    {
        public bool IsTemplate { get; internal set; }
    }

    public class Viewport : Element
    {
        public ElementId ViewId { get; internal set; }
    }

    public class FormatOptions
    {
        public DisplayUnitType DisplayUnits { get; set; }
    }

    public class Units
    {
        private readonly FormatOptions length = new FormatOptions();

        /// <summary>
        /// The unit type is ignored, so every unit type shares the one length format.
        /// </summary>
        public FormatOptions GetFormatOptions(UnitType unitType) { return length; }
    }

    public class Transaction : IDisposable
    {
        public Transaction(Document document, string name) { }

        /// <summary>
        /// Start, Commit and RollBack do nothing here, so a rollback keeps every change, unlike
        /// Revit, which undoes them.
        /// </summary>
        public void Start() { }

        public void Commit() { }

        public void RollBack() { }

        public void Dispose() { }
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> elements;

        public FilteredElementCollector(Document document) { elements = document.elements.Values; }

        public FilteredElementCollector OfClass(Type type)
        {
            elements = elements.Where(type.IsInstanceOfType);
            return this;
        }

        public IEnumerator<Element> GetEnumerator() { return elements.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class Document
    {
        // Each face of a box as four corner numbers, counter-clockwise seen from outside. Bit 0, 1
        // and 2 of a corner number choose the second corner's x, y and z.
        private const string BoxFaces = "046213750154267302314576";

        internal readonly SortedDictionary<int, Element> elements = new SortedDictionary<int, Element>();
        private readonly Units units = new Units();

        internal Document(string path)
        {
            Title = Path.GetFileNameWithoutExtension(path);
            var categories = new Dictionary<string, Category>();
            foreach (string line in File.ReadAllLines(path))
            {
                string[] f = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length == 0 || f[0].StartsWith("#")) continue;
                switch (f[0])
                {
                    case "units":
                        units.GetFormatOptions(UnitType.UT_Length).DisplayUnits = (DisplayUnitType)Enum.Parse(typeof(DisplayUnitType), f[1]);
                        break;
                    case "family":
                        IsFamilyDocument = true;
                        break;
                    case "view":
                        View view = f[2] == "ThreeD" ? new View3D { IsTemplate = f.Contains("template") } : new View();
                        view.ViewType = (ViewType)Enum.Parse(typeof(ViewType), f[2]);
                        Add(view, f[1]);
                        break;
                    case "viewport":
                        Add(new Viewport { ViewId = Id(f[2]) }, f[1]);
                        break;
                    case "element":
                        Category category;
                        if (!categories.TryGetValue(f[2], out category)) categories[f[2]] = category = new Category { Name = f[2] };
                        Element element = Add(new Element { Category = category }, f[1]);
                        double[] box = f.Skip(3).Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                        for (int i = 0; box.Length == 6 && i < BoxFaces.Length; i += 4)
                        {
                            double[][] quad = BoxFaces.Substring(i, 4).Select(c => new[] { 0, 1, 2 }.Select(a => box[((c - '0') >> a & 1) * 3 + a]).ToArray()).ToArray();
                            element.Triangles.Add(new[] { quad[0], quad[1], quad[2] });
                            element.Triangles.Add(new[] { quad[0], quad[2], quad[3] });
                        }
                        break;
                    case "active":
                        ActiveView = (View)GetElement(Id(f[1]));
                        break;
                    case "select":
                        SelectedIds.AddRange(f.Skip(1).Select(Id));
                        break;
                    default:
                        throw new FormatException(path + ": " + line);
                }
            }
        }

        public string Title { get; }

        public bool IsFamilyDocument { get; private set; }

        public View ActiveView { get; set; }

        // UIDocument's Selection starts with these.
        public List<ElementId> SelectedIds { get; } = new List<ElementId>();

        public Element GetElement(ElementId id)
        {
            Element element;
            return elements.TryGetValue(id.IntegerValue, out element) ? element : null;
        }

        public Units GetUnits() { return units; }

        private static ElementId Id(string text) { return new ElementId(int.Parse(text)); }

        private T Add<T>(T element, string id) where T : Element
        {
            element.Id = Id(id);
            elements[element.Id.IntegerValue] = element;
            return element;
        }
    }
}
