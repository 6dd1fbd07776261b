namespace Zallerex.Sms;

/// <summary>
/// Body of SendAsync and ValidateAsync; a null From uses the account's first dedicated number, and Media ids make it an MMS.
/// </summary>
public sealed record MessageRequest(
    string To,
    string Text,
    string? From = null,
    Guid[]? Media = null);

/// <summary>What SendAsync returns.</summary>
public sealed record AcceptedMessage(Guid Id, string Status);

/// <summary>One stored message.</summary>
public sealed record MessageInfo(
    Guid Id,
    string From,
    string To,
    string Text,
    string Status,
    DateTime CreatedUtc);

/// <summary>
/// One page of messages, newest first; Next is the "before" cursor of the next page, null on the last.
/// </summary>
public sealed record MessagePage(MessageInfo[] Messages, string? Next);
