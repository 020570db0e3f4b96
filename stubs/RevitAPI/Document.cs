// Stand-in for Autodesk's Revit API (the host program, not rebuilt): the document that holds the elements,
// transactions (a roll-back removes the elements added and restores the ones deleted since its start),
// failure handling, copying/moving elements, and the application that opens documents.
using System.Globalization;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB
{
    public class Document
    {
        private readonly SortedDictionary<long, Element> _elements = new();
        private readonly List<(Element Element, bool Added)> _journal = new();
        private long _nextId = 1;
        private int _openScopes;

        /// <summary>An empty project document of a fresh application.</summary>
        public Document(string title = "Project1") : this(new Application(), title) { }

        internal Document(Application application, string title)
        {
            Application = application;
            Title = title;
        }

        public Application Application { get; }
        public string Title { get; private set; }
        /// <summary>The file the document was opened from or saved to; empty until then.</summary>
        public string PathName { get; private set; } = string.Empty;
        /// <summary>
        /// Both flags are fixed to false here, whereas Revit reports true for a family document and
        /// for a document opened read-only.
        /// </summary>
        public bool IsFamilyDocument => false;
        public bool IsReadOnly => false;

        internal IEnumerable<Element> Elements => _elements.Values;

        internal ElementId AddElement(Element element)
        {
            var id = new ElementId(_nextId++);
            _elements[id.Value] = element;
            if (_openScopes > 0) _journal.Add((element, true));
            return id;
        }

        public Element GetElement(ElementId id) => id != null && _elements.TryGetValue(id.Value, out var e) ? e : null;

        /// <summary>
        /// Removes only the one element and returns only its id, whereas Revit also deletes the
        /// elements that depend on it and returns all of their ids.
        /// </summary>
        public ICollection<ElementId> Delete(ElementId elementId)
        {
            if (!_elements.Remove(elementId.Value, out var e))
                throw new ArgumentException($"Element {elementId} is not in the document.");
            if (_openScopes > 0) _journal.Add((e, false));
            return new List<ElementId> { elementId };
        }

        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds) =>
            elementIds.Where(id => _elements.ContainsKey(id.Value)).SelectMany(Delete).ToList();

        /// <summary>
        /// Does nothing here, whereas Revit brings the model up to date after changes made in a
        /// transaction.
        /// </summary>
        public void Regenerate() { }

        /// <summary>
        /// Does nothing and returns true whatever saveModified is, whereas Revit closes the
        /// document and saves it when asked.
        /// </summary>
        public bool Close(bool saveModified) => true;

        public void SaveAs(string filepath) => SaveAs(filepath, new SaveAsOptions());

        /// <summary>Writes the document to <paramref name="filepath"/>: one line per element (class, name and, for
        /// rebar bar/hook types and shapes, what <see cref="Application.OpenDocumentFile"/> needs to make them again).
        /// As Revit, refuses an existing file unless the options allow overwriting it.</summary>
        public void SaveAs(string filepath, SaveAsOptions options)
        {
            if (File.Exists(filepath) && !options.OverwriteExistingFile)
                throw new ArgumentException("The file already exists.", nameof(filepath));
            var inv = CultureInfo.InvariantCulture;
            File.WriteAllLines(filepath, Elements.Select(e => e switch
            {
                RebarShape s => $"RebarShape\t{s.Name}\t{s.RebarStyle}",
                RebarBarType b => string.Format(inv, "RebarBarType\t{0}\t{1}", b.Name, b.BarNominalDiameter),
                RebarHookType h => string.Format(inv, "RebarHookType\t{0}\t{1}\t{2}", h.Name, h.HookAngle, h.StraightLineMultiplier),
                _ => $"{e.GetType().Name}\t{e.Name}"
            }));
            PathName = filepath;
            Title = Path.GetFileNameWithoutExtension(filepath);
        }

        /// <summary>
        /// Recreates only rebar shapes, bar types and hook types from the saved lines and skips
        /// every other line, so other elements are not restored, unlike opening a real model.
        /// </summary>
        internal static Document Load(Application application, string filepath)
        {
            var doc = new Document(application, Path.GetFileNameWithoutExtension(filepath)) { PathName = filepath };
            var inv = CultureInfo.InvariantCulture;
            foreach (var f in File.ReadAllLines(filepath).Select(l => l.Split('\t')))
            {
                switch (f[0])
                {
                    case "RebarShape": new RebarShape(doc) { Name = f[1], RebarStyle = Enum.Parse<RebarStyle>(f[2]) }; break;
                    case "RebarBarType":
                        var bar = RebarBarType.Create(doc);
                        bar.Name = f[1];
                        bar.BarNominalDiameter = double.Parse(f[2], inv);
                        break;
                    case "RebarHookType": RebarHookType.Create(doc, double.Parse(f[2], inv), double.Parse(f[3], inv)).Name = f[1]; break;
                }
            }
            return doc;
        }

        internal int BeginScope()
        {
            _openScopes++;
            return _journal.Count;
        }

        internal void EndScope()
        {
            if (--_openScopes == 0) _journal.Clear();
        }

        internal void UndoTo(int mark)
        {
            for (int i = _journal.Count - 1; i >= mark; i--)
            {
                var (e, added) = _journal[i];
                if (added) _elements.Remove(e.Id.Value);
                else _elements[e.Id.Value] = e;
            }
            _journal.RemoveRange(mark, _journal.Count - mark);
        }
    }

    /// <summary>What Transaction and TransactionGroup share: start, commit, roll back.</summary>
    internal sealed class UndoScope
    {
        private readonly Document _document;
        private int _mark;

        internal UndoScope(Document document) { _document = document; }

        internal TransactionStatus Status { get; private set; } = TransactionStatus.Uninitialized;

        internal TransactionStatus Start()
        {
            if (Status == TransactionStatus.Started) throw new InvalidOperationException("It has already been started.");
            _mark = _document.BeginScope();
            return Status = TransactionStatus.Started;
        }

        internal TransactionStatus End(bool commit)
        {
            if (Status != TransactionStatus.Started) throw new InvalidOperationException("It has not been started.");
            if (!commit) _document.UndoTo(_mark);
            _document.EndScope();
            return Status = commit ? TransactionStatus.Committed : TransactionStatus.RolledBack;
        }
    }

    public class Transaction : IDisposable
    {
        private readonly UndoScope _scope;
        private FailureHandlingOptions _options = new();

        /// <summary>
        /// The name is dropped, whereas in Revit it is the name the transaction shows in the undo
        /// list.
        /// </summary>
        public Transaction(Document document, string name) { _scope = new UndoScope(document); }

        public TransactionStatus Start() => _scope.Start();
        public TransactionStatus Commit() => _scope.End(true);
        public TransactionStatus RollBack() => _scope.End(false);
        public TransactionStatus GetStatus() => _scope.Status;
        public FailureHandlingOptions GetFailureHandlingOptions() => _options;
        public void SetFailureHandlingOptions(FailureHandlingOptions options) => _options = options;

        /// <summary>A transaction left open is rolled back, as Revit does.</summary>
        public void Dispose()
        {
            if (GetStatus() == TransactionStatus.Started) RollBack();
        }
    }

    public class TransactionGroup : IDisposable
    {
        private readonly UndoScope _scope;

        public TransactionGroup(Document document, string name) { _scope = new UndoScope(document); }

        public TransactionStatus Start() => _scope.Start();
        /// <summary>Commits, merging the group's transactions into one.</summary>
        public TransactionStatus Assimilate() => _scope.End(true);
        internal TransactionStatus RollBack() => _scope.End(false);
        internal TransactionStatus GetStatus() => _scope.Status;

        public void Dispose()
        {
            if (GetStatus() == TransactionStatus.Started) RollBack();
        }
    }

    /// <summary>The stand-in's transactions post no failures, so the options are taken and nothing reads them.</summary>
    public class FailureHandlingOptions
    {
        public FailureHandlingOptions SetClearAfterRollback(bool clearAfterRollback) => this;
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) => this;
    }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public class FailureMessageAccessor
    {
        private readonly string _description;
        private readonly FailureSeverity _severity;
        private readonly ICollection<ElementId> _failingElementIds;

        internal FailureMessageAccessor(string description, FailureSeverity severity, ICollection<ElementId> failingElementIds)
        {
            _description = description;
            _severity = severity;
            _failingElementIds = failingElementIds;
        }

        public string GetDescriptionText() => _description;
        public FailureSeverity GetSeverity() => _severity;
        public ICollection<ElementId> GetFailingElementIds() => _failingElementIds.ToList();
    }

    /// <summary>The failures a transaction posted, as a failures preprocessor sees them.</summary>
    public class FailuresAccessor
    {
        private readonly Document _document;
        private readonly List<FailureMessageAccessor> _messages;

        internal FailuresAccessor(Document document, IEnumerable<FailureMessageAccessor> messages)
        {
            _document = document;
            _messages = messages.ToList();
        }

        public IList<FailureMessageAccessor> GetFailureMessages() => _messages.ToList();
        public void DeleteWarning(FailureMessageAccessor message) => _messages.Remove(message);
        public void DeleteElements(IList<ElementId> idsToDelete) => _document.Delete(idsToDelete);
    }

    public interface IDuplicateTypeNamesHandler
    {
        DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args);
    }

    public class DuplicateTypeNamesHandlerArgs
    {
        internal DuplicateTypeNamesHandlerArgs() { }
    }

    public class CopyPasteOptions
    {
        internal IDuplicateTypeNamesHandler Handler { get; private set; }
        public void SetDuplicateTypeNamesHandler(IDuplicateTypeNamesHandler handler) => Handler = handler;
    }

    public static class ElementTransformUtils
    {
        /// <summary>Copies the elements into <paramref name="destinationDocument"/> and returns the new ids in the same
        /// order. A type whose class and name the destination already holds maps to the destination's type when the
        /// handler answers UseDestinationTypes.</summary>
        public static ICollection<ElementId> CopyElements(Document sourceDocument, ICollection<ElementId> elementsToCopy,
            Document destinationDocument, Transform transform, CopyPasteOptions options)
        {
            var result = new List<ElementId>();
            bool? useDestination = null;
            foreach (var source in elementsToCopy.Select(sourceDocument.GetElement).Where(e => e != null))
            {
                var same = source is ElementType
                    ? destinationDocument.Elements.FirstOrDefault(d => d.GetType() == source.GetType() && d.Name == source.Name)
                    : null;
                if (same != null && options?.Handler != null)
                    useDestination ??= options.Handler.OnDuplicateTypeNamesFound(new DuplicateTypeNamesHandlerArgs()) == DuplicateTypeAction.UseDestinationTypes;
                if (same != null && useDestination == true)
                {
                    result.Add(same.Id);
                    continue;
                }
                var copy = source.CopyTo(destinationDocument);
                if (transform != null && !transform.IsIdentity) copy.ApplyTransform(transform);
                result.Add(copy.Id);
            }
            return result;
        }

        public static void MoveElement(Document document, ElementId elementToMove, XYZ translation) =>
            document.GetElement(elementToMove).ApplyTransform(Transform.CreateTranslation(translation));

        public static void RotateElements(Document document, ICollection<ElementId> elementsToRotate, Line axis, double angle)
        {
            var rotation = Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin);
            foreach (var id in elementsToRotate) document.GetElement(id).ApplyTransform(rotation);
        }
    }

    public class ModelPath
    {
        internal ModelPath(string path) { Path = path; }
        internal string Path { get; }
    }

    public static class ModelPathUtils
    {
        public static ModelPath ConvertUserVisiblePathToModelPath(string strPath) => new(strPath);
    }

    public class OpenOptions { }

    public class SaveAsOptions
    {
        public bool OverwriteExistingFile { get; set; }
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class DocumentOpenedEventArgs : EventArgs
    {
        internal DocumentOpenedEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Events;

    public class Application
    {
        /// <summary>
        /// Fixed strings here, whereas Revit reports the version of the program that is running.
        /// </summary>
        public string VersionNumber => "2027";
        public string VersionName => "Autodesk Revit 2027";

        /// <summary>
        /// The unit system is ignored, whereas Revit makes the new project in the unit system it is
        /// given.
        /// </summary>
        public Document NewProjectDocument(UnitSystem unitSystem) => new(this, "Project1");

        /// <summary>Opens a file written by <see cref="Document.SaveAs"/>.</summary>
        public Document OpenDocumentFile(ModelPath modelPath, OpenOptions openOptions) => Document.Load(this, modelPath.Path);
    }

    /// <summary>The application as an add-in sees it during start-up.</summary>
    public class ControlledApplication
    {
        public string VersionNumber => "2027";

        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened;

        /// <summary>What Revit does after it opens a document: tells every DocumentOpened handler.</summary>
        public void RaiseDocumentOpened(Document document) => DocumentOpened?.Invoke(this, new DocumentOpenedEventArgs(document));
    }
}
