// Stand-in for Autodesk's Revit API (the host program, not rebuilt): element ids, elements, their
// categories, parameters and locations. Each element registers itself with its document when made.
namespace Autodesk.Revit.DB;

public class ElementId : IEquatable<ElementId>
{
    internal ElementId(long id) { Value = id; }
    public ElementId(int id) { Value = id; }
    public ElementId(BuiltInCategory category) { Value = (long)category; }
    public ElementId(BuiltInParameter parameterId) { Value = (long)parameterId; }

    public long Value { get; }
    public static ElementId InvalidElementId => new(-1L);

    public bool Equals(ElementId other) => other is not null && other.Value == Value;
    public override bool Equals(object obj) => obj is ElementId id && Equals(id);
    public override int GetHashCode() => Value.GetHashCode();
    public override string ToString() => Value.ToString();
    public static bool operator ==(ElementId left, ElementId right) => left is null ? right is null : left.Equals(right);
    public static bool operator !=(ElementId left, ElementId right) => !(left == right);
}

public class Category
{
    private static readonly Dictionary<BuiltInCategory, string> Names = new()
    {
        [BuiltInCategory.OST_StructuralColumns] = "Structural Columns",
        [BuiltInCategory.OST_StructuralFraming] = "Structural Framing",
        [BuiltInCategory.OST_StructuralFoundation] = "Structural Foundations",
        [BuiltInCategory.OST_Walls] = "Walls",
        [BuiltInCategory.OST_Floors] = "Floors",
        [BuiltInCategory.OST_Rebar] = "Structural Rebar",
        [BuiltInCategory.OST_GenericModel] = "Generic Models",
    };

    internal Category(BuiltInCategory category)
    {
        Id = new ElementId(category);
        // Names come from this fixed English table, and any category not listed throws
        // KeyNotFoundException. Revit's category names follow the language Revit runs in.
        Name = Names[category];
    }

    public ElementId Id { get; }
    public string Name { get; }
}

public class Definition
{
    internal Definition(string name) { Name = name; }
    public string Name { get; }
}

/// <summary>
/// A named value of an element. Most hold their own value; a few (bar diameter, rebar shape) read and write
/// a property of their element.
/// </summary>
public class Parameter
{
    private object _value;
    private readonly Func<Element, object> _get;
    private readonly Action<Element, object> _set;

    public Parameter(string name, StorageType storageType, object value = null, BuiltInParameter? builtInParameter = null, bool isReadOnly = false)
    {
        Definition = new Definition(name);
        StorageType = storageType;
        _value = value;
        BuiltInParameter = builtInParameter;
        IsReadOnly = isReadOnly;
    }

    internal Parameter(string name, StorageType storageType, BuiltInParameter builtInParameter,
        Func<Element, object> get, Action<Element, object> set)
        : this(name, storageType, null, builtInParameter, set == null)
    {
        _get = get;
        _set = set;
    }

    internal Element Owner { get; set; }
    internal BuiltInParameter? BuiltInParameter { get; }
    private object Value => _get != null ? _get(Owner) : _value;

    public Definition Definition { get; }
    public StorageType StorageType { get; }
    public bool IsReadOnly { get; }
    public bool HasValue => Value != null;
    public ElementId Id => BuiltInParameter.HasValue ? new ElementId((long)BuiltInParameter.Value) : ElementId.InvalidElementId;

    public double AsDouble() => Value is double d ? d : 0.0;
    public int AsInteger() => Value is int i ? i : 0;
    public ElementId AsElementId() => Value as ElementId ?? ElementId.InvalidElementId;
    public string AsString() => StorageType == StorageType.String ? Value as string : null;
    /// <summary>
    /// A double comes out as the stored internal value with up to three decimals and no unit, so
    /// 0.65617 gives "0.656". Revit formats it in the document's display units.
    /// </summary>
    public string AsValueString() => Value switch
    {
        null => null,
        double d => d.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
        _ => Value.ToString()
    };

    public bool Set(double value) => Store(StorageType.Double, value);
    public bool Set(string value) => Store(StorageType.String, value);
    public bool Set(ElementId value) => Store(StorageType.ElementId, value);

    private bool Store(StorageType type, object value)
    {
        // No open transaction is needed to change a value here. Revit throws when a document is
        // modified outside a transaction.
        if (IsReadOnly || type != StorageType) return false;
        if (_set != null) _set(Owner, value);
        else _value = value;
        return true;
    }

    internal Parameter CopyFor(Element owner)
    {
        var copy = (Parameter)MemberwiseClone();
        copy.Owner = owner;
        return copy;
    }
}

public class ParameterSet : System.Collections.IEnumerable
{
    private readonly List<Parameter> _items;
    internal ParameterSet(IEnumerable<Parameter> parameters) { _items = parameters.ToList(); }
    public System.Collections.IEnumerator GetEnumerator() => _items.GetEnumerator();
}

public class Element
{
    private List<Parameter> _parameters = new();
    private BoundingBoxXYZ _boundingBox;
    private GeometryElement _geometry;
    private Dictionary<Guid, ExtensibleStorage.Entity> _entities = new();

    /// <summary>Makes the element and adds it to <paramref name="document"/>, which gives it its id.</summary>
    internal Element(Document document)
    {
        Document = document;
        Id = document.AddElement(this);
        AddParameter(new Parameter("Mark", StorageType.String, null, BuiltInParameter.ALL_MODEL_MARK));
        AddParameter(new Parameter("Comments", StorageType.String, null, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS));
    }

    public Document Document { get; private set; }
    public ElementId Id { get; private set; }
    public string Name { get; set; } = string.Empty;
    public Category Category { get; set; }
    public ElementId LevelId { get; set; } = ElementId.InvalidElementId;
    public Location Location { get; set; }
    public ParameterSet Parameters => new(_parameters);

    public virtual ElementId GetTypeId() => ElementId.InvalidElementId;
    /// <summary>
    /// The view is ignored, and the box is only what SetBoundingBox stored, which is null until
    /// then. Revit works the box out from the element's geometry.
    /// </summary>
    public BoundingBoxXYZ get_BoundingBox(View view) => _boundingBox;
    public void SetBoundingBox(BoundingBoxXYZ boundingBox) => _boundingBox = boundingBox;
    /// <summary>
    /// The options are ignored too, and the geometry is only what SetGeometry stored.
    /// </summary>
    public GeometryElement get_Geometry(Options options) => _geometry;
    public void SetGeometry(GeometryElement geometry) => _geometry = geometry;

    public Parameter get_Parameter(BuiltInParameter parameterId) => _parameters.FirstOrDefault(p => p.BuiltInParameter == parameterId);
    public Parameter LookupParameter(string name) => _parameters.FirstOrDefault(p => p.Definition.Name == name);

    /// <summary>Adds a parameter (or replaces the one with the same built-in id or name) and returns it.</summary>
    public Parameter AddParameter(Parameter parameter)
    {
        _parameters.RemoveAll(p => parameter.BuiltInParameter.HasValue
            ? p.BuiltInParameter == parameter.BuiltInParameter
            : p.Definition.Name == parameter.Definition.Name);
        parameter.Owner = this;
        _parameters.Add(parameter);
        return parameter;
    }

    public void SetEntity(ExtensibleStorage.Entity entity) => _entities[entity.Schema.GUID] = entity;
    public ExtensibleStorage.Entity GetEntity(ExtensibleStorage.Schema schema) =>
        _entities.TryGetValue(schema.GUID, out var e) ? e : new ExtensibleStorage.Entity();

    /// <summary>Moves the element's location and bounding box by <paramref name="transform"/> (a rigid move); its geometry stays as given.</summary>
    internal virtual void ApplyTransform(Transform transform)
    {
        if (Location is LocationPoint lp)
        {
            double turn = transform.BasisX.Z == 0 && transform.BasisY.Z == 0 ? Math.Atan2(transform.BasisX.Y, transform.BasisX.X) : 0;
            Location = new LocationPoint(transform.OfPoint(lp.Point), lp.Rotation + turn);
        }
        else if (Location is LocationCurve lc) Location = new LocationCurve(lc.Curve.CreateTransformed(transform));
        if (_boundingBox != null)
        {
            var corners = (from x in new[] { _boundingBox.Min.X, _boundingBox.Max.X }
                           from y in new[] { _boundingBox.Min.Y, _boundingBox.Max.Y }
                           from z in new[] { _boundingBox.Min.Z, _boundingBox.Max.Z }
                           select transform.OfPoint(new XYZ(x, y, z))).ToList();
            _boundingBox = new BoundingBoxXYZ
            {
                Min = new XYZ(corners.Min(c => c.X), corners.Min(c => c.Y), corners.Min(c => c.Z)),
                Max = new XYZ(corners.Max(c => c.X), corners.Max(c => c.Y), corners.Max(c => c.Z))
            };
        }
    }

    /// <summary>A copy of this element added to <paramref name="destination"/> under a new id.</summary>
    internal Element CopyTo(Document destination)
    {
        var copy = (Element)MemberwiseClone();
        copy.Document = destination;
        copy._parameters = _parameters.Select(p => p.CopyFor(copy)).ToList();
        copy._entities = new Dictionary<Guid, ExtensibleStorage.Entity>(_entities);
        copy.Id = destination.AddElement(copy);
        return copy;
    }
}

public class ElementType : Element
{
    internal ElementType(Document document) : base(document) { }
}

public class View : Element
{
    internal View(Document document) : base(document) { }
}

public class Level : Element
{
    public Level(Document document, string name, double elevation) : base(document)
    {
        Name = name;
        Elevation = elevation;
    }

    public double Elevation { get; }
}

public class Material : Element
{
    internal Material(Document document, string name, string materialClass = "") : base(document)
    {
        Name = name;
        MaterialClass = materialClass;
    }

    public string MaterialClass { get; }
}

/// <summary>A loaded family; like Revit's, the family element has no category of its own (its symbols do).</summary>
public class Family : Element
{
    public Family(Document document, string name, BuiltInCategory category) : base(document)
    {
        Name = name;
        FamilyCategory = new Category(category);
    }

    internal Category FamilyCategory { get; }
}

public class FamilySymbol : ElementType
{
    public FamilySymbol(Document document, Family family, string name) : base(document)
    {
        Family = family;
        Name = name;
        Category = family.FamilyCategory;
    }

    public Family Family { get; }
    public string FamilyName => Family.Name;
}

/// <summary>A placed family (column, beam, footing…); takes its category from its symbol.</summary>
public class FamilyInstance : Element
{
    public FamilyInstance(Document document, FamilySymbol symbol, Structure.StructuralType structuralType) : base(document)
    {
        Symbol = symbol;
        StructuralType = structuralType;
        Name = symbol.Name;
        Category = symbol.Category;
    }

    public FamilySymbol Symbol { get; }
    public Structure.StructuralType StructuralType { get; }
    /// <summary>The element the instance is placed in (a door or window: its wall); null when it has none.</summary>
    public Element Host { get; set; }
    public override ElementId GetTypeId() => Symbol.Id;

    /// <summary>Placement: at the location point, turned by its rotation about Z; along the location curve; else identity.</summary>
    public Transform GetTransform()
    {
        if (Location is LocationPoint lp)
        {
            var t = Transform.CreateRotation(XYZ.BasisZ, lp.Rotation);
            t.Origin = lp.Point;
            return t;
        }
        if (Location is LocationCurve lc)
        {
            XYZ x = (lc.Curve.GetEndPoint(1) - lc.Curve.GetEndPoint(0)).Normalize();
            XYZ y = XYZ.BasisZ.CrossProduct(x);
            if (y.IsZeroLength()) y = XYZ.BasisY;
            y = y.Normalize();
            return new Transform { Origin = lc.Curve.GetEndPoint(0), BasisX = x, BasisY = y, BasisZ = x.CrossProduct(y) };
        }
        return Transform.Identity;
    }
}

public class WallType : ElementType
{
    public WallType(Document document, string name, double width) : base(document)
    {
        Name = name;
        Width = width;
    }

    public double Width { get; }
    /// <summary>
    /// For a basic wall type, Revit returns its layer structure here.
    /// </summary>
    public CompoundStructure GetCompoundStructure() => null;   // walls made here have no layers
}

public class Wall : Element
{
    public Wall(Document document, WallType wallType) : base(document)
    {
        WallType = wallType;
        Category = new Category(BuiltInCategory.OST_Walls);
    }

    public WallType WallType { get; }
    public double Width => WallType.Width;
    public override ElementId GetTypeId() => WallType.Id;

    /// <summary>The family instances hosted by the wall (doors, windows, openings); the flags are not looked at.</summary>
    public IList<ElementId> FindInserts(bool addRectOpenings, bool includeShadows, bool includeEmbeddedWalls, bool includeSharedEmbeddedInserts) =>
        Document.Elements.OfType<FamilyInstance>().Where(f => f.Host?.Id == Id).Select(f => f.Id).ToList();
}

public class FloorType : ElementType
{
    public FloorType(Document document, string name) : base(document) { Name = name; }
}

/// <summary>A floor or slab (category Floors unless set otherwise, e.g. to a structural foundation slab).</summary>
public class Floor : Element
{
    public Floor(Document document, FloorType floorType) : base(document)
    {
        FloorType = floorType;
        Category = new Category(BuiltInCategory.OST_Floors);
    }

    public FloorType FloorType { get; }
    public override ElementId GetTypeId() => FloorType.Id;
}

/// <summary>A wall foundation (strip footing) under the wall it carries (category Structural Foundations).</summary>
public class WallFoundation : Element
{
    /// <summary>
    /// The wall id is not kept, unlike Revit's WallFoundation, which reports the wall it carries
    /// through WallId.
    /// </summary>
    public WallFoundation(Document document, ElementId wallId) : base(document)
    {
        Category = new Category(BuiltInCategory.OST_StructuralFoundation);
    }
}

public class CompoundStructureLayer
{
    internal CompoundStructureLayer(double width, MaterialFunctionAssignment function, ElementId materialId)
    {
        Width = width; Function = function; MaterialId = materialId;
    }

    public double Width { get; }
    public MaterialFunctionAssignment Function { get; }
    public ElementId MaterialId { get; }
}

public class CompoundStructure
{
    private readonly List<CompoundStructureLayer> _layers;
    private CompoundStructure(IEnumerable<CompoundStructureLayer> layers) { _layers = layers.ToList(); }
    public IList<CompoundStructureLayer> GetLayers() => _layers.ToList();
}

public abstract class Location { }

public class LocationPoint : Location
{
    public LocationPoint(XYZ point, double rotation = 0) { Point = point; Rotation = rotation; }
    public XYZ Point { get; }
    /// <summary>Turn about Z, radians.</summary>
    public double Rotation { get; }
}

public class LocationCurve : Location
{
    public LocationCurve(Curve curve) { Curve = curve; }
    public Curve Curve { get; }
}

public class Reference
{
    internal Reference(Element element) { ElementId = element.Id; }
    public ElementId ElementId { get; }
}
