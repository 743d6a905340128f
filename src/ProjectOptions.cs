/*
 * Enumerations for project option sections and imported user-shape conflict choices.
 */
using OBLELIX.Helpers;

namespace OBLELIX;

public enum ProjectOptionSection
{
    Flowsheet,
    TagPrefix,
    Plot3D,
}

public enum UserShapeConflictAction
{
    UseExisting,
    ImportAsNew,
    ReplaceExisting,
}
