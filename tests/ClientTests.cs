/*
 * Checks the argument guards ZallerexClient applies on its own: the key and base address given to
 * the constructor, and the request key given to SendAsync.
 */
namespace Zallerex.Sms.Tests;

public class ClientTests
{
    [Theory]
    [InlineData("np_test_abc", "https://api.example/api/v1/")]
    [InlineData(" ", "https://api.example/api/v1/")]
    [InlineData("np_live_abc", "http://api.example/api/v1/")]
    [InlineData("np_live_abc", "https://api.example/api/v1")]
    [InlineData("np_live_abc", "https://api.example/api/v2/")]
    [InlineData("np_live_abc", "https://u:p@api.example/api/v1/")]
    [InlineData("np_live_abc", "https://api.example/api/v1/?x=1")]
    [InlineData("np_live_abc", "https://api.example/api/v1/#x")]
    public void Constructor_refuses_a_bad_key_or_base(string key, string baseUrl)
    {
        // Both constructors first accept a valid key and base, so each data row fails only on the
        // one part it changes.
        using (new ZallerexClient("np_live_abc")) using (new ZallerexClient("np_live_abc", null, "https://api.example/api/v1/")) { }
        Assert.Throws<ArgumentException>(() => new ZallerexClient(key, null, baseUrl));
    }

    [Fact]
    public async Task SendAsync_refuses_a_bad_request_key_before_sending()
    {
        // The reserved .invalid host cannot resolve, so an ArgumentException, not a network error,
        // shows that each key was refused before sending.
        using var client = new ZallerexClient("np_live_abc", null, "https://nowhere.invalid/api/v1/");
        foreach (var key in new[] { "abc\n", "", null, "a b", new string('a', 101) })
            await Assert.ThrowsAsync<ArgumentException>(() => client.SendAsync(new MessageRequest("+15551234567", "hi"), key!));
    }
}
