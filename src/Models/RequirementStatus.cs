/*
 * Grades one requirement check as passed, warning or failed.
 */
namespace FerramentaSuporte.Models;

public enum RequirementStatus
{
    Ok,
    Warning,
    Fail
}
