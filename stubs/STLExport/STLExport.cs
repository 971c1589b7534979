// Replacement for the "STL Exporter for Revit" add-in's library (STLExport.dll): only what
// _3D_Printing_App.StlExport calls. It writes a binary STL of the Revit stand-in's triangles.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace BIM.STLExport
{
    public class STLExport
    {
        public enum SaveFormat { Binary }

        public enum ElementsExportRange { CurrentView }

        public class Settings
        {
            // The file is always a binary STL of the view with no colours, so the flags go unused.
            public Settings(SaveFormat saveFormat, ElementsExportRange exportRange, bool exportColors,
                bool exportViewParameters, bool useMetricUnits, List<Category> categories,
                DisplayUnitType displayUnits)
            {
                Categories = categories;
                DisplayUnits = displayUnits;
            }

            // An empty list means every category.
            public List<Category> Categories { get; }

            public DisplayUnitType DisplayUnits { get; }
        }
    }

    public class DataGenerator
    {
        public enum GeneratorStatus { SUCCESS, FAILURE }

        private readonly Document document;

        // Every element of the stand-in shows in every view, so the view is not kept.
        public DataGenerator(Application revit, Document document, View view)
        {
            this.document = document;
        }

        public SortedDictionary<string, Category> ScanCategories(bool onlyWithGeometry)
        {
            var categories = new SortedDictionary<string, Category>();
            foreach (Element element in new FilteredElementCollector(document))
            {
                if (element.Category != null && (!onlyWithGeometry || element.Triangles.Count > 0))
                    categories[element.Category.Name] = element.Category;
            }
            return categories;
        }

        // Revit's length unit is the foot: the file is in inches for foot and inch display units,
        // else in millimetres.
        public GeneratorStatus SaveSTLFile(string fileName, STLExport.Settings settings)
        {
            string unit = settings.DisplayUnits.ToString();
            double scale = unit.Contains("FEET") || unit.Contains("INCHES") ? 12 : 304.8;
            List<double[][]> triangles = new FilteredElementCollector(document)
                .Where(e => settings.Categories.Count == 0 || settings.Categories.Contains(e.Category))
                .SelectMany(e => e.Triangles).ToList();
            if (triangles.Count == 0) return GeneratorStatus.FAILURE;

            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write(new byte[80]);
            writer.Write((uint)triangles.Count);
            foreach (double[][] t in triangles)
            {
                double[] u = Enumerable.Range(0, 3).Select(a => t[1][a] - t[0][a]).ToArray();
                double[] v = Enumerable.Range(0, 3).Select(a => t[2][a] - t[0][a]).ToArray();
                double[] normal = { u[1] * v[2] - u[2] * v[1], u[2] * v[0] - u[0] * v[2], u[0] * v[1] - u[1] * v[0] };
                double length = Math.Sqrt(normal.Sum(n => n * n));
                foreach (double n in normal) writer.Write((float)(length > 0 ? n / length : 0));
                foreach (double[] corner in t)
                {
                    foreach (double c in corner) writer.Write((float)(c * scale));
                }
                writer.Write((ushort)0);
            }
            try
            {
                File.WriteAllBytes(fileName, stream.ToArray());
                return GeneratorStatus.SUCCESS;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return GeneratorStatus.FAILURE;
            }
        }
    }
}
