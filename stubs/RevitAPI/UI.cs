// Stand-in for Autodesk's Revit API (the host program, not rebuilt): the add-in interfaces, the ribbon an add-in
// builds (recorded so a host can print it), TaskDialog (writes to the console), selection (returns what the host or
// a test queued for picking), and the command attributes and exceptions.
namespace Autodesk.Revit.DB
{
    using System.Collections;

    /// <summary>
    /// Imitates Revit's add-in surface so that commands can run with no Revit window: the ribbon
    /// classes only record what is created, the dialog prints its text, and selection reads
    /// references queued beforehand.
    /// </summary>
    public class ElementSet : IEnumerable
    {
        private readonly List<Element> _items = new();
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    /// <summary>
    /// This class offers no way to add a category, so a set stays empty, unlike Revit's
    /// CategorySet, which has Insert.
    /// </summary>
    public class CategorySet : IEnumerable
    {
        private readonly List<Category> _items = new();
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }
}

namespace Autodesk.Revit.UI
{
    using Autodesk.Revit.ApplicationServices;
    using Autodesk.Revit.DB;

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommandAvailability
    {
        bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
    }

    /// <summary>What Revit hands a command: the running application, and through it the active document.</summary>
    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; set; }
    }

    public class UIApplication
    {
        public UIApplication(Application application) { Application = application; }
        public Application Application { get; }
        public UIDocument ActiveUIDocument { get; set; }
        /// <summary>
        /// Always zero here, whereas Revit returns the handle of its main window.
        /// </summary>
        public IntPtr MainWindowHandle => IntPtr.Zero;
    }

    public class UIDocument
    {
        public UIDocument(Document document) { Document = document; }
        public Document Document { get; }
        public Selection.Selection Selection { get; } = new();
    }

    /// <summary>The application during start-up: records the ribbon tabs, panels and buttons the add-in adds.</summary>
    public class UIControlledApplication
    {
        private readonly List<string> _tabs = new();
        private readonly List<RibbonPanel> _panels = new();

        public UIControlledApplication() : this(new ControlledApplication()) { }
        internal UIControlledApplication(ControlledApplication controlledApplication) { ControlledApplication = controlledApplication; }

        public ControlledApplication ControlledApplication { get; }
        public IReadOnlyList<string> RibbonTabs => _tabs;

        public void CreateRibbonTab(string tabName)
        {
            if (_tabs.Contains(tabName)) throw new ArgumentException($"Tab '{tabName}' already exists.");
            _tabs.Add(tabName);
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!_tabs.Contains(tabName)) throw new ArgumentException($"Tab '{tabName}' does not exist.");
            var panel = new RibbonPanel(tabName, panelName);
            _panels.Add(panel);
            return panel;
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName) => _panels.Where(p => p.TabName == tabName).ToList();
    }

    public class RibbonPanel
    {
        private readonly List<RibbonItem> _items = new();

        internal RibbonPanel(string tabName, string name) { TabName = tabName; Name = name; }

        internal string TabName { get; }
        public string Name { get; }

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            RibbonItem item = itemData is PushButtonData push ? new PushButton(push) : new RibbonItem(itemData);
            _items.Add(item);
            return item;
        }

        public IList<RibbonItem> GetItems() => _items.ToList();
    }

    public class RibbonItemData
    {
        protected RibbonItemData(string name) { Name = name; }
        internal string Name { get; }
        internal string Text { get; set; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
    }

    /// <summary>A button's data; Image and LargeImage take any image object (WPF ImageSource in Revit).</summary>
    public class ButtonData : RibbonItemData
    {
        protected ButtonData(string name, string text) : base(name) { Text = text; }
        public object Image { get; set; }
        public object LargeImage { get; set; }
    }

    public class PushButtonData : ButtonData
    {
        /// <summary>
        /// The assembly name is ignored in this stub, while Revit's PushButtonData keeps it as
        /// AssemblyName to load the command class.
        /// </summary>
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
        {
            ClassName = className;
        }

        internal string ClassName { get; set; }
        public string AvailabilityClassName { get; set; }
    }

    public class RibbonItem
    {
        internal RibbonItem(RibbonItemData data)
        {
            Name = data.Name;
            ItemText = data.Text;
        }

        public string Name { get; }
        public string ItemText { get; set; }

        /// <summary>
        /// An empty body in this stub, while Revit attaches the help that F1 opens for the item.
        /// </summary>
        public void SetContextualHelp(ContextualHelp contextualHelp) { }
    }

    public class PushButton : RibbonItem
    {
        internal PushButton(PushButtonData data) : base(data)
        {
            ClassName = data.ClassName;
            AvailabilityClassName = data.AvailabilityClassName;
        }

        public string ClassName { get; }
        public string AvailabilityClassName { get; set; }
    }

    public class ContextualHelp
    {
        /// <summary>
        /// Both arguments are dropped here, while Revit's ContextualHelp keeps the help type and
        /// path.
        /// </summary>
        public ContextualHelp(ContextualHelpType helpType, string helpPath) { }
    }

    /// <summary>A message box. Show writes its texts to the console and returns the default result: DefaultButton
    /// when set, else the first of its common buttons (Ok, Yes, No, Cancel, Retry, Close).</summary>
    public class TaskDialog
    {
        private readonly List<string> _commandLinks = new();

        public TaskDialog(string title) { Title = title; }

        internal string Title { get; }
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public bool AllowCancellation { get; set; }
        public bool TitleAutoPrefix { get; set; } = true;
        public TaskDialogCommonButtons CommonButtons { get; set; }
        public TaskDialogResult DefaultButton { get; set; }

        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent) => _commandLinks.Add($"[{id}] {mainContent}");

        public TaskDialogResult Show()
        {
            Console.WriteLine($"TaskDialog: {Title}");
            foreach (var text in new[] { MainInstruction, MainContent }.Concat(_commandLinks).Where(t => !string.IsNullOrEmpty(t)))
                Console.WriteLine("  " + text.Replace("\n", "\n  "));
            if (DefaultButton != TaskDialogResult.None) return DefaultButton;
            var first = new[] { TaskDialogCommonButtons.Ok, TaskDialogCommonButtons.Yes, TaskDialogCommonButtons.No,
                TaskDialogCommonButtons.Cancel, TaskDialogCommonButtons.Retry, TaskDialogCommonButtons.Close }
                .FirstOrDefault(b => CommonButtons.HasFlag(b));
            return first == TaskDialogCommonButtons.None ? TaskDialogResult.Close : Enum.Parse<TaskDialogResult>(first.ToString());
        }

        public static TaskDialogResult Show(string title, string mainInstruction) =>
            Show(title, mainInstruction, TaskDialogCommonButtons.Close);

        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons) =>
            new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = buttons }.Show();
    }
}

namespace Autodesk.Revit.UI.Selection
{
    using Autodesk.Revit.DB;

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    /// <summary>
    /// The user's selection. Tests and the host put up picks in <see cref="Picks"/> (one reference per click);
    /// PickObject takes the next one, PickObjects takes all queued; with none queued both throw
    /// <see cref="Exceptions.OperationCanceledException"/>, as when the user presses Esc.
    /// </summary>
    public class Selection
    {
        private List<ElementId> _selected = new();

        internal Queue<Reference> Picks { get; } = new();

        public ICollection<ElementId> GetElementIds() => _selected.ToList();
        public void SetElementIds(ICollection<ElementId> elementIds) => _selected = elementIds.ToList();

        /// <summary>
        /// The object type and filter are ignored, so any queued reference is returned, while Revit
        /// lets the user pick only what the filter allows.
        /// </summary>
        public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt) =>
            Picks.Count > 0 ? Picks.Dequeue() : throw new Exceptions.OperationCanceledException("The user aborted the pick operation.");

        public IList<Reference> PickObjects(ObjectType objectType, string statusPrompt) => PickObjects(objectType, null, statusPrompt);

        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
        {
            if (Picks.Count == 0) throw new Exceptions.OperationCanceledException("The user aborted the pick operation.");
            var picked = Picks.ToList();
            Picks.Clear();
            return picked;
        }
    }
}

namespace Autodesk.Revit.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        /// <summary>
        /// The mode is discarded here, while Revit's attribute exposes it as Mode.
        /// </summary>
        public TransactionAttribute(TransactionMode mode) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class RegenerationAttribute : Attribute
    {
        public RegenerationAttribute(RegenerationOption option) { }
    }
}

namespace Autodesk.Revit.Exceptions
{
    /// <summary>Thrown when the user cancels an operation, e.g. presses Esc while picking.</summary>
    public class OperationCanceledException : Exception
    {
        internal OperationCanceledException(string message) : base(message) { }
    }
}
