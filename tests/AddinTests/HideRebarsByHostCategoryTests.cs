/*
 * Tests for HideRebarsByHostCategory that run the command's real modal dialog. A Windows Forms
 * timer, started before Execute, finds the dialog and clicks through it while Execute waits. Each
 * test then compares the ids of the rebars and fabric sheets the section still shows. Expected
 * arrays list the ids in the order the constructor creates the elements, and Assert.Equal compares
 * them in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Xunit;

namespace AddinTests
{
    public class HideRebarsByHostCategoryTests
    {
        /// <summary>
        /// Assigned inside the build callback, so they are set while the SectionOnSheet constructor
        /// runs.
        /// </summary>
        private Rebar wallRebar, floorRebar, beamRebar;
        private FabricSheet fabricSheet;
        private readonly SectionOnSheet model;

        /// <summary>The active section shows rebars hosted by a wall, a floor and a beam, and a fabric sheet on the wall.</summary>
        public HideRebarsByHostCategoryTests()
        {
            // The callback runs inside the model's transaction, before it commits.
            model = new SectionOnSheet(m =>
            {
                // The wall spans z 0 to 10 and the floor z 10 to 11, so the bar at z 5 lies in the
                // wall and the bar at z 10.5 lies in the floor.
                var wall = new Element(m.Doc, BuiltInCategory.OST_Walls, Host.Box(0, 2, 0, 10, 3, 10));
                var floor = new Element(m.Doc, BuiltInCategory.OST_Floors, Host.Box(0, 0, 10, 10, 10, 11));
                wallRebar = m.AlongX(wall, 1, 5);
                floorRebar = m.AlongX(floor, 1, 10.5);
                beamRebar = m.AlongX(m.Beam, 1, 1);
                fabricSheet = new FabricSheet(m.Doc, wall);
            });
            // SectionOnSheet leaves the sheet active, so this makes the section the view Execute
            // finds active.
            model.App.ActiveUIDocument.ActiveView = model.Section;
        }

        private List<ElementId> Visible() =>
            new FilteredElementCollector(model.Doc, model.Section.Id).Where(e => e is Rebar || e is FabricSheet).Select(e => e.Id).ToList();

        /// <summary>Works the real dialog once it is open, while Execute waits on it.</summary>
        private static void WhenDialogOpens(Action<Form, ComboBox> work)
        {
            // A Windows Forms timer ticks through the message loop, so it still fires while the
            // modal dialog holds the thread.
            var timer = new Timer { Interval = 50 };
            timer.Tick += (sender, e) =>
            {
                Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Select Host Category" && f.Visible);
                if (form == null)
                    return;
                // The timer is disposed before the work runs, so no later tick can repeat the
                // clicks.
                timer.Dispose();
                // Single throws unless the dialog has exactly one combo box.
                work(form, form.Controls.OfType<ComboBox>().Single());
            };
            timer.Start();
        }

        /// <summary>
        /// PerformClick raises the button's Click handler. Single requires exactly one button with
        /// that caption.
        /// </summary>
        private static void Click(Form form, string button) => form.Controls.OfType<Button>().Single(b => b.Text == button).PerformClick();

        [Fact]
        public void ClosingWithWallsChosenLeavesOnlyWhatTheWallHostsVisible()
        {
            // This must be set up before Execute, which returns only after the dialog closes.
            WhenDialogOpens((form, categories) =>
            {
                categories.SelectedItem = "Walls";
                Click(form, "Close");
            });

            Assert.Equal(Result.Succeeded, Host.Execute(new HideRebarsByHostCategory(), model.App, "", out _, out _));
            // The floor and beam bars are hidden, and the fabric sheet on the wall stays visible
            // with the wall's bar.
            Assert.Equal(new[] { wallRebar.Id, fabricSheet.Id }, Visible());
        }

        [Fact]
        public void AnotherCategoryNoneAndUndoShowBarsHiddenBeforeAndClosingWithNothingChosenFails()
        {
            // The callback runs during Execute, so the snapshots are stored here and asserted
            // after Execute returns.
            List<ElementId> afterApply = null, afterOther = null, afterUndo = null, afterNone = null;
            WhenDialogOpens((form, categories) =>
            {
                categories.SelectedItem = "Floors";
                Click(form, "Apply");
                afterApply = Visible();
                categories.SelectedItem = "Walls";
                Click(form, "Apply");
                afterOther = Visible();
                Click(form, "Undo");
                afterUndo = Visible();
                // Walls is still selected, so this hides the other hosts again before None shows
                // everything.
                Click(form, "Apply");
                categories.SelectedItem = "None";
                Click(form, "Apply");
                afterNone = Visible();
                // Index -1 clears the selection, so Close has no category, which gives
                // Result.Failed and the error line in the output.
                categories.SelectedIndex = -1;
                Click(form, "Close");
            });

            Assert.Equal(Result.Failed, Host.Execute(new HideRebarsByHostCategory(), model.App, "", out _, out string output));
            Assert.Equal(new[] { floorRebar.Id }, afterApply);
            Assert.Equal(new[] { wallRebar.Id, fabricSheet.Id }, afterOther);
            Assert.Equal(new[] { wallRebar.Id, floorRebar.Id, beamRebar.Id, fabricSheet.Id }, afterUndo);
            Assert.Equal(afterUndo, afterNone);
            Assert.Contains("Error: Invalid host category input.", output);
            Assert.Equal(afterUndo, Visible());
        }
    }
}
