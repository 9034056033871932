/*
 * Adds bending details and tags to the rebar in views placed on sheets, working from viewports the
 * user picks. Execute drives the flow: after selection, for each non-3D view it makes that view
 * active, collects its Rebar elements and passes them to ApplyBendingDetailsAndTagsToRebars, then
 * returns to the starting view. Each bar gets its own transaction inside one transaction group, so
 * a failing bar is rolled back alone while the whole run becomes one undo step. A per-view set of
 * used points, compared with tolerance, is shared by detail and tag placement so placements get
 * distinct points.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TortaTro
{
    /// <summary>
    /// Manual mode is required because the command opens its own transaction group and
    /// transactions.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class BendingAndTag : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIApplication uiApp = commandData.Application;
            UIDocument uiDoc = uiApp.ActiveUIDocument;
            Document doc = uiDoc.Document;

            // Kept so each processed view can hand the active view back afterwards.
            View originalView = uiDoc.ActiveView;

            IList<Element> selectedViewports = GetSelectedViewports(uiDoc, ref message);
            // GetSelectedViewports has already set message for both cancel and empty selection; a
            // cancel returns null.
            if (selectedViewports == null)
                return Result.Cancelled;
            // An empty pick is reported as a failure rather than a cancel, with the message
            // already filled in.
            if (selectedViewports.Count == 0)
                return Result.Failed;

            using (TransactionGroup tg = new TransactionGroup(doc, "Apply Bending Details and Tags to Rebars"))
            {
                tg.Start();

                foreach (Element viewportElem in selectedViewports)
                {
                    // The cast cannot fail here because GetSelectedViewports only returns Viewport
                    // elements.
                    Viewport viewport = (Viewport)viewportElem;
                    View view = doc.GetElement(viewport.ViewId) as View;
                    // Views that cannot be resolved and 3D views are skipped silently. Other
                    // non-drafting types such as plans still go through, but every bar in them
                    // fails at CreateBendingDetail.
                    if (view == null || view.ViewType == ViewType.ThreeD)
                        continue;

                    // The view is made active for the duration of its processing and reset before
                    // the next viewport.
                    uiDoc.ActiveView = view;

                    List<Rebar> rebarsInView = CollectRebarsInView(doc, view.Id);
                    ApplyBendingDetailsAndTagsToRebars(doc, uiDoc, rebarsInView, view);

                    uiDoc.ActiveView = originalView;
                }

                // Assimilate merges every committed per-bar transaction into a single undo entry
                // carrying the group's name.
                tg.Assimilate();
            }

            return Result.Succeeded;
        }

        private IList<Element> GetSelectedViewports(UIDocument uiDoc, ref string message)
        {
            IList<Element> selectedElements = new List<Element>();

            try
            {
                Selection sel = uiDoc.Selection;
                // The filter admits only viewports, and AllowReference returns false, so only
                // whole elements can be picked.
                IList<Reference> selectedRefs = sel.PickObjects(ObjectType.Element, new ViewportSelectionFilter(), "Select viewports");

                foreach (Reference reference in selectedRefs)
                {
                    Element elem = uiDoc.Document.GetElement(reference);
                    if (elem is Viewport)
                        selectedElements.Add(elem);
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                message = "Operation cancelled.";
                return null;
            }

            // Returning an empty list with a message, instead of null, lets Execute tell an empty
            // pick from a cancel.
            if (selectedElements.Count == 0)
            {
                message = "No viewports selected. Please select at least one viewport.";
            }

            return selectedElements;
        }

        private List<Rebar> CollectRebarsInView(Document doc, ElementId viewId)
        {
            List<Rebar> rebars = new List<Rebar>();
            // A collector scoped to a view id returns only elements visible in that view.
            FilteredElementCollector collector = new FilteredElementCollector(doc, viewId);
            ICollection<ElementId> rebarIds = collector.OfCategory(BuiltInCategory.OST_Rebar).ToElementIds();

            foreach (ElementId rebarId in rebarIds)
            {
                // Elements of the rebar category that are not Rebar objects are dropped by the
                // as-cast.
                Rebar rebar = doc.GetElement(rebarId) as Rebar;
                if (rebar != null)
                    rebars.Add(rebar);
            }
            return rebars;
        }

        private void ApplyBendingDetailsAndTagsToRebars(Document doc, UIDocument uiDoc, List<Rebar> rebarsInView, View view)
        {
            // Starts false, so the first bar is offset -6.0 and the next -6.25. It flips for every
            // bar that reaches the offset, including bars that later fail.
            bool isEvenIndex = false;

            // Store used positions to ensure uniqueness
            HashSet<XYZ> usedPositions = new HashSet<XYZ>(new XYZEqualityComparer());
            // Errors are gathered per view so the user sees one dialog per view instead of one per
            // bar.
            List<string> failures = new List<string>();

            foreach (Rebar rebar in rebarsInView)
            {
                using (Transaction trans = new Transaction(doc, "Apply Bending Details and Tag Rebar"))
                {
                    trans.Start();

                    try
                    {
                        // A fresh bending detail type is created for every bar inside that bar's
                        // transaction.
                        RebarBendingDetailType bendingDetailType = RebarBendingDetailType.Create(doc);

                        IList<Curve> centerlineCurves = rebar.GetCenterlineCurves(false, false, false, MultiplanarOption.IncludeAllMultiplanarCurves, 0);
                        // A bar without centerline curves gets no detail; its transaction is never
                        // committed.
                        if (centerlineCurves.Count == 0)
                        {
                            continue;
                        }

                        XYZ startPoint = centerlineCurves[0].GetEndPoint(0);
                        // The start of the first curve and the end of the last curve are the bar's
                        // two ends.
                        XYZ endPoint = centerlineCurves[centerlineCurves.Count - 1].GetEndPoint(1);
                        double baseZOffset = isEvenIndex ? -6.25 : -6.0;
                        isEvenIndex = !isEvenIndex;

                        XYZ newStartPoint = new XYZ(startPoint.X, startPoint.Y, startPoint.Z + baseZOffset);
                        XYZ newEndPoint = new XYZ(endPoint.X, endPoint.Y, endPoint.Z + baseZOffset);
                        // Example: ends (0,0,10) and (4,0,10) with offset -6 give the midpoint
                        // (2,0,4), placing the detail below the bar.
                        XYZ positionForDetailsAndTags = (newStartPoint + newEndPoint) / 2.0;

                        // Adjust positionForDetailsAndTags to ensure uniqueness
                        positionForDetailsAndTags = AdjustPosition(positionForDetailsAndTags, usedPositions);
                        usedPositions.Add(positionForDetailsAndTags);

                        Element bendingDetailInstance = CreateBendingDetail(doc, rebar, view.Id, bendingDetailType, positionForDetailsAndTags);
                        AlignBendingDetailWithRebar(doc, rebar, bendingDetailInstance);
                        CreateRebarTagsForSubelements(doc, rebar, view.Id, positionForDetailsAndTags, usedPositions);
                    }
                    catch (Exception ex)
                    {
                        // The bar's changes, its new bending detail type too, are undone, and the
                        // failure is reported once the view is done.
                        trans.RollBack();
                        failures.Add($"Rebar {rebar.Id}: {ex.Message}");
                        continue;
                    }
                    // Reached only when creation succeeded. Failures inside alignment or tagging
                    // are swallowed in those methods, so the bar still commits.
                    trans.Commit();
                }
            }

            if (failures.Count > 0)
                TaskDialog.Show("Error", string.Join("\n", failures));
        }

        private XYZ AdjustPosition(XYZ position, HashSet<XYZ> usedPositions)
        {
            double adjustmentValue = 0.1; // Small adjustment to avoid clashes
            while (usedPositions.Contains(position))
            {
                // Example: if (1,2,-5) and (1,2,-4.9) are already used, a request for (1,2,-5)
                // moves to -4.9 and then settles at -4.8.
                position = new XYZ(position.X, position.Y, position.Z + adjustmentValue);
            }
            return position;
        }

        // Custom equality comparer for XYZ points with tolerance
        private class XYZEqualityComparer : IEqualityComparer<XYZ>
        {
            public bool Equals(XYZ x, XYZ y)
            {
                // IsAlmostEqualTo uses Revit's default tolerance, so points that differ only
                // slightly count as the same.
                return x.IsAlmostEqualTo(y);
            }

            public int GetHashCode(XYZ obj)
            {
                // Tolerance-based equality cannot be hashed consistently, so all points share one bucket
                return 0;
            }
        }

        private Element CreateBendingDetail(Document doc, Rebar rebar, ElementId viewId, RebarBendingDetailType bendingDetailType, XYZ position)
        {
            // The detail is created unrotated and at the first bar position;
            // AlignBendingDetailWithRebar turns it afterwards.
            double rotation = 0;
            int barPosition = 0;

            View view = doc.GetElement(viewId) as View;
            if (view == null || !IsValidViewForBendingDetail(view))
            {
                // The thrown exception is caught per bar, which rolls that bar back and records
                // the message.
                throw new ArgumentException("Invalid viewId for bending detail.");
            }

            return RebarBendingDetail.Create(doc, viewId, rebar.Id, barPosition, bendingDetailType, position, rotation);
        }

        private void AlignBendingDetailWithRebar(Document doc, Rebar rebar, Element bendingDetail)
        {
            try
            {
                IList<Curve> centerlineCurves = rebar.GetCenterlineCurves(false, false, false, MultiplanarOption.IncludeAllMultiplanarCurves, 0);
                if (centerlineCurves.Count > 0)
                {
                    Curve firstCurve = centerlineCurves[0];
                    // Only the first centerline segment sets the direction, so for a bent bar the
                    // detail follows its first leg.
                    XYZ curveDirection = (firstCurve.GetEndPoint(1) - firstCurve.GetEndPoint(0)).Normalize();
                    // The detail lies in its view's plane, so it turns about the view direction, by
                    // the angle from X to the bar counterclockwise as the view shows it.
                    XYZ viewDirection = ((View)doc.GetElement(bendingDetail.OwnerViewId)).ViewDirection;
                    // Example: a bar running along X gives an angle of 0, so the rotation leaves
                    // the detail as it is.
                    double angle = XYZ.BasisX.AngleOnPlaneTo(curveDirection, viewDirection);

                    // A null view argument asks for the model bounding box; if there is none, the
                    // detail stays unrotated.
                    BoundingBoxXYZ bbox = bendingDetail.get_BoundingBox(null);
                    if (bbox != null)
                    {
                        XYZ bendingDetailCenter = (bbox.Min + bbox.Max) / 2;
                        // The rotation axis runs along the view direction, through the detail's
                        // bounding box centre, so the detail turns in place.
                        Line axis = Line.CreateBound(bendingDetailCenter, bendingDetailCenter + viewDirection);
                        ElementTransformUtils.RotateElement(doc, bendingDetail.Id, axis, angle);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void CreateRebarTagsForSubelements(Document doc, Rebar rebar, ElementId viewId, XYZ position, HashSet<XYZ> usedPositions)
        {
            try
            {
                View view = doc.GetElement(viewId) as View;
                // Execute already skips 3D views, so this only matters for other callers.
                if (view is View3D)
                    return;

                TagMode tagMode = TagMode.TM_ADDBY_CATEGORY;
                TagOrientation tagOrientation = TagOrientation.Horizontal;

                IList<Subelement> subelements = rebar.GetSubelements();
                foreach (Subelement subelement in subelements)
                {
                    Reference reference = subelement.GetReference();

                    // Each tag starts 0.25 above the detail point. Tags for later subelements
                    // start from that same point and are pushed up 0.1 at a time by
                    // AdjustPosition.
                    XYZ tagPosition = position + new XYZ(0, 0, 0.25);
                    // Adjust tagPosition to ensure uniqueness
                    tagPosition = AdjustPosition(tagPosition, usedPositions);
                    usedPositions.Add(tagPosition);

                    // The true argument requests a leader, whose end is then attached to the bar.
                    IndependentTag tag = IndependentTag.Create(doc, view.Id, reference, true, tagMode, tagOrientation, tagPosition);
                    if (tag == null)
                    {
                        throw new Exception("Create IndependentTag Failed.");
                    }

                    tag.LeaderEndCondition = LeaderEndCondition.Attached;
                }
            }
            catch (Exception)
            {
            }
        }

        private bool IsValidViewForBendingDetail(View view)
        {
            // Only section, elevation and detail views are accepted for bending details.
            return view.ViewType == ViewType.Section || view.ViewType == ViewType.Elevation || view.ViewType == ViewType.Detail;
        }

        public class ViewportSelectionFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem)
            {
                return elem is Viewport;
            }

            public bool AllowReference(Reference reference, XYZ position)
            {
                return false;
            }
        }
    }
}
