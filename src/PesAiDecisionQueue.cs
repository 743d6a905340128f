/*
 * Holds data for one AI decision: a record for each answer option, and a mutable class with the
 * question, its options, the chosen answer and the reported result. Construction assigns a
 * 32-hex-digit GUID Id and the UTC creation time.
 */
#nullable enable

namespace OBLELIX;

internal sealed record PesAiDecisionOption(string Id, string Label, string Value);

internal sealed class PesAiDecision
{
    internal string Id = Guid.NewGuid().ToString("N");
    internal string ControlId = "";
    internal string Revision = "";
    internal string Document = "";
    internal string Target = "";
    internal string Question = "";
    internal string Reason = "";
    /// <summary>
    /// Starts as an empty array rather than null, so Options can be enumerated without a null
    /// check.
    /// </summary>
    internal PesAiDecisionOption[] Options = Array.Empty<PesAiDecisionOption>();
    internal string RecommendedId = "";
    internal bool AllowCustom;
    internal string CustomLabel = "";
    internal DateTime CreatedUtc = DateTime.UtcNow;
    internal DateTime? AnsweredUtc;
    /// <summary>
    /// State starts as "pending" and Result as "not_reported", while AnsweredUtc and ResultUtc stay
    /// null until assigned.
    /// </summary>
    internal string State = "pending";
    internal string Source = "";
    internal string SelectedId = "";
    internal string SelectedLabel = "";
    internal string SelectedValue = "";
    internal long Deadline;
    internal string Result = "not_reported";
    internal string ResultDetails = "";
    internal DateTime? ResultUtc;
}
