/*
 * Declares two enums; MatchConfidence.None is zero, so it is that enum's default value.
 */
namespace DallaTec.Data;

public enum MatchConfidence
{
    None = 0,
    Exact = 1,
    Alias = 2,
    Fuzzy = 3
}

public enum SpeakGateReason
{
    OtherGroup,
    CardOk,
    CardOnly,
    CardMiss,
    SelfOk,
    NoName
}
