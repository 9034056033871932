using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Xunit;

// The stand-in reads picks from standard input and writes to standard output, and the add-ins keep
// static state: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AddinTests
{
    /// <summary>Does the host's part for the tests, on the Revit stand-in.</summary>
    internal static class Host
    {
        public static BoundingBoxXYZ Box(double x, double y, double z, double x2, double y2, double z2) =>
            new BoundingBoxXYZ { Min = new XYZ(x, y, z), Max = new XYZ(x2, y2, z2) };

        /// <summary>Runs the action with the input typed at the stand-in's prompts; returns what it wrote.</summary>
        public static string Run(string input, Action action)
        {
            TextReader consoleIn = Console.In;
            TextWriter consoleOut = Console.Out;
            var output = new StringWriter();
            Console.SetIn(new StringReader(input));
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetIn(consoleIn);
                Console.SetOut(consoleOut);
            }
            return output.ToString();
        }

        /// <summary>Runs a command as Revit does, with the picks typed as input.</summary>
        public static Result Execute(IExternalCommand command, UIApplication app, string input, out string message, out string output)
        {
            string text = "";
            Result result = Result.Failed;
            output = Run(input, () => result = command.Execute(new ExternalCommandData(app), ref text, new ElementSet()));
            message = text;
            return result;
        }

        public static List<T> InView<T>(Document doc, View view) where T : Element =>
            new FilteredElementCollector(doc, view.Id).OfClass(typeof(T)).Cast<T>().ToList();
    }

    /// <summary>
    /// A model as an opened file holds it: a beam, and a section view looking along +Y placed on a sheet
    /// through a viewport, with what build adds; the sheet is the active view.
    /// </summary>
    internal class SectionOnSheet
    {
        public readonly Document Doc = new Document();
        public readonly UIApplication App;
        public readonly Element Beam;
        public readonly View Sheet, Section;
        public readonly Viewport Viewport;

        public SectionOnSheet(Action<SectionOnSheet> build = null)
        {
            using (var transaction = new Transaction(Doc, "Model"))
            {
                transaction.Start();
                Beam = new Element(Doc, BuiltInCategory.OST_StructuralFraming, Host.Box(0, 0, 0, 10, 1, 2));
                Sheet = new View(Doc, ViewType.DrawingSheet);
                Section = new View(Doc, ViewType.Section, new XYZ(0, -1, 0));
                Viewport = new Viewport(Doc, Sheet, Section);
                build?.Invoke(this);
                transaction.Commit();
            }
            App = new UIApplication(Doc);
            App.ActiveUIDocument.ActiveView = Sheet;
        }

        /// <summary>A bar at Z=1.8 whose first leg rises to it at 45 degrees in the section.</summary>
        public Rebar BentUp(Element host, int bars) =>
            new Rebar(Doc, host, bars, Line.CreateBound(new XYZ(0, 0, 1.6), new XYZ(0.2, 0, 1.8)), Line.CreateBound(new XYZ(0.2, 0, 1.8), new XYZ(10, 0, 1.8)));

        public Rebar AlongX(Element host, int bars, double z) => new Rebar(Doc, host, bars, Line.CreateBound(new XYZ(0, 0, z), new XYZ(10, 0, z)));
    }
}
