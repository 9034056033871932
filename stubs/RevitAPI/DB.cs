// A plain stand-in for Revit's API (the database part): Revit cannot run here. It keeps a small model
// in memory and does what each member's name says to it, so that the add-ins' own code runs on it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { }
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class OperationCanceledException : Exception { }
}

namespace Autodesk.Revit.DB.Events { internal class Placeholder { } }
namespace Autodesk.Revit.DB.Architecture { internal class Placeholder { } }
namespace Autodesk.Revit.DB.Analysis { internal class Placeholder { } }

namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory
    {
        OST_Rebar = -1,
        OST_FabricReinforcement = -2,
        OST_DetailComponents = -3,
        OST_GenericAnnotation = -4,
        OST_StructuralFraming = -5,
        OST_Walls = -6,
        OST_Floors = -7
    }

    public enum ViewType { DrawingSheet, ThreeD, Section, Elevation, Detail }
    public enum TagMode { TM_ADDBY_CATEGORY }
    public enum TagOrientation { Horizontal }
    public enum LeaderEndCondition { Free, Attached }

    public class ElementId
    {
        public ElementId(int id) { IntegerValue = id; }
        public int IntegerValue { get; }
        public override bool Equals(object obj) => obj is ElementId other && other.IntegerValue == IntegerValue;
        public override int GetHashCode() => IntegerValue;
        public override string ToString() => IntegerValue.ToString();
        public static bool operator ==(ElementId a, ElementId b) => a?.IntegerValue == b?.IntegerValue;
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public class Category
    {
        internal Category(BuiltInCategory category)
        {
            Id = new ElementId((int)category);
            // The display name is the enum name without its prefix, words apart: "Structural Framing".
            Name = Regex.Replace(category.ToString().Substring(4), "(?<=[a-z])(?=[A-Z])", " ");
        }

        public ElementId Id { get; }
        public string Name { get; }
    }

    public class XYZ
    {
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static XYZ BasisX { get; } = new XYZ(1, 0, 0);
        public static XYZ BasisZ { get; } = new XYZ(0, 0, 1);
        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator /(XYZ a, double d) => new XYZ(a.X / d, a.Y / d, a.Z / d);
        internal XYZ Multiply(double d) => new XYZ(X * d, Y * d, Z * d);
        internal double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
        internal XYZ CrossProduct(XYZ o) => new XYZ(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        internal double GetLength() => Math.Sqrt(DotProduct(this));
        public XYZ Normalize() => this / GetLength();
        public double AngleTo(XYZ o) => Math.Acos(Math.Max(-1, Math.Min(1, DotProduct(o) / (GetLength() * o.GetLength()))));

        /// <summary>The angle from this vector to right, both seen on the plane of normal, counterclockwise about normal, in [0, 2π).</summary>
        public double AngleOnPlaneTo(XYZ right, XYZ normal)
        {
            XYZ n = normal.Normalize();
            double angle = Math.Atan2(CrossProduct(right).DotProduct(n), DotProduct(right) - DotProduct(n) * right.DotProduct(n));
            return angle < 0 ? angle + 2 * Math.PI : angle;
        }

        public bool IsAlmostEqualTo(XYZ o) => (this - o).GetLength() < 1e-9;
        public override string ToString() => $"({X:0.###}, {Y:0.###}, {Z:0.###})";
    }

    public abstract class Curve
    {
        private readonly XYZ[] endPoints;
        internal Curve(XYZ start, XYZ end) { endPoints = new[] { start, end }; }
        public XYZ GetEndPoint(int index) => endPoints[index];
    }

    public class Line : Curve
    {
        private Line(XYZ start, XYZ end) : base(start, end) { }
        public static Line CreateBound(XYZ start, XYZ end) => new Line(start, end);
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
    }

    public class Reference
    {
        internal Reference(ElementId elementId) { ElementId = elementId; }
        internal ElementId ElementId { get; }
    }

    public class Subelement
    {
        private readonly Reference reference;
        internal Subelement(Reference reference) { this.reference = reference; }
        public Reference GetReference() => reference;
    }

    public class ElementSet { }

    public class Element
    {
        private readonly BoundingBoxXYZ box;

        internal Element(Document document, BuiltInCategory? category = null, ElementId ownerViewId = null)
        {
            Document = document;
            Category = category == null ? null : new Category(category.Value);
            OwnerViewId = ownerViewId;
            Id = document.Add(this);
        }

        /// <summary>A host element (beam, wall, floor) with the box it is built with.</summary>
        public Element(Document document, BuiltInCategory category, BoundingBoxXYZ box) : this(document, category) { this.box = box; }

        internal Document Document { get; }
        public ElementId Id { get; }
        public string Name { get; internal set; }
        public Category Category { get; }
        /// <summary>The view a view-specific element is placed in; null for a model element.</summary>
        public ElementId OwnerViewId { get; }
        /// <summary>The location and rotation of a point-based element; null and 0 for others.</summary>
        public XYZ Point { get; internal set; }
        public double Rotation { get; internal set; }

        /// <summary>
        /// The view is ignored here: a host gives the box it was built with, and a point-based
        /// element gives a zero-size box at its point; Revit measures the element's real geometry.
        /// </summary>
        public virtual BoundingBoxXYZ get_BoundingBox(View view) => Point == null ? box : new BoundingBoxXYZ { Min = Point, Max = Point };
        public bool IsHidden(View view) => view.Hidden.Contains(Id);
    }

    public class ElementType : Element
    {
        internal ElementType(Document document, BuiltInCategory? category = null) : base(document, category) { }
    }

    public class View : Element
    {
        internal readonly HashSet<ElementId> Hidden = new HashSet<ElementId>();

        /// <summary>viewDirection points from the view towards its viewer; plans and sheets look down.</summary>
        public View(Document document, ViewType viewType, XYZ viewDirection = null) : base(document)
        {
            ViewType = viewType;
            ViewDirection = viewDirection ?? XYZ.BasisZ;
        }

        public ViewType ViewType { get; }
        public XYZ ViewDirection { get; }

        public void HideElements(ICollection<ElementId> elementIdSet)
        {
            Document.CheckModifiable();
            Hidden.UnionWith(elementIdSet);
        }

        public void UnhideElements(ICollection<ElementId> elementIdSet)
        {
            Document.CheckModifiable();
            Hidden.ExceptWith(elementIdSet);
        }
    }

    public class View3D : View
    {
        public View3D(Document document) : base(document, ViewType.ThreeD) { }
    }

    public class Viewport : Element
    {
        /// <summary>Places the view on the sheet.</summary>
        public Viewport(Document document, View sheet, View view) : base(document, null, sheet.Id) { ViewId = view.Id; }
        public ElementId ViewId { get; }
    }

    public class Family : Element
    {
        internal Family(Document document, string name) : base(document) { Name = name; }
    }

    public class FamilySymbol : ElementType
    {
        internal FamilySymbol(Document document, Family family, BuiltInCategory category) : base(document, category)
        {
            Family = family;
            Name = family.Name;
        }

        public Family Family { get; }
        public bool IsActive { get; private set; }

        public void Activate()
        {
            Document.CheckModifiable();
            IsActive = true;
        }
    }

    public class FamilyInstance : Element
    {
        internal FamilyInstance(Document document, FamilySymbol symbol, XYZ point, ElementId ownerViewId)
            : base(document, (BuiltInCategory)symbol.Category.Id.IntegerValue, ownerViewId) { Point = point; }
    }

    public class IndependentTag : Element
    {
        private IndependentTag(Document document, ElementId viewId, XYZ point) : base(document, null, viewId) { Point = point; }

        public LeaderEndCondition LeaderEndCondition { get; set; }

        /// <summary>
        /// The reference, leader, tag mode and orientation are ignored here, so the tag keeps only
        /// its view and point; a Revit tag stays tied to the element it tags.
        /// </summary>
        public static IndependentTag Create(Document document, ElementId ownerDBViewId, Reference referenceToTag, bool addLeader,
            TagMode tagMode, TagOrientation tagOrientation, XYZ pnt) => new IndependentTag(document, ownerDBViewId, pnt);
    }

    public static class ElementTransformUtils
    {
        /// <summary>
        /// Only Point moves here, so only point-based elements can be moved; Revit moves any
        /// movable element, including hosts with a box or curve geometry.
        /// </summary>
        public static void MoveElement(Document document, ElementId elementToMove, XYZ translation)
        {
            document.CheckModifiable();
            Element element = document.GetElement(elementToMove);
            element.Point += translation;
        }

        public static void RotateElement(Document document, ElementId elementToRotate, Line axis, double angle)
        {
            document.CheckModifiable();
            Element element = document.GetElement(elementToRotate);
            XYZ origin = axis.GetEndPoint(0);
            XYZ direction = (axis.GetEndPoint(1) - origin).Normalize();
            // As in Revit, a view-specific element turns only about an axis along its view's direction.
            if (element.OwnerViewId != null && direction.CrossProduct(((View)document.GetElement(element.OwnerViewId)).ViewDirection).GetLength() > 1e-9)
                throw new ArgumentException("The axis is not perpendicular to the plane of the element's view.");
            XYZ v = element.Point - origin;
            // Rodrigues' rotation of the point about the axis.
            element.Point = origin + v.Multiply(Math.Cos(angle)) + direction.CrossProduct(v).Multiply(Math.Sin(angle))
                + direction.Multiply(direction.DotProduct(v) * (1 - Math.Cos(angle)));
            element.Rotation += angle;
        }
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> query;
        private List<Element> result;

        /// <summary>
        /// Enumerating this collector with no filter applied gives every element here, types and
        /// views included; Revit throws when a collector with no filter is iterated.
        /// </summary>
        public FilteredElementCollector(Document document) { query = document.Elements; }

        /// <summary>What the view shows: model elements not hidden in it, and the elements placed in it.</summary>
        public FilteredElementCollector(Document document, ElementId viewId)
        {
            View view = (View)document.GetElement(viewId);
            query = document.Elements.Where(e => !(e is ElementType) && !e.IsHidden(view) && (e.OwnerViewId == null || e.OwnerViewId == viewId));
        }

        private FilteredElementCollector Where(Func<Element, bool> filter)
        {
            query = query.Where(filter);
            return this;
        }

        public FilteredElementCollector OfCategory(BuiltInCategory category) => Where(e => e.Category?.Id.IntegerValue == (int)category);
        public FilteredElementCollector OfClass(Type type) => Where(type.IsInstanceOfType);
        public FilteredElementCollector WhereElementIsElementType() => Where(e => e is ElementType);
        public FilteredElementCollector WhereElementIsNotElementType() => Where(e => !(e is ElementType));
        public ICollection<ElementId> ToElementIds() => this.Select(e => e.Id).ToList();

        // The result is taken when the collector is first enumerated.
        public IEnumerator<Element> GetEnumerator() => (result ?? (result = query.ToList())).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Transaction : IDisposable
    {
        private readonly Document document;
        internal readonly List<Element> Created = new List<Element>();

        public Transaction(Document document, string name) { this.document = document; }

        public void Start()
        {
            if (document.OpenTransaction != null)
                throw new InvalidOperationException("Another transaction is already open.");
            document.OpenTransaction = this;
        }

        public void Commit() => Close();

        /// <summary>
        /// Only the elements created in the transaction are removed here, while moves, rotations,
        /// hidden sets and activations made in it stay; a rollback in Revit undoes every change the
        /// transaction made.
        /// </summary>
        public void RollBack()
        {
            Close();
            Created.ForEach(document.Remove);
        }

        public void Dispose()
        {
            if (document.OpenTransaction == this)
                RollBack();
        }

        private void Close()
        {
            if (document.OpenTransaction != this)
                throw new InvalidOperationException("The transaction is not open.");
            document.OpenTransaction = null;
        }
    }

    /// <summary>Only groups the transactions run inside it.</summary>
    public class TransactionGroup : IDisposable
    {
        public TransactionGroup(Document document, string name) { }
        public void Start() { }
        /// <summary>
        /// Start, Assimilate and Dispose do nothing here; in Revit, Assimilate merges the
        /// transactions committed in the group into one undo step.
        /// </summary>
        public void Assimilate() { }
        public void Dispose() { }
    }

    public class Document
    {
        private readonly SortedDictionary<int, Element> elements = new SortedDictionary<int, Element>();
        private int lastId;
        internal Transaction OpenTransaction;
        internal readonly List<ElementId> OpenViews = new List<ElementId>();

        internal IEnumerable<Element> Elements => elements.Values;

        internal void CheckModifiable()
        {
            if (OpenTransaction == null)
                throw new InvalidOperationException("The model can be changed only inside an open transaction.");
        }

        internal ElementId Add(Element element)
        {
            CheckModifiable();
            elements.Add(++lastId, element);
            OpenTransaction.Created.Add(element);
            return new ElementId(lastId);
        }

        internal void Remove(Element element) => elements.Remove(element.Id.IntegerValue);

        public View ActiveView { get; internal set; }
        public Creation.Document Create => new Creation.Document(this);

        public Element GetElement(ElementId id) => id != null && elements.TryGetValue(id.IntegerValue, out Element element) ? element : null;
        public Element GetElement(Reference reference) => GetElement(reference.ElementId);

        /// <summary>Nothing in the model is derived, so there is nothing to recompute.</summary>
        public void Regenerate() { }

        /// <summary>The family file's first line names the BuiltInCategory of its one type.</summary>
        public bool LoadFamily(string filename, out Family family)
        {
            // Loading the same file twice adds a second family here; Revit returns false when the
            // family is already in the document.
            family = null;
            if (!File.Exists(filename))
                return false;
            var category = (BuiltInCategory)Enum.Parse(typeof(BuiltInCategory), File.ReadLines(filename).First().Trim());
            family = new Family(this, Path.GetFileNameWithoutExtension(filename));
            new FamilySymbol(this, family, category);
            return true;
        }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public class Document
    {
        private readonly DB.Document document;
        internal Document(DB.Document document) { this.document = document; }

        /// <summary>
        /// Neither overload checks IsActive here; Revit throws when the symbol has not been
        /// activated.
        /// </summary>
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, View specView) =>
            new FamilyInstance(document, symbol, location, specView.Id);

        /// <summary>Places a model instance; NonStructural is the only structural type there is here.</summary>
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, StructuralType structuralType) =>
            new FamilyInstance(document, symbol, location, null);
    }
}
