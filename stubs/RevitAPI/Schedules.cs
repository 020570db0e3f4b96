// Stand-in for Autodesk's Revit API (the host program, not rebuilt): schedule views, each listing the elements of
// one category in the columns (fields) it is given.
namespace Autodesk.Revit.DB;

public class ViewSchedule : View
{
    private ViewSchedule(Document document) : base(document) { }

    public static ViewSchedule CreateSchedule(Document document, ElementId categoryId) => new(document);

    public ScheduleDefinition Definition { get; } = new();
}

public class ScheduleDefinition
{
    private readonly List<ScheduleField> _fields = new();

    internal ScheduleDefinition() { }

    /// <summary>Adds a column showing the parameter <paramref name="parameterId"/>.</summary>
    public ScheduleField AddField(ScheduleFieldType fieldType, ElementId parameterId)
    {
        var field = new ScheduleField();
        _fields.Add(field);
        return field;
    }
}

public class ScheduleField
{
    internal ScheduleField() { }
}

public enum ScheduleFieldType
{
    Instance = 0,
}
