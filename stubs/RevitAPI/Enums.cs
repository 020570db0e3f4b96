// Stand-in for Autodesk's Revit API (the host program, not rebuilt): the enumerations RenvaRix uses. Values the
// code compares or casts as numbers keep Revit's numbers; the others are only compared by name.
namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory
    {
        OST_Rebar = -2009000,
        OST_StructuralColumns = -2001330,
        OST_StructuralFraming = -2001320,
        OST_StructuralFoundation = -2001300,
        OST_GenericModel = -2000151,
        OST_Floors = -2000032,
        OST_Walls = -2000011,
    }

    public enum BuiltInParameter
    {
        // Compared by name only.
        ALL_MODEL_INSTANCE_COMMENTS = 1,
        ALL_MODEL_MARK,
        CLEAR_COVER_BOTTOM,
        DOOR_NUMBER,
        FAMILY_BASE_LEVEL_OFFSET_PARAM,
        FAMILY_TOP_LEVEL_OFFSET_PARAM,
        FLOOR_ATTR_THICKNESS_PARAM,
        HOST_VOLUME_COMPUTED,
        REBAR_BAR_DIAMETER,
        REBAR_ELEM_LENGTH,
        REBAR_ELEM_QUANTITY_OF_BARS,
        REBAR_NUMBER,
        RIGID_TYPE_BAR_DIAMETER,
        WALL_USER_HEIGHT_PARAM,

        // Also cast from these numbers by the add-in (the partition, the rebar schedule mark, the rebar shape).
        NUMBER_PARTITION_PARAM = -1154614,
        REBAR_ELEM_SCHEDULE_MARK = -1017032,
        REBAR_SCHEDULE_MARK = REBAR_ELEM_SCHEDULE_MARK,
        REBAR_SHAPE = -1017015,
    }

    public enum StorageType { Integer, Double, String, ElementId }
    public enum ViewDetailLevel { Coarse, Medium, Fine }
    /// <summary>
    /// Revit's TransactionStatus has further values such as Pending and Error, while UndoScope here
    /// only ever holds these four.
    /// </summary>
    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed }
    public enum FailureSeverity { Warning, Error }
    public enum FailureProcessingResult { Continue, ProceedWithCommit }
    public enum DuplicateTypeAction { UseDestinationTypes }
    public enum MaterialFunctionAssignment { Structure }
    public enum UnitSystem { Metric }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural, Beam, Column, Footing }
    public enum RebarStyle { Standard, StirrupTie }
    public enum RebarHookOrientation { Left, Right }
    public enum RebarTerminationOrientation { Left, Right }
    public enum RebarFreeFormValidationResult { Success }
    public enum MultiplanarOption { IncludeOnlyPlanarCurves, IncludeAllMultiplanarCurves }
}

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public }
}

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }

    public enum TaskDialogResult { None, Ok, Cancel, Yes, No, Retry, Close, CommandLink1, CommandLink2 }
    public enum TaskDialogCommandLinkId { CommandLink1, CommandLink2 }
    public enum ContextualHelpType { Url }
}

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Element }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }
    public enum RegenerationOption { Manual }
}
