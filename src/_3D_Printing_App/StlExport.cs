/*
 * Exports the given view to a binary STL file with the BIM.STLExport DataGenerator, limited to the
 * current view's elements. It scans the document's categories and builds a tree of those whose
 * visibility the view can control, including nested subcategories. It then flattens that tree into
 * the category list carried by the export settings. Colours, view parameters and metric units are
 * all off, and the display units come from the passed format options. The method returns true only
 * when SaveSTLFile reports SUCCESS.
 */
using System;
using System.Collections.Generic;
using BIM;
using BIM.STLExport;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Windows.Forms;

namespace _3D_Printing_App
{
    class StlExport
    {
        public static bool ExportToSTL(string fileName, Autodesk.Revit.DB.FormatOptions format, UIApplication m_Revit, Autodesk.Revit.DB.View m_View)
        {
            bool rc = false;

            // A null or empty file name returns false without scanning or exporting anything.
            if (!string.IsNullOrEmpty(fileName))
            {
                STLExport.SaveFormat saveFormat = STLExport.SaveFormat.Binary;

                STLExport.ElementsExportRange elementsExportRange =
                STLExport.ElementsExportRange.CurrentView;

                List<Category> categories = new List<Category>();

                // A separate DataGenerator is used only for scanning. The sorted dictionary orders
                // the top-level tree nodes by their string keys.
                SortedDictionary<string, Category> allCategories =
                new BIM.STLExport.DataGenerator(m_Revit.Application,
                  m_Revit.ActiveUIDocument.Document, m_View).ScanCategories(true);

                // The TreeView is never displayed; it only holds the category hierarchy before it
                // is flattened.
                TreeView treeView = new System.Windows.Forms.TreeView();

                foreach (Category category in allCategories.Values)
                {
                    TreeNode node = GetChildNode(category, m_View);
                    if (node != null)
                    {
                        treeView.Nodes.Add(node);
                    }
                }

                // In a family document the settings receive an empty category list.
                if (!m_Revit.ActiveUIDocument.Document.IsFamilyDocument)
                {
                    foreach (TreeNode node in treeView.Nodes)
                    {
                        AddSelectedTreeNode(node, categories);
                    }
                }

                // These are the units at call time; Upload changes DisplayUnits only after this
                // export returns.
                Autodesk.Revit.DB.DisplayUnitType currentDisplayUnits = format.DisplayUnits;

                bool exportColors = false;
                bool exportViewParameters = false;
                bool useMetricUnits = false;

                STLExport.Settings stlSettings = new STLExport.Settings(
                  saveFormat, elementsExportRange, exportColors,
                  exportViewParameters, useMetricUnits, categories,
                  currentDisplayUnits);

                DataGenerator generator = new DataGenerator(m_Revit.Application,
                  m_Revit.ActiveUIDocument.Document, m_View);

                // Any status other than SUCCESS makes the method return false.
                if (generator.SaveSTLFile(fileName, stlSettings) !=
                  DataGenerator.GeneratorStatus.SUCCESS)
                {
                    rc = false;
                }
                else
                {
                    rc = true;
                }
            }
            return rc;
        }
        

        private static TreeNode GetChildNode(Category category, Autodesk.Revit.DB.View view)
        {
            if (category == null)
            {
                return null;
            }

            // A category rejected here drops its whole subtree, because its subcategories are
            // never visited.
            if (!category.get_AllowsVisibilityControl(view))
            {
                return null;
            }

            TreeNode node = new TreeNode(category.Name);
            node.Tag = category;
            // AddSelectedTreeNode adds every node whether or not Checked is set.
            node.Checked = true;

            if (category.SubCategories.Size == 0)
            {
                return node;
            }

            foreach (Category subCategory in category.SubCategories)
            {
                TreeNode childNode = GetChildNode(subCategory, view);
                if (childNode != null)
                {
                    node.Nodes.Add(childNode);
                }
            }

            return node;
        }

        private static void AddSelectedTreeNode(TreeNode treeNode, List<Category> selectedCategories)
        {
            // Nodes are added in pre-order, each parent before its children. For example, a
            // category with subcategories A and B yields the list [category, A, B].
            selectedCategories.Add((Category)treeNode.Tag);

            if (treeNode.Nodes.Count != 0)
            {
                foreach (TreeNode node in treeNode.Nodes)
                {
                    AddSelectedTreeNode(node, selectedCategories);
                }
            }
        }
               
    }
}
