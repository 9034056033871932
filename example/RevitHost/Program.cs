// Plays the host's part, as Revit would, on the plain Revit stand-in (stubs/RevitAPI): builds a small
// model, finds the class named on the command line in BeamRinfDeatil.dll or TortaTro.dll, runs it and
// prints the result and every element of the model. Picks are typed at the stand-in's prompt.
using System;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace RevitHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: RevitHost CLASS [FAMILY_FILE]");
                return 2;
            }

            var doc = new Document();
            View section;
            using (var transaction = new Transaction(doc, "Build the model"))
            {
                transaction.Start();
                var beam = new Element(doc, BuiltInCategory.OST_StructuralFraming, Box(new XYZ(0, 0, 0), new XYZ(20, 1, 2)));
                var wall = new Element(doc, BuiltInCategory.OST_Walls, Box(new XYZ(0, 2, 0), new XYZ(20, 3, 10)));
                var floor = new Element(doc, BuiltInCategory.OST_Floors, Box(new XYZ(0, 0, 10), new XYZ(20, 10, 10.7)));
                new Rebar(doc, beam, 2, Line.CreateBound(new XYZ(0.2, 0.5, 1.8), new XYZ(19.8, 0.5, 1.8)));
                new Rebar(doc, beam, 2, Line.CreateBound(new XYZ(0.2, 0.5, 0.2), new XYZ(19.8, 0.5, 0.2)));
                new Rebar(doc, wall, 1, Line.CreateBound(new XYZ(5, 2.5, 0.2), new XYZ(5, 2.5, 9.8)));
                new Rebar(doc, floor, 1, Line.CreateBound(new XYZ(0.2, 5, 10.2), new XYZ(19.8, 5, 10.2)));
                new FabricSheet(doc, wall);
                var sheet = new View(doc, ViewType.DrawingSheet);
                section = new View(doc, ViewType.Section, new XYZ(0, -1, 0));
                new Viewport(doc, sheet, section);
                transaction.Commit();
            }

            var uiApp = new UIApplication(doc);
            uiApp.ActiveUIDocument.ActiveView = section;

            // Revit finds a manifest's or a button's class by its full name in the add-in's assembly.
            Type type = new[] { "BeamRinfDeatil", "TortaTro" }.Select(name => Assembly.Load(name).GetType(args[0])).FirstOrDefault(t => t != null)
                ?? throw new ArgumentException($"No class {args[0]} in BeamRinfDeatil.dll or TortaTro.dll.");
            object instance = Activator.CreateInstance(type);
            if (instance is IExternalCommand command)
            {
                string message = "";
                Result result = command.Execute(new ExternalCommandData(uiApp), ref message, new ElementSet());
                Console.WriteLine($"Result: {result} {message}");
            }
            else
            {
                // StructBlocks.LoadFamilyHandler, as its raised event runs it.
                type.GetProperty("FamilyPath").SetValue(instance, args.Length > 1 ? args[1] : "");
                ((IExternalEventHandler)instance).Execute(uiApp);
            }

            var views = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().ToList();
            foreach (Element e in new FilteredElementCollector(doc))
            {
                string hiddenIn = string.Join(" ", views.Where(e.IsHidden).Select(v => v.Id));
                Console.WriteLine($"{e.Id,3} {e.GetType().Name,-22} {e.Category?.Name,-22}"
                    + (e.Point == null ? "" : $" at {e.Point} rotated {e.Rotation:0.###}")
                    + (e.OwnerViewId == null ? "" : $" in view {e.OwnerViewId}")
                    + (hiddenIn == "" ? "" : $" hidden in view {hiddenIn}"));
            }
            return 0;
        }

        private static BoundingBoxXYZ Box(XYZ min, XYZ max) => new BoundingBoxXYZ { Min = min, Max = max };
    }
}
