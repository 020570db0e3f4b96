// Stand-in for Autodesk's Revit API (the host program, not rebuilt): FilteredElementCollector and the element
// filters it takes. A collector walks the document's elements in id order and keeps those passing every filter.
using System.Collections;

namespace Autodesk.Revit.DB;

public abstract class ElementFilter
{
    public abstract bool PassesFilter(Element element);
}

/// <summary>Elements whose bounding box meets the outline.</summary>
public class BoundingBoxIntersectsFilter : ElementFilter
{
    private readonly Outline _outline;
    public BoundingBoxIntersectsFilter(Outline outline) { _outline = outline; }

    public override bool PassesFilter(Element element)
    {
        var box = element.get_BoundingBox(null);
        return box != null && _outline.Intersects(new Outline(box.Min, box.Max), 0);
    }
}

public class ElementMulticategoryFilter : ElementFilter
{
    private readonly HashSet<long> _categories;
    public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) { _categories = categories.Select(c => (long)c).ToHashSet(); }
    public override bool PassesFilter(Element element) => element.Category != null && _categories.Contains(element.Category.Id.Value);
}

public class FilteredElementCollector : IEnumerable<Element>
{
    private readonly Document _document;
    private readonly List<Func<Element, bool>> _filters = new();

    public FilteredElementCollector(Document document) { _document = document; }

    private FilteredElementCollector Where(Func<Element, bool> filter)
    {
        _filters.Add(filter);
        return this;
    }

    public FilteredElementCollector OfClass(Type type) => Where(type.IsInstanceOfType);
    public FilteredElementCollector OfCategory(BuiltInCategory category) => OfCategoryId(new ElementId(category));
    public FilteredElementCollector OfCategoryId(ElementId categoryId) => Where(e => e.Category?.Id == categoryId);
    public FilteredElementCollector WhereElementIsNotElementType() => Where(e => e is not ElementType);
    public FilteredElementCollector WherePasses(ElementFilter filter) => Where(filter.PassesFilter);
    public int GetElementCount() => this.Count();

    /// <summary>Walks a snapshot, so callers may delete elements while they enumerate.</summary>
    public IEnumerator<Element> GetEnumerator() =>
        _document.Elements.Where(e => _filters.All(f => f(e))).ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
