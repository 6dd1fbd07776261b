/*
 * Wraps an HTTPS JSON messaging API and checks its signed webhooks. The constructor fixes the key
 * and base URL. Each public call builds a relative path and goes through Call, which has Create
 * add the bearer key, the Accept header and an optional Idempotency-Key. Ensure then turns any
 * non-success response into ZallerexApiException before the body is deserialized. The webhook
 * helpers check an HMAC-SHA256 signature over the timestamp, a dot and the raw body inside a time
 * window, and read the event as JSON.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace Zallerex.Sms;
/// <summary>
/// Serialized as the body of the media/check request by CheckUploadAsync.
/// </summary>
public sealed record UploadCheck(string Name, long Size, System.Guid[]? Media = null, string? Text = null);
public sealed record MediaLimit(long MaxBytes);
public sealed record MediaDraft(bool WithinLimit, string? Error, long MaxBytes, long EstimatedBytes);
/// <summary>
/// Data stays a JsonElement, so the payload for each event type is left unparsed for the caller.
/// </summary>
public sealed record WebhookEvent(System.Guid Id, string ApiVersion, string Type, System.DateTime OccurredUtc, JsonElement Data);
public sealed class ZallerexClient:System.IDisposable
{
 /// <summary>
 /// ownsHttp is true only when the constructor created the HttpClient, and Dispose relies on it so
 /// a caller's client is never disposed here.
 /// </summary>
 readonly HttpClient http;readonly bool ownsHttp;readonly string key;readonly System.Uri endpoint;
 /// <summary>
 /// Web defaults write camelCase names and read names case-insensitively; Content and Call share
 /// this instance.
 /// </summary>
 static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);
 /// <summary>
 /// Every path is resolved relative to the base, so the base must end with /api/v1/ and carry no
 /// query or fragment; "messages" then becomes .../api/v1/messages. A client built here has
 /// redirects off, so the bearer header is not resent elsewhere, and a 30-second timeout; a
 /// supplied client is used as it is.
 /// </summary>
 public ZallerexClient(string apiKey,HttpClient? httpClient=null,string baseUrl="https://www.zallerex.example/api/v1/"){if(string.IsNullOrWhiteSpace(apiKey)||!apiKey.StartsWith("np_live_",System.StringComparison.Ordinal))throw new System.ArgumentException("Use an app key beginning with np_live_.",nameof(apiKey));endpoint=new(baseUrl,System.UriKind.Absolute);if(endpoint.Scheme!="https"||endpoint.UserInfo.Length>0||endpoint.Query.Length>0||endpoint.Fragment.Length>0||!endpoint.AbsolutePath.EndsWith("/api/v1/",System.StringComparison.Ordinal))throw new System.ArgumentException("Use an HTTPS API base URL ending with /api/v1/.",nameof(baseUrl));key=apiKey;ownsHttp=httpClient==null;http=httpClient??new HttpClient(new HttpClientHandler{AllowAutoRedirect=false}){Timeout=System.TimeSpan.FromSeconds(30)};}
 /// <summary>
 /// The key must be 1 to 100 letters, digits or _ . : - characters. \z rejects a trailing newline
 /// that $ would allow, and a null key is tested as "" and fails.
 /// </summary>
 public System.Threading.Tasks.Task<AcceptedMessage> SendAsync(MessageRequest request,string idempotencyKey,System.Threading.CancellationToken cancellationToken=default)=>Regex.IsMatch(idempotencyKey??"","^[A-Za-z0-9_.:-]{1,100}\\z")?Call<AcceptedMessage>(HttpMethod.Post,"messages",Content(request),idempotencyKey,cancellationToken):throw new System.ArgumentException("Provide a 1–100 character request key.",nameof(idempotencyKey));
 public System.Threading.Tasks.Task<ValidationResult> ValidateAsync(MessageRequest request,System.Threading.CancellationToken cancellationToken=default)=>Call<ValidationResult>(HttpMethod.Post,"messages/validate",Content(request),null,cancellationToken);
 public System.Threading.Tasks.Task<MessageInfo> GetMessageAsync(System.Guid id,System.Threading.CancellationToken cancellationToken=default)=>Call<MessageInfo>(HttpMethod.Get,"messages/"+id,null,null,cancellationToken);
 /// <summary>
 /// For example limit=20 and before="a b" give "messages?limit=20&amp;before=a%20b"; a limit
 /// outside 1..100 throws before any request.
 /// </summary>
 public System.Threading.Tasks.Task<MessagePage> ListMessagesAsync(int limit=50,string? before=null,System.Threading.CancellationToken cancellationToken=default)=>limit<1||limit>100?throw new System.ArgumentOutOfRangeException(nameof(limit)):Call<MessagePage>(HttpMethod.Get,$"messages?limit={limit}{(before==null?"":"&before="+System.Uri.EscapeDataString(before))}",null,null,cancellationToken);
 public System.Threading.Tasks.Task<NumberList> GetNumbersAsync(System.Threading.CancellationToken cancellationToken=default)=>Call<NumberList>(HttpMethod.Get,"numbers",null,null,cancellationToken);
 public System.Threading.Tasks.Task<AccountInfo> GetAccountAsync(System.Threading.CancellationToken cancellationToken=default)=>Call<AccountInfo>(HttpMethod.Get,"account",null,null,cancellationToken);
 /// <summary>
 /// The content type is checked before the stream is read. The whole image is then buffered in
 /// memory and sent as form field "file". Directories are dropped from the name, so
 /// "photos/cat.png" is sent as "cat.png".
 /// </summary>
 public async System.Threading.Tasks.Task<MediaInfo> UploadImageAsync(System.IO.Stream image,string fileName,string contentType,System.Threading.CancellationToken cancellationToken=default){if(contentType is not("image/jpeg"or"image/png"or"image/gif"))throw new System.ArgumentException("Use JPEG, PNG, or GIF.",nameof(contentType));using var bytes=new System.IO.MemoryStream();await image.CopyToAsync(bytes,cancellationToken);using var form=new MultipartFormDataContent();var part=new ByteArrayContent(bytes.ToArray());part.Headers.ContentType=new MediaTypeHeaderValue(contentType);form.Add(part,"file",System.IO.Path.GetFileName(fileName));return await Call<MediaInfo>(HttpMethod.Post,"media",form,null,cancellationToken);} 
 public System.Threading.Tasks.Task<MediaDraft> CheckMediaDraftAsync(MediaDraftRequest request,System.Threading.CancellationToken cancellationToken=default)=>Call<MediaDraft>(HttpMethod.Post,"media/draft",Content(request),null,cancellationToken);
 public System.Threading.Tasks.Task<MediaLimit> CheckUploadAsync(UploadCheck request,System.Threading.CancellationToken cancellationToken=default)=>Call<MediaLimit>(HttpMethod.Post,"media/check",Content(request),null,cancellationToken);
 public async System.Threading.Tasks.Task<byte[]> DownloadImageAsync(System.Guid id,System.Threading.CancellationToken cancellationToken=default){using var request=Create(HttpMethod.Get,new System.Uri(endpoint,"../message-media/"+id),null,null);using var response=await http.SendAsync(request,cancellationToken);await Ensure(response,cancellationToken);return await response.Content.ReadAsByteArrayAsync(cancellationToken);} 
 /// <summary>
 /// Writes the value as a UTF-8 application/json body using the shared Web options.
 /// </summary>
 static StringContent Content<T>(T value)=>new(JsonSerializer.Serialize(value,Json),Encoding.UTF8,"application/json");
 /// <summary>
 /// Every request carries the bearer key and asks for JSON. Idempotency-Key is added only when idem
 /// is non-null, which only SendAsync passes.
 /// </summary>
 HttpRequestMessage Create(HttpMethod method,System.Uri url,HttpContent? content,string? idem){var r=new HttpRequestMessage(method,url){Content=content};r.Headers.Authorization=new AuthenticationHeaderValue("Bearer",key);r.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));if(idem!=null)r.Headers.Add("Idempotency-Key",idem);return r;}
 /// <summary>
 /// A JSON body of null becomes InvalidDataException. A body that is not valid JSON makes
 /// Deserialize throw JsonException instead.
 /// </summary>
 async System.Threading.Tasks.Task<T> Call<T>(HttpMethod method,string path,HttpContent? content,string? idem,System.Threading.CancellationToken ct){using var request=Create(method,new System.Uri(endpoint,path),content,idem);using var response=await http.SendAsync(request,ct);await Ensure(response,ct);return JsonSerializer.Deserialize<T>(await response.Content.ReadAsStringAsync(ct),Json)??throw new System.IO.InvalidDataException("Zallerex returned an empty or invalid response.");}
 /// <summary>
 /// Error and message are taken from the JSON body when present. A body that is not JSON keeps
 /// "http_error" and the status text. The raw body and the first X-Request-Id travel with the
 /// exception. A body that is an array or plain value, or a field that is not a string, stops the
 /// reading there and keeps what was read.
 /// </summary>
 static async System.Threading.Tasks.Task Ensure(HttpResponseMessage response,System.Threading.CancellationToken ct){if(response.IsSuccessStatusCode)return;var body=await response.Content.ReadAsStringAsync(ct);var code="http_error";var message="Zallerex returned HTTP "+(int)response.StatusCode;try{using var d=JsonDocument.Parse(body);if(d.RootElement.TryGetProperty("error",out var e))code=e.GetString()??code;if(d.RootElement.TryGetProperty("message",out var m))message=m.GetString()??message;}catch(System.Exception x)when(x is JsonException or System.InvalidOperationException){}throw new ZallerexApiException(response.StatusCode,code,message,response.Headers.TryGetValues("X-Request-Id",out var v)?System.Linq.Enumerable.FirstOrDefault(v):null,body);} 
 /// <summary>
 /// A supplied HttpClient is left open for its owner.
 /// </summary>
 public void Dispose(){if(ownsHttp)http.Dispose();}
}
/// <summary>
/// Message comes from the base Exception. The raw body and request id are kept for diagnosis.
/// </summary>
public sealed class ZallerexApiException(System.Net.HttpStatusCode statusCode,string errorCode,string message,string? requestId,string responseBody):System.Exception(message){public System.Net.HttpStatusCode StatusCode{get;}=statusCode;public string ErrorCode{get;}=errorCode;public string? RequestId{get;}=requestId;public string ResponseBody{get;}=responseBody;}
public static class ZallerexWebhook
{
 /// <summary>
 /// Any bad input returns false and never throws. That includes a tolerance outside 1..3600, a
 /// blank secret, a timestamp that is not an integer, or a signature that is not "v1=" plus 64 hex
 /// characters, which is 32 bytes, the SHA-256 size. With now at 1,000,000 and tolerance 300,
 /// timestamps 999,700 to 1,000,300 pass. The timestamp text as received, not the parsed number, is
 /// what gets signed. FixedTimeEquals compares the digests in constant time.
 /// </summary>
 public static bool Verify(string secret,string timestamp,string signature,byte[] rawBody,System.DateTimeOffset? now=null,int toleranceSeconds=300){if(toleranceSeconds<1||toleranceSeconds>3600||string.IsNullOrWhiteSpace(secret)||!long.TryParse(timestamp,out var sent)||!signature.StartsWith("v1=",System.StringComparison.Ordinal)||signature.Length!=67)return false;var current=(now??System.DateTimeOffset.UtcNow).ToUnixTimeSeconds();if(sent<current-toleranceSeconds||sent>current+toleranceSeconds)return false;byte[] received;try{received=System.Convert.FromHexString(signature[3..]);}catch(System.FormatException){return false;}var prefix=System.Text.Encoding.UTF8.GetBytes(timestamp+".");var message=new byte[prefix.Length+rawBody.Length];prefix.CopyTo(message,0);rawBody.CopyTo(message,prefix.Length);return CryptographicOperations.FixedTimeEquals(received,HMACSHA256.HashData(System.Text.Encoding.UTF8.GetBytes(secret),message));}
 /// <summary>
 /// Parsing does not check the signature; Verify on the same raw bytes is a separate call. A body
 /// of JSON null throws JsonException.
 /// </summary>
 public static WebhookEvent Parse(byte[] rawBody)=>JsonSerializer.Deserialize<WebhookEvent>(rawBody,new JsonSerializerOptions(JsonSerializerDefaults.Web))??throw new JsonException("Empty webhook event.");}
