// A plain stand-in for Revit's API (the user interface part): Revit cannot run here. Picks are typed
// on standard input, dialogs are written to standard output, and the ribbon and panes have no screen.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Events { internal class Placeholder { } }
namespace Autodesk.Revit.UI.Macros { internal class Placeholder { } }

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }
    public enum DockPosition { Left }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; }
    }

    public class UIApplication
    {
        /// <summary>The application that raised external events run with.</summary>
        internal static UIApplication Running;

        public UIApplication(Document document)
        {
            ActiveUIDocument = new UIDocument(document);
            Running = this;
        }

        public UIDocument ActiveUIDocument { get; }
        /// <summary>
        /// Only panes registered through RegisterDockablePane are found here, so a built-in id such
        /// as ProjectBrowser throws KeyNotFoundException; Revit also returns its built-in panes.
        /// </summary>
        public DockablePane GetDockablePane(DockablePaneId id) => DockablePane.Registered[id.Guid];
    }

    public class UIDocument
    {
        internal UIDocument(Document document)
        {
            Document = document;
            Selection = new Selection.Selection(document);
        }

        public Document Document { get; }
        public Selection.Selection Selection { get; }

        /// <summary>Setting it makes the view active, opening it where it is not open.</summary>
        public View ActiveView
        {
            get => Document.ActiveView;
            set
            {
                Document.ActiveView = value;
                if (!Document.OpenViews.Contains(value.Id))
                    Document.OpenViews.Add(value.Id);
            }
        }

        public IList<UIView> GetOpenUIViews() => Document.OpenViews.Select(id => new UIView(Document, id)).ToList();
    }

    public class UIView
    {
        private readonly Document document;
        internal UIView(Document document, ElementId viewId)
        {
            this.document = document;
            ViewId = viewId;
        }

        public ElementId ViewId { get; }
        public void Close() => document.OpenViews.Remove(ViewId);
    }

    public static class TaskDialog
    {
        /// <summary>
        /// This returns nothing here; in Revit it shows a dialog and returns the TaskDialogResult
        /// of the button pressed.
        /// </summary>
        public static void Show(string title, string mainInstruction) => Console.WriteLine($"{title}: {mainInstruction}");
    }

    public class UIControlledApplication
    {
        private readonly HashSet<string> tabs = new HashSet<string>();

        public void CreateRibbonTab(string tabName)
        {
            if (!tabs.Add(tabName))
                throw new ArgumentException($"The tab {tabName} already exists.");
        }

        /// <summary>
        /// Neither overload checks the tab or the panel name here; Revit throws when the named tab
        /// does not exist.
        /// </summary>
        public RibbonPanel CreateRibbonPanel(string tabName, string panelName) => new RibbonPanel();
        public RibbonPanel CreateRibbonPanel(string panelName) => new RibbonPanel();

        /// <summary>The provider sets the pane up at once, as in Revit.</summary>
        public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider)
        {
            provider.SetupDockablePane(new DockablePaneProviderData());
            DockablePane.Registered[id.Guid] = new DockablePane();
        }
    }

    public class RibbonPanel
    {
        public RibbonItem AddItem(PushButtonData itemData) => new PushButton();
    }

    public class RibbonItem { }

    public class PushButton : RibbonItem
    {
        public string ToolTip { get; set; }
    }

    public class PushButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) { }
        public ImageSource LargeImage { get; set; }
    }

    public class DockablePaneId
    {
        public DockablePaneId(Guid guid) { Guid = guid; }
        internal Guid Guid { get; }
    }

    public class DockablePane
    {
        internal static readonly Dictionary<Guid, DockablePane> Registered = new Dictionary<Guid, DockablePane>();
        internal bool Shown;
        public void Show() => Shown = true;
    }

    public interface IDockablePaneProvider
    {
        void SetupDockablePane(DockablePaneProviderData data);
    }

    public class DockablePaneProviderData
    {
        public FrameworkElement FrameworkElement { get; set; }
        public DockablePaneState InitialState { get; set; }
        public bool VisibleByDefault { get; set; }
    }

    public class DockablePaneState
    {
        public DockPosition DockPosition { get; set; }
        public DockablePaneId TabBehind { get; set; }
    }

    public class ExternalEvent
    {
        private readonly IExternalEventHandler handler;
        private ExternalEvent(IExternalEventHandler handler) { this.handler = handler; }

        /// <summary>
        /// Raise below runs the handler before it returns; in Revit, Raise only queues the request,
        /// returns an ExternalEventRequest, and the handler runs later, when Revit is idle.
        /// </summary>
        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);

        /// <summary>Runs the handler at once with the running application.</summary>
        public void Raise() => handler.Execute(UIApplication.Running);
    }
}

namespace Autodesk.Revit.UI.DockablePanes
{
    public static class BuiltInDockablePanes
    {
        public static DockablePaneId ProjectBrowser { get; } = new DockablePaneId(new Guid("7a1c3e52-9d04-4b6f-a8e1-2f5b6c9d0e13"));
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Element }

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    public class Selection
    {
        private readonly Document document;
        internal Selection(Document document) { this.document = document; }

        /// <summary>Lists the elements that the filter allows and reads the picked ids from a line of input.</summary>
        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
        {
            List<int> allowed = new FilteredElementCollector(document).Where(selectionFilter.AllowElement).Select(e => e.Id.IntegerValue).ToList();
            Console.WriteLine($"{statusPrompt} (ids: {string.Join(" ", allowed)}):");
            return ReadWords().Select(int.Parse).Where(allowed.Contains).Select(id => new Reference(new ElementId(id))).ToList();
        }

        public XYZ PickPoint(string statusPrompt)
        {
            Console.WriteLine($"{statusPrompt} (x y z):");
            double[] c = ReadWords().Select(w => double.Parse(w, CultureInfo.InvariantCulture)).ToArray();
            return new XYZ(c[0], c[1], c[2]);
        }

        // An empty line, or the end of input, is the user pressing Esc.
        private static string[] ReadWords()
        {
            string[] words = (Console.ReadLine() ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                throw new Exceptions.OperationCanceledException();
            return words;
        }
    }
}
