/*
 * Adds a Struct-Blocks ribbon button and a dockable pane, and places families chosen from that
 * pane. App registers both at startup. Command shows the pane and passes the UIApplication to the
 * pane provider. LoadFamilyHandler runs when its external event is raised. It reuses a loaded
 * family named like the file, or loads the file. It then takes the family's first type, activates
 * it if needed, and places one instance at a point the user picks. Detail components and generic
 * annotations go into the active view; any other category is placed as non-structural.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Microsoft.Win32;

namespace StructBlocks
{
    public class App : IExternalApplication
    {
        /// <summary>
        /// One fixed id is used both to register the pane and to look it up in ShowDockableWindow.
        /// </summary>
        private static DockablePaneId _dockablePaneId = new DockablePaneId(new Guid("4D34E7B7-D7C1-41D9-A2D2-2666B1330816"));

        public Result OnStartup(UIControlledApplication application)
        {
            // Create ribbon button
            RibbonPanel ribbonPanel = application.CreateRibbonPanel("StructBlocks");
            // The last argument is the full class name Revit creates on click, so it must stay in
            // step with Command's namespace and name.
            PushButtonData buttonData = new PushButtonData(
                "StructBlocksButton",
                "Open Struct-Blocks",
                Assembly.GetExecutingAssembly().Location,
                "StructBlocks.Command");
            PushButton pushButton = ribbonPanel.AddItem(buttonData) as PushButton;
            pushButton.ToolTip = "Open the Struct-Blocks dockable window";

            // Register dockable pane
            var dockablePaneProvider = new StructBlocksDockablePaneProvider();
            // The pane is registered at startup under _dockablePaneId, so that Command can later
            // find it by that id.
            application.RegisterDockablePane(_dockablePaneId, "Struct-Blocks Dockable Window", dockablePaneProvider);

            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            return Result.Succeeded;
        }

        public static void ShowDockableWindow(UIApplication uiApplication)
        {
            DockablePane dockablePane = uiApplication.GetDockablePane(_dockablePaneId);
            dockablePane.Show();

            // Ensure UIApplication is set for the dockable pane provider
            StructBlocksDockablePaneProvider.SetApplication(uiApplication);
        }
    }

    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public class Command : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            App.ShowDockableWindow(commandData.Application);
            return Result.Succeeded;
        }
    }

    /// <summary>
    /// One FamilyPath is shared, so Execute uses whatever path was set last before it runs.
    /// </summary>
    public class LoadFamilyHandler : IExternalEventHandler
    {
        public string FamilyPath { get; set; }

        public void Execute(UIApplication app)
        {
            UIDocument uiDoc = app.ActiveUIDocument;
            Document doc = uiDoc.Document;
            View activeView = doc.ActiveView;

            try
            {
                // Check if the family is already loaded
                Family family = FindExistingFamily(doc, FamilyPath);
                if (family == null)
                {
                    using (Transaction transaction = new Transaction(doc, "Load Family"))
                    {
                        transaction.Start();
                        // If LoadFamily returns false, the transaction is rolled back and nothing
                        // is placed.
                        if (!doc.LoadFamily(FamilyPath, out family))
                        {
                            TaskDialog.Show("Load Family", $"Failed to load family: {FamilyPath}");
                            transaction.RollBack();
                            return;
                        }
                        transaction.Commit();
                    }
                }

                if (family != null)
                {
                    PlaceFamilyInstance(uiDoc, family);
                }
            }
            catch (Exception ex)
            {
                TaskDialog.Show("Error", $"An error occurred: {ex.Message}");
            }
        }

        /// <summary>
        /// The file name without its extension is compared with each family's name, with case
        /// counted. For example, "C:\lib\Beam Tag.rfa" gives "Beam Tag". Any loaded family already
        /// called that is reused, even if it came from another file.
        /// </summary>
        private Family FindExistingFamily(Document doc, string familyPath)
        {
            string familyName = Path.GetFileNameWithoutExtension(familyPath);
            return new FilteredElementCollector(doc)
                .OfClass(typeof(Family))
                .FirstOrDefault(e => e.Name.Equals(familyName)) as Family;
        }

        private void PlaceFamilyInstance(UIDocument uiDoc, Family family)
        {
            Document doc = uiDoc.Document;
            // When a family has several types, the first the collector returns is used.
            FamilySymbol symbol = new FilteredElementCollector(doc)
                .OfClass(typeof(FamilySymbol))
                .WhereElementIsElementType()
                .FirstOrDefault(e => ((FamilySymbol)e).Family.Id == family.Id) as FamilySymbol;

            // Ensure the symbol is activated
            if (symbol != null && !symbol.IsActive)
            {
                using (Transaction transaction = new Transaction(doc, "Activate Symbol"))
                {
                    transaction.Start();
                    symbol.Activate();
                    doc.Regenerate();
                    transaction.Commit();
                }
            }

            // Check the category of the family to determine which placement code to use
            if (symbol != null && (symbol.Category.Id.IntegerValue == (int)BuiltInCategory.OST_DetailComponents ||
                                    symbol.Category.Id.IntegerValue == (int)BuiltInCategory.OST_GenericAnnotation))
            {
                PlaceDetailItemInstance(uiDoc, symbol);
            }
            else if (symbol != null)
            {
                PlaceComponentFamilyInstance(uiDoc, symbol);
            }
        }

        private void PlaceDetailItemInstance(UIDocument uiDoc, FamilySymbol symbol)
        {
            XYZ pickedPoint = null;
            try
            {
                // Cancelling the pick shows a message and returns before any transaction starts.
                pickedPoint = uiDoc.Selection.PickPoint("Pick a point to place the detail item instance.");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                TaskDialog.Show("Place Detail Item", "Operation canceled.");
                return;
            }

            Document doc = uiDoc.Document;
            using (Transaction transaction = new Transaction(doc, "Place Detail Item Instance"))
            {
                transaction.Start();
                // The view-specific overload places the item in the active view.
                doc.Create.NewFamilyInstance(pickedPoint, symbol, doc.ActiveView);
                transaction.Commit();
            }

            TaskDialog.Show("Place Detail Item", $"Placed detail item instance: {symbol.Family.Name}");
        }

        private void PlaceComponentFamilyInstance(UIDocument uiDoc, FamilySymbol symbol)
        {
            XYZ pickedPoint = null;
            try
            {
                pickedPoint = uiDoc.Selection.PickPoint("Pick a point to place the component family instance.");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                TaskDialog.Show("Place Component Family", "Operation canceled.");
                return;
            }

            Document doc = uiDoc.Document;
            using (Transaction transaction = new Transaction(doc, "Place Component Family Instance"))
            {
                transaction.Start();
                // Instances are placed as NonStructural whatever the family's category.
                doc.Create.NewFamilyInstance(pickedPoint, symbol, StructuralType.NonStructural);
                transaction.Commit();
            }

            TaskDialog.Show("Place Component Family", $"Placed component family instance: {symbol.Family.Name}");
        }

        public string GetName()
        {
            return "Load Family Handler";
        }
    }
}
