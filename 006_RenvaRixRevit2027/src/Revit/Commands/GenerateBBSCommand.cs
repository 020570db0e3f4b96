using Autodesk.Revit.DB;

namespace RenvaRix.Revit.Commands;

public class GenerateBBSCommand
{
    /// <summary>
    /// Numbering partition of the rebar placed in one host: the host's Mark, or
    /// "&lt;Category&gt;-&lt;Id&gt;" when it has none. Empty when the host is not in the model.
    /// </summary>
    public static string BuildElementPartitionIdentity(Document doc, ElementId hostId)
    {
        var host = doc.GetElement(hostId);
        if (host == null) return string.Empty;
        var mark = host.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString();
        return string.IsNullOrWhiteSpace(mark) ? $"{host.Category?.Name ?? "Element"}-{hostId}" : mark;
    }
}
