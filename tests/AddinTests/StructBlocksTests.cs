/*
 * Tests for LoadFamilyHandler, raised as an external event with a point pick typed as console
 * input. Each test writes fake .rfa files into its own temporary folder, and Dispose deletes the
 * folder. The tests check which families, symbols and instances end up in the document, and which
 * messages are written. A detail-component family lands in the active section view. A
 * structural-framing family is placed with no owner view. A missing file or an empty pick creates
 * nothing.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using StructBlocks;
using Xunit;

namespace AddinTests
{
    public class StructBlocksTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a fresh folder and model.
        /// </summary>
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        private readonly SectionOnSheet model = new SectionOnSheet();

        public StructBlocksTests() => model.App.ActiveUIDocument.ActiveView = model.Section;

        public void Dispose() => Directory.Delete(folder, true);

        private string FamilyFile(string name, BuiltInCategory category)
        {
            string path = Path.Combine(folder, name + ".rfa");
            // The category's enum name is the file's only content. The expected family name is the
            // file name without ".rfa".
            File.WriteAllText(path, category + Environment.NewLine);
            return path;
        }

        /// <summary>Raises the handler's event as a family button of the pane does, with the pick typed as input.</summary>
        private static string Raise(string familyPath, string pick) =>
            Host.Run(pick, () => ExternalEvent.Create(new LoadFamilyHandler { FamilyPath = familyPath }).Raise());

        /// <summary>
        /// Collects family instances from the whole document, not just one view.
        /// </summary>
        private FamilyInstance[] Instances() => new FilteredElementCollector(model.Doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().ToArray();

        [Fact]
        public void LoadFamilyHandler_LoadsActivatesAndPlacesADetailItemInTheActiveView()
        {
            // "1 2 0" is the picked point, which comes back as the instance's point (1, 2, 0).
            string output = Raise(FamilyFile("Anchor", BuiltInCategory.OST_DetailComponents), "1 2 0\n");

            Assert.Contains("Place Detail Item: Placed detail item instance: Anchor", output);
            var symbol = (FamilySymbol)new FilteredElementCollector(model.Doc).OfClass(typeof(FamilySymbol)).Single();
            Assert.Equal("Anchor", symbol.Family.Name);
            Assert.True(symbol.IsActive);
            FamilyInstance instance = Instances().Single();
            Assert.Equal(model.Section.Id, instance.OwnerViewId);
            Assert.Equal("(1, 2, 0)", instance.Point.ToString());
        }

        [Fact]
        public void LoadFamilyHandler_ReusesLoadedFamiliesAndPlacesOthersInTheModel()
        {
            string anchor = FamilyFile("Anchor", BuiltInCategory.OST_DetailComponents);
            Raise(anchor, "1 2 0\n");
            Raise(anchor, "3 4 0\n");
            // The second raise reuses the loaded family, so there is one Family and two instances.
            Assert.Single(new FilteredElementCollector(model.Doc).OfClass(typeof(Family)));
            Assert.Equal(2, Instances().Length);

            string output = Raise(FamilyFile("Column", BuiltInCategory.OST_StructuralFraming), "5 6 0\n");
            Assert.Contains("Place Component Family: Placed component family instance: Column", output);
            // Last is the column, created after the two anchors.
            Assert.Null(Instances().Last().OwnerViewId);
        }

        [Fact]
        public void LoadFamilyHandler_MissingFileOrEscPlacesNothing()
        {
            string missing = Path.Combine(folder, "Missing.rfa");
            Assert.Contains($"Load Family: Failed to load family: {missing}", Raise(missing, "1 2 0\n"));
            Assert.Empty(new FilteredElementCollector(model.Doc).OfClass(typeof(Family)));

            // Empty input gives no pick, which is reported as canceled and places no instance.
            Assert.Contains("Place Detail Item: Operation canceled.", Raise(FamilyFile("Anchor", BuiltInCategory.OST_DetailComponents), ""));
            Assert.Empty(Instances());
        }
    }
}
