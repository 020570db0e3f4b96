// Stand-in for Autodesk's Revit API (the host program, not rebuilt): extensible storage. Schemas live for the
// session (as in Revit); entities hold field values and are attached to elements with Element.SetEntity.
namespace Autodesk.Revit.DB.ExtensibleStorage;

public class Schema
{
    private static readonly List<Schema> Registered = new();

    internal Schema(Guid guid, string schemaName, IEnumerable<string> fieldNames)
    {
        GUID = guid;
        SchemaName = schemaName;
        FieldNames = fieldNames.ToList();
        Registered.Add(this);
    }

    internal Guid GUID { get; }
    public string SchemaName { get; }
    internal List<string> FieldNames { get; }

    public static Schema Lookup(Guid guid) => Registered.FirstOrDefault(s => s.GUID == guid);
    public static IList<Schema> ListSchemas() => Registered.ToList();
}

public class SchemaBuilder
{
    private readonly Guid _guid;
    private readonly List<string> _fields = new();
    private string _name = string.Empty;

    public SchemaBuilder(Guid guid) { _guid = guid; }

    public SchemaBuilder SetSchemaName(string name) { _name = name; return this; }
    public SchemaBuilder SetReadAccessLevel(AccessLevel accessLevel) => this;
    public SchemaBuilder SetWriteAccessLevel(AccessLevel accessLevel) => this;

    public FieldBuilder AddSimpleField(string fieldName, Type fieldType)
    {
        _fields.Add(fieldName);
        return new FieldBuilder();
    }

    /// <summary>Registers the schema; a GUID can be registered once per session.</summary>
    public Schema Finish() =>
        Schema.Lookup(_guid) != null
            ? throw new InvalidOperationException($"A schema with GUID {_guid} already exists.")
            : new Schema(_guid, _name, _fields);
}

public class FieldBuilder
{
    internal FieldBuilder() { }
}

public class Entity
{
    private readonly Dictionary<string, object> _values = new();

    /// <summary>An invalid entity (what GetEntity returns when the element holds none of the schema).</summary>
    internal Entity() { }
    public Entity(Schema schema) { Schema = schema; }

    internal Schema Schema { get; }
    public bool IsValid() => Schema != null;

    public void Set<FieldType>(string fieldName, FieldType value)
    {
        if (Schema == null || !Schema.FieldNames.Contains(fieldName))
            throw new ArgumentException($"The schema has no field '{fieldName}'.");
        _values[fieldName] = value;
    }

    public FieldType Get<FieldType>(string fieldName) =>
        _values.TryGetValue(fieldName, out var v) ? (FieldType)v : default;
}

public class DataStorage : Element
{
    private DataStorage(Document document) : base(document) { }
    public static DataStorage Create(Document document) => new(document);
}
