namespace Zallerex.Sms;

/// <summary>Validate-only response.</summary>
public sealed record ValidationResult(
    bool Valid,
    bool Sent,
    string From,
    string To,
    string Channel,
    int Segments,
    string Encoding,
    decimal EstimatedCharge,
    decimal AvailableBalance,
    bool SufficientFunds,
    bool FooterIncluded,
    bool TestMode);
