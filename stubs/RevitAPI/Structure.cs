// A plain stand-in for Revit's API (reinforcement): Revit cannot run here. Rebars, bending details and
// fabric sheets are kept in the stand-in's small in-memory model.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Structure
{
    public enum MultiplanarOption { IncludeAllMultiplanarCurves }
    public enum StructuralType { NonStructural }

    public class Rebar : Element
    {
        private readonly ElementId hostId;
        private readonly int quantity;
        private readonly Curve[] curves;

        /// <summary>A rebar set of quantity bars along the centerline curves, hosted by host.</summary>
        public Rebar(Document document, Element host, int quantity, params Curve[] curves) : base(document, BuiltInCategory.OST_Rebar)
        {
            hostId = host.Id;
            this.quantity = quantity;
            this.curves = curves;
        }

        /// <summary>
        /// Every bar position and every option gives the same curves here; in Revit the curves
        /// depend on barPositionIndex and the options.
        /// </summary>
        public IList<Curve> GetCenterlineCurves(bool adjustForSelfIntersection, bool suppressHooks, bool suppressBendRadius,
            MultiplanarOption multiplanarOption, int barPositionIndex) => curves.ToList();

        public ElementId GetHostId() => hostId;

        /// <summary>One subelement a bar, each referring to this rebar.</summary>
        public IList<Subelement> GetSubelements() => Enumerable.Range(0, quantity).Select(i => new Subelement(new Reference(Id))).ToList();

        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            List<XYZ> points = curves.SelectMany(c => new[] { c.GetEndPoint(0), c.GetEndPoint(1) }).ToList();
            return new BoundingBoxXYZ
            {
                Min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
                Max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z))
            };
        }
    }

    public class RebarBendingDetailType : ElementType
    {
        private RebarBendingDetailType(Document document) : base(document) { }
        public static RebarBendingDetailType Create(Document document) => new RebarBendingDetailType(document);
    }

    public class RebarBendingDetail : Element
    {
        private RebarBendingDetail(Document document, ElementId viewId, XYZ position, double rotation) : base(document, null, viewId)
        {
            Point = position;
            Rotation = rotation;
        }

        /// <summary>
        /// The rebar id, bar position and detail type are ignored, so the detail keeps only its
        /// view, position and rotation.
        /// </summary>
        public static Element Create(Document document, ElementId viewId, ElementId rebarId, int barPositionIndex,
            RebarBendingDetailType bendingDetailType, XYZ position, double rotation) => new RebarBendingDetail(document, viewId, position, rotation);
    }

    public class FabricSheet : Element
    {
        public FabricSheet(Document document, Element host) : base(document, BuiltInCategory.OST_FabricReinforcement) { HostId = host.Id; }
        public ElementId HostId { get; }
    }
}
