/*
 * Runs the BendingAndTag add-in command on a model with a section placed on a sheet, giving the
 * viewport's id as the typed pick. It then checks the bending details and tags left in the section
 * and that the sheet is both the active view and the only open view. A second test shows that
 * empty input cancels the command and leaves no details.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Xunit;

namespace AddinTests
{
    public class BeamRinfDeatilTests
    {
        [Fact]
        public void BendingAndTag_DetailsAndTagsTheRebarsOfThePickedSection()
        {
            var model = new SectionOnSheet(m =>
            {
                // Near the top face, then near the bottom face.
                m.BentUp(m.Beam, 2);
                m.AlongX(m.Beam, 2, 0.2);
            });

            Result result = Host.Execute(new BeamRinfDeatil.BendingAndTag(), model.App, $"{model.Viewport.Id}\n", out _, out _);

            Assert.Equal(Result.Succeeded, result);
            // 0.785 is π/4 (45° in radians), rounded by the 0.### format.
            Assert.Equal(new[] { "(5, 0, -4.3) 0.785", "(5, 0, -5.8) 0" },
                Host.InView<RebarBendingDetail>(model.Doc, model.Section).Select(d => $"{d.Point} {d.Rotation:0.###}"));
            // The points come in pairs, one pair for each of the two rebar sets.
            Assert.Equal(new[] { "(5, 0, -1.3)", "(5, 0, -1.3)", "(5, 0, -8.8)", "(5, 0, -8.8)" },
                Host.InView<IndependentTag>(model.Doc, model.Section).Select(t => t.Point.ToString()));
            Assert.Same(model.Sheet, model.App.ActiveUIDocument.ActiveView);
            Assert.Equal(new[] { model.Sheet.Id }, model.App.ActiveUIDocument.GetOpenUIViews().Select(v => v.ViewId));
        }

        [Fact]
        public void BendingAndTag_EscAtThePickCancels()
        {
            var model = new SectionOnSheet(m => m.AlongX(m.Beam, 1, 1.8));

            Assert.Equal(Result.Cancelled, Host.Execute(new BeamRinfDeatil.BendingAndTag(), model.App, "", out string message, out _));
            Assert.Equal("Operation cancelled.", message);
            Assert.Empty(Host.InView<RebarBendingDetail>(model.Doc, model.Section));
        }
    }
}
