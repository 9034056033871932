/*
 * Tests for TortaTro.BendingAndTag. The command is run with a viewport id typed as the pick. It
 * adds rebar bending details and tags in the section that the viewport shows. One test checks
 * their positions, rotations and leader ends, and that the sheet is left as the active view. The
 * other test checks that viewports of views that cannot take a detail create nothing yet still
 * succeed, and that a pick with no viewport fails with a message.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Xunit;

namespace AddinTests
{
    public class TortaTroTests
    {
        [Fact]
        public void BendingAndTag_StaggersDetailsAndStepsTakenTagPositionsUp()
        {
            var model = new SectionOnSheet(m =>
            {
                // The bent bar's first leg rises at 45 degrees, which gives the first detail its
                // 0.785 rotation. The straight bar at z 0.2 gets rotation 0.
                m.BentUp(m.Beam, 2);
                m.AlongX(m.Beam, 1, 0.2);
            });

            Result result = Host.Execute(new TortaTro.BendingAndTag(), model.App, $"{model.Viewport.Id}\n", out _, out _);

            Assert.Equal(Result.Succeeded, result);
            Assert.Equal(new[] { "(5, 0, -4.3) 0.785", "(5, 0, -6.05) 0" },
                Host.InView<RebarBendingDetail>(model.Doc, model.Section).Select(d => $"{d.Point} {d.Rotation:0.###}"));
            var tags = Host.InView<IndependentTag>(model.Doc, model.Section);
            // The second tag of the first detail sits 0.1 above the first one (-4.05 to -3.95).
            Assert.Equal(new[] { "(5, 0, -4.05)", "(5, 0, -3.95)", "(5, 0, -5.8)" }, tags.Select(t => t.Point.ToString()));
            Assert.All(tags, t => Assert.Equal(LeaderEndCondition.Attached, t.LeaderEndCondition));
            Assert.Same(model.Sheet, model.App.ActiveUIDocument.ActiveView);
        }

        [Fact]
        public void BendingAndTag_ViewsThatTakeNoDetailAndPicksWithNoViewport()
        {
            Viewport threeD = null, sheetOnSheet = null;
            var model = new SectionOnSheet(m =>
            {
                m.AlongX(m.Beam, 1, 1.8);
                // Both views are placed on the sheet, so their viewports can be picked.
                threeD = new Viewport(m.Doc, m.Sheet, new View3D(m.Doc));
                sheetOnSheet = new Viewport(m.Doc, m.Sheet, new View(m.Doc, ViewType.DrawingSheet));
            });
            var command = new TortaTro.BendingAndTag();

            // Skipping both viewports still returns Succeeded. Only an error line reports them,
            // and not even a detail type is created.
            Assert.Equal(Result.Succeeded, Host.Execute(command, model.App, $"{threeD.Id} {sheetOnSheet.Id}\n", out _, out string output));
            Assert.Contains("Error: Rebar", output);
            Assert.Empty(new FilteredElementCollector(model.Doc).OfClass(typeof(RebarBendingDetailType)));
            Assert.Empty(new FilteredElementCollector(model.Doc).OfClass(typeof(RebarBendingDetail)));
            Assert.Empty(new FilteredElementCollector(model.Doc).OfClass(typeof(IndependentTag)));

            Rebar rebar = Host.InView<Rebar>(model.Doc, model.Section).Single();
            // A rebar id picks no viewport, so the command fails and sets this message.
            Assert.Equal(Result.Failed, Host.Execute(command, model.App, $"{rebar.Id}\n", out string message, out _));
            Assert.Equal("No viewports selected. Please select at least one viewport.", message);
        }
    }
}
