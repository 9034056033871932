/*
 * Lets the user pick a host category in a modal dialog and changes rebar and fabric sheet
 * visibility in the active view to match. Apply with a category hides every rebar and fabric
 * sheet, then unhides those whose host element's category name equals the choice. Apply with
 * "None" unhides them all. Undo unhides them all but keeps the stored ids. The ids shown by the
 * last category Apply are kept in static lists, so they carry over between runs of the command.
 * When the dialog closes, Execute applies whatever entry is still selected one more time.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB;
using System;
using System.Windows.Forms;
using System.Collections.Generic;

/// <summary>
/// Manual mode lets the visibility methods start and commit their own transactions, one per Apply,
/// Undo or final apply.
/// </summary>
[Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
public class HideRebarsByHostCategory : IExternalCommand
{
    /// <summary>
    /// Ids left visible by the last Apply with a category. Each such Apply replaces this list, and
    /// "None" clears it. Undo leaves it as it is.
    /// </summary>
    private static List<ElementId> previousVisibleRebars = new List<ElementId>();
    private static List<ElementId> previousVisibleFabricSheets = new List<ElementId>();

    /// <summary>
    /// Apply and Undo have already committed their changes while the dialog was open. If nothing is
    /// selected when the dialog closes, an error is shown and Failed is returned, but those earlier
    /// changes stay in place.
    /// </summary>
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        UIDocument uidoc = commandData.Application.ActiveUIDocument;
        Document doc = uidoc.Document;

        string hostCategoryInput = PromptForHostCategory(uidoc, doc);
        if (string.IsNullOrWhiteSpace(hostCategoryInput))
        {
            TaskDialog.Show("Error", "Invalid host category input.");
            return Result.Failed;
        }

        UpdateRebarAndFabricVisibility(doc, uidoc, hostCategoryInput);

        return Result.Succeeded;
    }

    /// <summary>
    /// All changes go through uidoc.ActiveView inside one transaction. For example, with "Floors"
    /// chosen and rebars A (hosted by a floor), B (hosted by a wall) and C (whose host id finds no
    /// element), all three are hidden and only A is unhidden and stored.
    /// </summary>
    private void UpdateRebarAndFabricVisibility(Document doc, UIDocument uidoc, string hostCategoryInput)
    {
        using (Transaction transaction = new Transaction(doc, "Update Rebars and Fabric Sheets Visibility"))
        {
            transaction.Start();

            // The collectors take the whole document, as Undo does: a view's collector leaves out
            // what is hidden in it, which an earlier Apply may have hidden.
            var rebarCollector = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Rebar)
                .WhereElementIsNotElementType();

            var fabricCollector = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_FabricReinforcement)
                .WhereElementIsNotElementType();

            // These ids are taken before any hiding, so they hold the full set found in the document
            // at this point.
            var allRebars = rebarCollector.ToElementIds();
            var allFabricSheets = fabricCollector.ToElementIds();

            // "None" is matched without regard to case and never goes on to name-matching, so it
            // can only reset visibility.
            if (hostCategoryInput.Equals("None", StringComparison.OrdinalIgnoreCase))
            {
                if (allRebars.Count > 0)
                {
                    uidoc.ActiveView.UnhideElements(allRebars);
                }
                if (allFabricSheets.Count > 0)
                {
                    uidoc.ActiveView.UnhideElements(allFabricSheets);
                }

                previousVisibleRebars.Clear();
                previousVisibleFabricSheets.Clear();
            }
            else
            {
                // Hide elements that were previously visible, and still exist
                previousVisibleRebars.RemoveAll(id => !allRebars.Contains(id));
                previousVisibleFabricSheets.RemoveAll(id => !allFabricSheets.Contains(id));
                if (previousVisibleRebars.Count > 0)
                {
                    uidoc.ActiveView.HideElements(previousVisibleRebars);
                }
                if (previousVisibleFabricSheets.Count > 0)
                {
                    uidoc.ActiveView.HideElements(previousVisibleFabricSheets);
                }

                // Hide all rebars and fabric sheets
                if (allRebars.Count > 0)
                {
                    // Every id is hidden before matching, so elements shown for an earlier
                    // category stay hidden unless they match the new one too.
                    uidoc.ActiveView.HideElements(allRebars);
                }
                if (allFabricSheets.Count > 0)
                {
                    uidoc.ActiveView.HideElements(allFabricSheets);
                }

                // Filter and unhide rebars and fabric sheets that belong to the selected host category
                List<ElementId> visibleRebarList = new List<ElementId>();
                List<ElementId> visibleFabricSheetList = new List<ElementId>();

                foreach (Element elem in rebarCollector)
                {
                    // Elements in the rebar category that are not Rebar objects fail this test and
                    // stay hidden.
                    if (!(elem is Rebar rebar)) continue;

                    Element rebarHost = doc.GetElement(rebar.GetHostId());

                    // A host id that resolves to no element, or a host with no category, leaves
                    // the rebar hidden.
                    if (rebarHost != null && rebarHost.Category != null)
                    {
                        string hostCategoryName = rebarHost.Category.Name;
                        // The match is ordinal and ignores case, so "walls" matches "Walls".
                        // Partial names never match.
                        if (hostCategoryName.Equals(hostCategoryInput, StringComparison.OrdinalIgnoreCase))
                        {
                            visibleRebarList.Add(elem.Id);
                        }
                    }
                }

                foreach (Element elem in fabricCollector)
                {
                    if (!(elem is FabricSheet fabricSheet)) continue;

                    Element fabricHost = doc.GetElement(fabricSheet.HostId);

                    if (fabricHost != null && fabricHost.Category != null)
                    {
                        string hostCategoryName = fabricHost.Category.Name;
                        if (hostCategoryName.Equals(hostCategoryInput, StringComparison.OrdinalIgnoreCase))
                        {
                            visibleFabricSheetList.Add(elem.Id);
                        }
                    }
                }

                // Unhide the rebars and fabric sheets that match the selected host category
                if (visibleRebarList.Count > 0)
                {
                    uidoc.ActiveView.UnhideElements(visibleRebarList);
                }
                if (visibleFabricSheetList.Count > 0)
                {
                    uidoc.ActiveView.UnhideElements(visibleFabricSheetList);
                }

                // Store the visible rebars and fabric sheets
                previousVisibleRebars = visibleRebarList;
                previousVisibleFabricSheets = visibleFabricSheetList;
            }

            transaction.Commit();
        }
    }

    /// <summary>
    /// Not Revit's own undo but a new transaction. It unhides every rebar and fabric sheet in the
    /// active view, as "None" does, but leaves the stored lists untouched.
    /// </summary>
    private void UndoLastVisibilityChange(Document doc, UIDocument uidoc)
    {
        using (Transaction transaction = new Transaction(doc, "Undo Rebar and Fabric Sheet Visibility Change"))
        {
            transaction.Start();

            var rebarCollector = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Rebar)
                .WhereElementIsNotElementType();

            var fabricCollector = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_FabricReinforcement)
                .WhereElementIsNotElementType();

            var allRebars = rebarCollector.ToElementIds();
            var allFabricSheets = fabricCollector.ToElementIds();

            // Unhide all rebars and fabric sheets
            if (allRebars.Count > 0)
            {
                uidoc.ActiveView.UnhideElements(allRebars);
            }
            if (allFabricSheets.Count > 0)
            {
                uidoc.ActiveView.UnhideElements(allFabricSheets);
            }

            transaction.Commit();
        }
    }

    /// <summary>
    /// Apply and Undo run immediately while the modal dialog is open, and each commits its own
    /// transaction. Close only ends the dialog. The method returns the selected entry's text, or an
    /// empty string if nothing is selected.
    /// </summary>
    private string PromptForHostCategory(UIDocument uidoc, Document doc)
    {
        var form = new System.Windows.Forms.Form
        {
            Width = 500,
            Height = 250,
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog,
            Text = @"Select Host Category",
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen
        };

        var label = new System.Windows.Forms.Label() { Left = 50, Top = 20, Text = @"Host Category:" };
        var comboBox = new System.Windows.Forms.ComboBox() { Left = 50, Top = 50, Width = 400 };
        // These strings are compared against the host's Category.Name, and "None" is the reset
        // entry.
        comboBox.Items.AddRange(new string[] {
            "None",
            "Structural Foundations",
            "Structural Framing",
            "Structural Columns",
            "Walls",
            "Floors",
            "Slab Edge"
        });
        // DropDownList blocks typed text, so the selection is always one of these seven entries or
        // nothing at all.
        comboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;

        var applyButton = new System.Windows.Forms.Button() { Text = @"Apply", Left = 50, Width = 100, Top = 150 };
        var closeButton = new System.Windows.Forms.Button() { Text = @"Close", Left = 350, Width = 100, Top = 150, DialogResult = System.Windows.Forms.DialogResult.OK };
        var undoButton = new System.Windows.Forms.Button() { Text = @"Undo", Left = 200, Width = 100, Top = 150 };
        var infoLabel = new System.Windows.Forms.Label() { Left = 50, Top = 100, Width = 400, Text = @"Press Undo to unhide rebars and fabric sheets or change host category." };

        applyButton.Click += (sender, e) =>
        {
            var hostCategoryInput = comboBox.SelectedItem?.ToString() ?? string.Empty;
            // Clicking Apply with nothing selected does nothing.
            if (!string.IsNullOrWhiteSpace(hostCategoryInput))
            {
                UpdateRebarAndFabricVisibility(doc, uidoc, hostCategoryInput);
            }
        };

        undoButton.Click += (sender, e) =>
        {
            UndoLastVisibilityChange(doc, uidoc);
        };

        form.Controls.Add(comboBox);
        form.Controls.Add(applyButton);
        form.Controls.Add(closeButton);
        form.Controls.Add(undoButton);
        form.Controls.Add(label);
        form.Controls.Add(infoLabel);
        // Pressing Enter triggers Apply, not Close.
        form.AcceptButton = applyButton;

        form.ShowDialog();

        // The selection is read after ShowDialog returns but before Dispose.
        string selectedCategory = comboBox.SelectedItem?.ToString() ?? string.Empty;
        form.Dispose();
        return selectedCategory;
    }
}
