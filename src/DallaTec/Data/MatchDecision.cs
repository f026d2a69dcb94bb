/*
 * Immutable value types that carry the result of a product match and of a speak gate decision.
 * Each holds a confidence, a score and a source note, and a null note is stored as an empty
 * string.
 */
namespace DallaTec.Data;

public readonly struct ProductMatchResult
{
    public MatchConfidence Confidence { get; }
    public double Score { get; }
    public string Via { get; }
    /// <summary>
    /// Any confidence other than None counts as a match, whatever the Score is.
    /// </summary>
    public bool Same => Confidence != MatchConfidence.None;
    public ProductMatchResult(MatchConfidence confidence, double score, string via)
    {
        Confidence = confidence; Score = score; Via = via ?? "";
    }
    public override string ToString() => Confidence + " " + Score.ToString("0.000") + (Via.Length > 0 ? " " + Via : "");
}

public readonly struct SpeakDecision
{
    public bool Allow { get; }
    public SpeakGateReason Reason { get; }
    public MatchConfidence Confidence { get; }
    public double Score { get; }
    public string Via { get; }

    public SpeakDecision(bool allow, SpeakGateReason reason,
        MatchConfidence confidence = MatchConfidence.None, double score = 0, string via = "")
    {
        Allow = allow; Reason = reason; Confidence = confidence; Score = score; Via = via ?? "";
    }
}
