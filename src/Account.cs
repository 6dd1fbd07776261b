/*
 * Immutable records holding account balance and flags, plus dedicated numbers with their monthly
 * fees.
 */
namespace Zallerex.Sms;

public sealed record AccountInfo(
    decimal Balance,
    bool TenDlcApproved,
    bool TestMode,
    string TestDestination);

public sealed record DedicatedNumber(string Number, decimal MonthlyFee);

public sealed record NumberList(DedicatedNumber[] Numbers);
