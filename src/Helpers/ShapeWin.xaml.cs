/*
 * Shared enumerations for licence notices, run-validation outcomes and grid editors, plus an
 * editable-row interface.
 */
namespace OBLELIX.Helpers;

public enum LicenseNoticeKind
{
    None,
    Warning,
    Error,
}

public enum RunLicenseValidationState
{
    Valid,
    Invalid,
    Unavailable,
}

public enum ShapeWinGridType
{
    Text,
    ComboBox
}

public interface IGridEditableRow { string Value { get; set; } }
