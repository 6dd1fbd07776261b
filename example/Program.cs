// Sends one message and reads it back: dotnet run --project example -- <recipient> <text>
using Zallerex.Sms;

// A missing key becomes an empty string, so it is the constructor that accepts or refuses it.
var key = Environment.GetEnvironmentVariable("ZALLEREX_API_KEY") ?? "";
var baseUrl = Environment.GetEnvironmentVariable("ZALLEREX_BASE_URL");
// Without ZALLEREX_BASE_URL the one-argument constructor is used, and the base address is left to
// the client.
using var client = baseUrl is null ? new ZallerexClient(key) : new ZallerexClient(key, null, baseUrl);
try
{
    Console.WriteLine(await client.GetAccountAsync());
    var request = new MessageRequest(args[0], args[1]);
    Console.WriteLine(await client.ValidateAsync(request));
    // A fresh Guid as the request key makes every run send a new message.
    var sent = await client.SendAsync(request, Guid.NewGuid().ToString());
    Console.WriteLine(await client.GetMessageAsync(sent.Id));
    foreach (var message in (await client.ListMessagesAsync(5)).Messages)
        Console.WriteLine(message);
    return 0;
}
catch (ZallerexApiException e)
{
    Console.Error.WriteLine($"{(int)e.StatusCode} {e.ErrorCode}: {e.Message}");
    return 1;
}
