/*
 * Tests ZallerexWebhook.Verify and Parse against one fixed event body and a clock set to Unix
 * second 1000. Sign builds the signature the tests treat as valid. It is an HMAC-SHA256, keyed by
 * the secret, over the timestamp, a dot and the raw body. The result is written as uppercase hex
 * behind a v1= prefix.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace Zallerex.Sms.Tests;

public class WebhookTests
{
    static readonly byte[] Body = """{"id":"6f1c2a8e-0d4b-4f7e-9a51-3c2b1d0e9f87","apiVersion":"2025-01","type":"message.delivered","occurredUtc":"2026-12-14T10:00:00Z","data":{"messageId":"m1"}}"""u8.ToArray();
    static readonly DateTimeOffset Now = DateTimeOffset.FromUnixTimeSeconds(1000);
    static string Sign(string secret, string timestamp) => "v1=" + Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(timestamp + ".").Concat(Body).ToArray()));

    /// <summary>
    /// At now 1000 with tolerance 300, the edges 700 and 1300 pass and 699 and 1301 fail. Tolerance
    /// itself must lie between 1 and 3600. The string 1e3 fails because it is not written as a
    /// whole number, though its value is 1000.
    /// </summary>
    [Theory]
    [InlineData("700", 300, true)]
    [InlineData("1300", 300, true)]
    [InlineData("699", 300, false)]
    [InlineData("1301", 300, false)]
    [InlineData("1000", 1, true)]
    [InlineData("1000", 3600, true)]
    [InlineData("1000", 0, false)]
    [InlineData("1000", 3601, false)]
    [InlineData("1e3", 300, false)]
    public void Verify_takes_only_whole_timestamps_inside_the_window_and_tolerance_bounds(string timestamp, int tolerance, bool expected) =>
        Assert.Equal(expected, ZallerexWebhook.Verify("whsec", timestamp, Sign("whsec", timestamp), Body, Now, tolerance));

    [Fact]
    public void Verify_refuses_a_misshapen_signature_a_wrong_secret_and_a_changed_body()
    {
        var good = Sign("whsec", "1000");
        Assert.True(ZallerexWebhook.Verify("whsec", "1000", good, Body, Now));
        // The next three checks each change the signature one way: a wrong version prefix, hex cut
        // short by two characters, and a last character that is not hex.
        Assert.False(ZallerexWebhook.Verify("whsec", "1000", "v0=" + good[3..], Body, Now));
        Assert.False(ZallerexWebhook.Verify("whsec", "1000", good[..^2], Body, Now));
        Assert.False(ZallerexWebhook.Verify("whsec", "1000", good[..^1] + "g", Body, Now));
        Assert.False(ZallerexWebhook.Verify("other", "1000", good, Body, Now));
        Assert.False(ZallerexWebhook.Verify("whsec", "1000", good, [.. Body, 32], Now));
    }

    [Fact]
    public void Parse_reads_an_event_and_refuses_null()
    {
        var e = ZallerexWebhook.Parse(Body);
        Assert.Equal((Guid.Parse("6f1c2a8e-0d4b-4f7e-9a51-3c2b1d0e9f87"), "2025-01", "message.delivered", new DateTime(2026, 12, 14, 10, 0, 0, DateTimeKind.Utc)), (e.Id, e.ApiVersion, e.Type, e.OccurredUtc));
        Assert.Equal("m1", e.Data.GetProperty("messageId").GetString());
        Assert.Throws<JsonException>(() => ZallerexWebhook.Parse("null"u8.ToArray()));
    }
}
