/*
 * Runs ZallerexClient against an in-memory test server built by WebApplicationFactory, covering
 * validation, repeated sends, reads, paging, media upload and size limits, and how failed
 * responses become exceptions. xUnit builds a new instance for each test, so every test starts
 * with its own server and client, and Dispose releases both. Where a test needs a fixed status and
 * body, the Answer handler stands in for the server. It can also record each request's query
 * string, so the exact URL the client built can be asserted.
 */
using System.Net;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Mvc.Testing;
namespace Zallerex.Sms.Tests;

public class HttpTests : IDisposable
{
    readonly WebApplicationFactory<Program> server = new();
    readonly ZallerexClient client;
    readonly MessageRequest hello = new("+15557654321", "Hello");
    /// <summary>
    /// The server's handler carries requests in memory without a socket, and Connect pairs it with
    /// a live key and a localhost base.
    /// </summary>
    public HttpTests() => client = Connect(server.Server.CreateHandler());
    public void Dispose() { client.Dispose(); server.Dispose(); }
    static ZallerexClient Connect(HttpMessageHandler handler) => new("np_live_local", new HttpClient(handler), "https://localhost/api/v1/");

    sealed class Answer(HttpStatusCode status, string body, List<string>? queries = null) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken _)
        {
            queries?.Add(request.RequestUri!.Query);
            // Every canned reply carries request id req-1, so the error test can check that it is
            // copied into the exception.
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body), Headers = { { "X-Request-Id", "req-1" } } });
        }
    }

    [Fact]
    public async Task Validate_computes_the_result_from_the_request_and_account()
    {
        // The expected record pairs the seeded number +15550100001 with the recipient as a
        // one-part GSM-7 sms at 0.01 against a balance of 10.
        Assert.Equal(new ValidationResult(true, false, "+15550100001", "+15557654321", "sms", 1, "GSM-7", 0.01m, 10m, true, true, false), await client.ValidateAsync(hello));
    }

    [Fact]
    public async Task Send_twice_with_one_key_gives_one_message_and_one_charge()
    {
        var first = await client.SendAsync(hello, "order-1");
        // Repeating the same key returns the first record unchanged, and the balance falls only
        // once: 10 − 0.01 = 9.99.
        Assert.Equal(first, await client.SendAsync(hello, "order-1"));
        Assert.Equal(9.99m, (await client.GetAccountAsync()).Balance);
    }

    [Fact]
    public async Task Get_message_reads_what_was_sent()
    {
        var sent = await client.SendAsync(hello, "k");
        var message = await client.GetMessageAsync(sent.Id);
        Assert.Equal((sent.Id, "+15550100001", "+15557654321", "queued"), (message.Id, message.From, message.To, message.Status));
        Assert.StartsWith("Hello", message.Text);
    }

    [Fact]
    public async Task List_pages_newest_first_until_the_cursor_is_null()
    {
        var ids = new List<Guid>();
        // Each send gets its own key, because reusing one key would collapse the three sends into
        // one message.
        foreach (var key in new[] { "a", "b", "c" }) ids.Add((await client.SendAsync(hello, key)).Id);
        var page = await client.ListMessagesAsync(2);
        // With limit 2 and three messages, the first page holds the two newest, c then b; the page
        // reached through Next holds only a and ends paging with a null cursor.
        Assert.Equal([ids[2], ids[1]], page.Messages.Select(m => m.Id));
        var last = await client.ListMessagesAsync(2, page.Next);
        Assert.Equal([ids[0]], last.Messages.Select(m => m.Id));
        Assert.Null(last.Next);
    }

    [Fact]
    public async Task Numbers_and_account_are_read()
    {
        Assert.Equal("+15550100001", (await client.GetNumbersAsync()).Numbers[0].Number);
        Assert.Equal(new AccountInfo(10m, false, false, ""), await client.GetAccountAsync());
    }

    [Fact]
    public async Task Upload_sends_the_file_name_hashes_and_downloads_the_same_bytes()
    {
        byte[] image = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3];
        // The same bytes are refused under a webp name and type but accepted below as png.
        await Assert.ThrowsAsync<ArgumentException>(() => client.UploadImageAsync(new MemoryStream(image), "a.webp", "image/webp"));
        var media = await client.UploadImageAsync(new MemoryStream(image), "photos/2026/cat.png", "image/png");
        // Only the last path segment is kept as the name, the URL is built from the new id, and
        // the hash is the lowercase hex SHA-256 of the bytes.
        Assert.Equal(("cat.png", "image/png", $"https://localhost/api/message-media/{media.Id}", Convert.ToHexStringLower(SHA256.HashData(image))), (media.Name, media.ContentType, media.Url, media.Hash));
        Assert.Equal(image, await client.DownloadImageAsync(media.Id));
    }

    [Fact]
    public async Task Upload_check_and_draft_measure_media_and_text_against_the_limit()
    {
        var media = await client.UploadImageAsync(new MemoryStream(new byte[1000]), "a.gif", "image/gif");
        // The limit is 500000: 498998 new bytes, the stored 1000-byte image and the 2 bytes of
        // "hi" add up to exactly 500000 and pass, while 498999 is one over and gets 413.
        Assert.Equal(new MediaLimit(500_000), await client.CheckUploadAsync(new UploadCheck("b.png", 498_998, [media.Id], "hi")));
        var refused = await Assert.ThrowsAsync<ZallerexApiException>(() => client.CheckUploadAsync(new UploadCheck("b.png", 498_999, [media.Id], "hi")));
        Assert.Equal(HttpStatusCode.RequestEntityTooLarge, refused.StatusCode);
        // The draft reports 1002 bytes in use, the 1000-byte image plus "hi".
        Assert.Equal(new MediaDraft(true, null, 500_000, 1002), await client.CheckMediaDraftAsync(new MediaDraftRequest([media.Id], "hi")));
        // An id that was never uploaded is reported in Error instead of being thrown.
        Assert.Equal("unknown_media", (await client.CheckMediaDraftAsync(new MediaDraftRequest([Guid.NewGuid()], "hi"))).Error);
    }

    [Fact]
    public async Task A_refusal_carries_status_code_message_request_id_and_body()
    {
        var e = await Assert.ThrowsAsync<ZallerexApiException>(() => client.ValidateAsync(hello with { To = "12" }));
        Assert.Equal((HttpStatusCode.BadRequest, "invalid_to", "To must be an E.164 number."), (e.StatusCode, e.ErrorCode, e.Message));
        // This request id comes from the real server, unlike the fixed req-1 that Answer sends.
        Assert.True(Guid.TryParse(e.RequestId, out _));
        Assert.Contains("\"invalid_to\"", e.ResponseBody);
    }

    [Fact]
    public async Task List_checks_the_limit_and_escapes_or_leaves_out_before()
    {
        var queries = new List<string>();
        using var recorder = Connect(new Answer(HttpStatusCode.OK, """{"messages":[],"next":null}""", queries));
        // Limits 0 and 101 throw, while 100 and 1 go through below, so the accepted range is 1 to
        // 100.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => recorder.ListMessagesAsync(0));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => recorder.ListMessagesAsync(101));
        await recorder.ListMessagesAsync(100);
        await recorder.ListMessagesAsync(1, "a+b&c=d");
        // Only two queries are recorded, so the refused limits never reached the handler. The
        // before value is percent-encoded so that +, & and = stay inside it, and the parameter is
        // left out when none is given.
        Assert.Equal(["?limit=100", "?limit=1&before=a%2Bb%26c%3Dd"], queries);
    }

    [Fact]
    public async Task A_body_that_is_not_json_or_is_null_is_reported()
    {
        using var gateway = Connect(new Answer(HttpStatusCode.BadGateway, "Bad gateway"));
        var e = await Assert.ThrowsAsync<ZallerexApiException>(() => gateway.GetAccountAsync());
        // A body that is not JSON still yields a ZallerexApiException with code http_error and a
        // message built from the status number, and the raw text is kept.
        Assert.Equal(("http_error", "Zallerex returned HTTP 502", "req-1", "Bad gateway"), (e.ErrorCode, e.Message, e.RequestId, e.ResponseBody));
        using var empty = Connect(new Answer(HttpStatusCode.OK, "null"));
        // A JSON null body on a success status is refused rather than returned.
        await Assert.ThrowsAsync<InvalidDataException>(() => empty.GetAccountAsync());
    }
}
