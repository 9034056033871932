using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.UI.Macros;

namespace BeamRinfDeatil
{
    /// <summary>
    /// Manual transaction mode is required because Execute opens and commits its own transaction
    /// per view.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class BendingAndTag : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIApplication uiApp = commandData.Application;
            UIDocument uiDoc = uiApp.ActiveUIDocument;
            Document doc = uiDoc.Document;
            View originalView = uiDoc.ActiveView;

            // User selects viewports
            IList<Element> selectedViewports = new List<Element>();
            try
            {
                Selection selection = uiDoc.Selection;
                IList<Reference> references = selection.PickObjects(ObjectType.Element, new ViewportSelectionFilter(), "Select viewports");

                foreach (Reference reference in references)
                {
                    Element element = doc.GetElement(reference);
                    if (element is Viewport)
                    {
                        selectedViewports.Add(element);
                    }
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                message = "Operation cancelled.";
                return Result.Cancelled;
            }

            // Ensure at least one viewport is selected
            if (selectedViewports.Count == 0)
            {
                message = "No viewports selected. Please select at least one viewport.";
                return Result.Failed;
            }

            // Process each selected viewport
            foreach (Element element in selectedViewports)
            {
                Viewport viewport = element as Viewport;
                View view = doc.GetElement(viewport.ViewId) as View;

                if (view == null || view.ViewType == ViewType.DrawingSheet)
                {
                    continue;
                }

                // The view is made active so its UI view can be closed afterwards; every viewport
                // switches the visible view in turn.
                uiDoc.ActiveView = view;

                // Collect rebars in the selected view
                List<Rebar> rebars = new List<Rebar>();
                // Collecting with the view id limits the result to rebars visible in that view,
                // not every rebar in the model.
                FilteredElementCollector rebarCollector = new FilteredElementCollector(doc, view.Id);
                ICollection<ElementId> elementIds = rebarCollector.OfCategory(BuiltInCategory.OST_Rebar).ToElementIds();

                foreach (ElementId id in elementIds)
                {
                    Rebar rebar = doc.GetElement(id) as Rebar;
                    if (rebar != null)
                    {
                        rebars.Add(rebar);
                    }
                }

                // Create bending details and tags for each rebar
                using (Transaction trans = new Transaction(doc, "Apply Bending Details and Notes to Rebars"))
                {
                    trans.Start();
                    List<string> failures = new List<string>();

                    foreach (var rebar in rebars)
                    {
                        try
                        {
                            // A new bending detail type is created for every bar, so the document
                            // gains one type per processed rebar.
                            RebarBendingDetailType bendingDetailType = RebarBendingDetailType.Create(doc);

                            // Get the centerline curves of the rebar
                            var curves = rebar.GetCenterlineCurves(false, false, false, MultiplanarOption.IncludeAllMultiplanarCurves, 0);

                            // Ensure there are curves to process
                            if (curves.Count == 0)
                                continue;

                            // Identify the start and end points of the rebar
                            XYZ startPoint = curves[0].GetEndPoint(0);
                            // The end point comes from the last centerline curve, so the detail is
                            // centred on the whole bar, not on its first segment.
                            XYZ endPoint = curves[curves.Count - 1].GetEndPoint(1);

                            // Adjust the vertical offset to align the bending detail below the rebar
                            double verticalOffset = -6.0;

                            // Model units are feet, so the offset of -6.0 places the detail six
                            // feet below the bar ends along Z.
                            XYZ newStartPoint = new XYZ(startPoint.X, startPoint.Y, startPoint.Z + verticalOffset);
                            XYZ newEndPoint = new XYZ(endPoint.X, endPoint.Y, endPoint.Z + verticalOffset);

                            // Calculate the middle position for the bending detail
                            XYZ middlePosition = (newStartPoint + newEndPoint) / 2;

                            // Create the bending detail at the defined middle position
                            Element bendingDetail = CreateBendingDetail(doc, rebar, view.Id, bendingDetailType, middlePosition);

                            // Align the bending detail visually with the rebar
                            AlignBendingDetailWithRebar(doc, rebar, bendingDetail);

                            // Check if the rebar is ordered near the top or bottom cover
                            bool isNearTopCover = IsNearTopCover(rebar, doc);
                            // The tag goes 1.5 feet above the midpoint for bars near the top face
                            // and 1.5 feet below otherwise.
                            double tagOffset = isNearTopCover ? 1.5 : -1.5; 

                            // Create a rebar tag for each rebar wire (subelement) near the middle position with the determined offset
                            CreateRebarTagsForSubelements(doc, rebar, view.Id, middlePosition, tagOffset, isNearTopCover);
                        }
                        catch (Exception ex)
                        {
                            // A bar whose bending detail or tags fail is reported once the view is done
                            failures.Add($"Rebar {rebar.Id}: {ex.Message}");
                        }
                    }

                    // One commit per view means a failure in one bar does not roll back the
                    // others, since each bar's errors are caught inside the loop.
                    trans.Commit();
                    if (failures.Count > 0)
                        TaskDialog.Show("Error", string.Join("\n", failures));
                }

                // Close the active view
                CloseActiveView(uiDoc, view);

                // Restore to the original view
                uiDoc.ActiveView = originalView;
            }

            return Result.Succeeded;
        }

        // Check if the rebar is near the top cover or ordered from the bottom face
        private bool IsNearTopCover(Rebar rebar, Document doc)
        {
            // A null view argument gives the model bounding box, so the comparison works in model
            // Z regardless of the active view.
            BoundingBoxXYZ rebarBoundingBox = rebar.get_BoundingBox(null);
            if (rebarBoundingBox == null)
                return false;

            // Get the host (structural element) of the rebar
            Element host = doc.GetElement(rebar.GetHostId());
            // GetHostId can return an id with no element; GetElement then yields null and this
            // call throws.
            BoundingBoxXYZ hostBoundingBox = host.get_BoundingBox(null);

            if (hostBoundingBox == null)
                return false;

            // With a host from Z=0 to Z=2 and a bar box from 1.7 to 1.9, the midpoint 1.8 is 0.2
            // from the top and 1.8 from the bottom, so the bar counts as near the top.
            double rebarMidPointZ = (rebarBoundingBox.Max.Z + rebarBoundingBox.Min.Z) / 2;

            // Get the Z extents of the host
            double hostTopZ = hostBoundingBox.Max.Z;
            double hostBottomZ = hostBoundingBox.Min.Z;

            // Compare the midpoint of the rebar with the host's top and bottom faces
            double distanceToTop = Math.Abs(hostTopZ - rebarMidPointZ);
            // A midpoint exactly halfway between the faces returns false and is treated as near
            // the bottom.
            double distanceToBottom = Math.Abs(hostBottomZ - rebarMidPointZ);

            // Return true if the rebar is closer to the top face than the bottom
            return distanceToTop < distanceToBottom;
        }


        // Method to create a bending detail
        private Element CreateBendingDetail(Document doc, Rebar rebar, ElementId viewId, RebarBendingDetailType bendingDetailType, XYZ position)
        {
            // RebarBendingDetail.Create takes this angle, but the orientation is set afterwards by
            // rotating the created element.
            double rotationAngle = 0.0;  // Automatically computed later via alignment
            // Position 0 selects the first bar of a rebar set.
            int barPosition = 0;

            View view = doc.GetElement(viewId) as View;
            // Bending details are accepted only in section, elevation and detail views; any other
            // view type throws, and the caller skips that bar.
            if (view == null || !IsValidViewForBendingDetail(view))
            {
                throw new ArgumentException("Invalid viewId for bending detail.");
            }

            // Create the rebar bending detail at the calculated position
            return RebarBendingDetail.Create(doc, viewId, rebar.Id, barPosition, bendingDetailType, position, rotationAngle);
        }

        // Method to align the bending detail with the rebar visually
        private void AlignBendingDetailWithRebar(Document doc, Rebar rebar, Element bendingDetail)
        {
            try
            {
                // Get rebar centerline curves and calculate orientation
                var centerlineCurves = rebar.GetCenterlineCurves(false, false, false, MultiplanarOption.IncludeAllMultiplanarCurves, 0);
                if (centerlineCurves.Count > 0)
                {
                    Curve rebarCurve = centerlineCurves[0];
                    // Only the first centerline segment sets the direction, so a bent bar is
                    // aligned with its first leg.
                    XYZ rebarDirection = (rebarCurve.GetEndPoint(1) - rebarCurve.GetEndPoint(0)).Normalize();

                    // The detail lies in its view's plane, so it turns about the view direction
                    XYZ viewDirection = ((View)doc.GetElement(bendingDetail.OwnerViewId)).ViewDirection;

                    // Calculate the rotation angle to align with the rebar's direction, counterclockwise as the view shows it
                    double rotationAngle = XYZ.BasisX.AngleOnPlaneTo(rebarDirection, viewDirection);

                    // Apply rotation to the bending detail
                    BoundingBoxXYZ bbox = bendingDetail.get_BoundingBox(null);
                    if (bbox != null)
                    {
                        XYZ origin = (bbox.Min + bbox.Max) / 2;
                        // The rotation axis runs along the view direction through the centre of the
                        // detail's bounding box.
                        Line axis = Line.CreateBound(origin, origin + viewDirection);

                        ElementTransformUtils.RotateElement(doc, bendingDetail.Id, axis, rotationAngle);
                    }
                }
            }
            catch (Exception ex)
            {
                // Handle any exceptions
            }
        }

        // Method to create rebar tags for each subelement of the rebar at a specific offset
        private void CreateRebarTagsForSubelements(Document doc, Rebar rebar, ElementId viewId, XYZ position, double tagOffset, bool isNearTopCover)
        {
            try
            {
                // Get the subelements of the rebar
                IList<Subelement> subelements = rebar.GetSubelements();

                foreach (Subelement subelement in subelements)
                {
                    // Create a reference to the subelement
                    Reference subelementRef = subelement.GetReference();

                    // Calculate the tag placement point with Z offset
                    XYZ tagPlacementPoint = position + new XYZ(0, 0, tagOffset);

                    // Create a tag for the subelement
                    IndependentTag tag = IndependentTag.Create(
                        doc,
                        viewId,
                        subelementRef,
                        false,
                        TagMode.TM_ADDBY_CATEGORY,
                        TagOrientation.Horizontal,
                        tagPlacementPoint
                    );

                    if (tag == null)
                    {
                        // A throw here leaves the remaining subelements of this rebar untagged,
                        // since the catch is outside the loop.
                        throw new Exception("Create IndependentTag Failed.");
                    }

                    // Adjust tag's vertical position to avoid overlap
                    BoundingBoxXYZ tagBox = tag.get_BoundingBox(null);
                    if (tagBox != null)
                    {
                        double tagHeight = tagBox.Max.Z - tagBox.Min.Z;
                        // This adds tagOffset a second time, so the target point ends 3 feet from
                        // the midpoint.
                        tagPlacementPoint = tagPlacementPoint + new XYZ(0, 0, tagOffset);

                        // Move the tag to avoid overlapping
                        ElementTransformUtils.MoveElement(doc, tag.Id, tagPlacementPoint - tagBox.Min);
                        // The next bar's tag is stacked one tag height further out
                        position += new XYZ(0, 0, isNearTopCover ? tagHeight : -tagHeight);
                    }
                }
            }
            catch (Exception ex)
            {
                // Handle any exceptions
            }
        }

        // Selection filter for viewports
        public class ViewportSelectionFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem)
            {
                return elem is Viewport;
            }

            /// <summary>
            /// Rejecting every reference makes picking depend only on AllowElement.
            /// </summary>
            public bool AllowReference(Reference reference, XYZ position)
            {
                return false;
            }
        }

        // Method to check if the view is valid for bending details
        private bool IsValidViewForBendingDetail(View view)
        {
            return view.ViewType == ViewType.Section || 
                view.ViewType == ViewType.Elevation || 
                view.ViewType == ViewType.Detail;
        }

        // Method to close the active view
        private void CloseActiveView(UIDocument uiDoc, View view)
        {
            // Only the UI view showing this view is closed; other open views stay open.
            IList<UIView> openViews = uiDoc.GetOpenUIViews();
            foreach (UIView uiView in openViews)
            {
                if (uiView.ViewId.Equals(view.Id))
                {
                    uiView.Close();
                    break;
                }
            }
        }
    }
}
