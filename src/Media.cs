/*
 * Immutable records describing media items and a draft that pairs media IDs with text.
 */
namespace Zallerex.Sms;

public sealed record MediaInfo(
    Guid Id,
    string Name,
    string ContentType,
    string Url,
    bool Expired = false,
    string Hash = "");

public sealed record MediaDraftRequest(Guid[] Media, string Text);
