// A local stand-in for the Zallerex API, not the real service: one account kept in memory, every answer computed from what it is sent.
using System.Security.Cryptography;
using System.Text;
using Zallerex.Sms;
var app=WebApplication.CreateBuilder(args).Build();var cfg=app.Configuration;
var apiKey=cfg["ApiKey"]??"np_live_local";var balance=cfg.GetValue("Balance",10m);var tenDlc=cfg.GetValue<bool>("TenDlcApproved");var testMode=cfg.GetValue<bool>("TestMode");var testDestination=cfg["TestDestination"]??"";
DedicatedNumber[] numbers=[new("+15550100001",2m),new("+15550100002",2m)];
const long MaxBytes=500_000;const decimal SmsPrice=0.01m,MmsPrice=0.03m;const string Footer=" Reply STOP to opt out.";
const string Gsm="@£$¥èéùìòÇ\nØø\rÅåΔ_ΦΓΛΩΠΨΣΘΞÆæßÉ !\"#¤%&'()*+,-./0123456789:;<=>?¡ABCDEFGHIJKLMNOPQRSTUVWXYZÄÖÑÜ§¿abcdefghijklmnopqrstuvwxyzäöñüà",GsmExtension="\f^{}\\[~]|€";
var messages=new List<MessageInfo>();var sent=new Dictionary<string,AcceptedMessage>();var files=new System.Collections.Concurrent.ConcurrentDictionary<Guid,(string Type,byte[] Bytes)>();
var unknownMedia=Error(400,"unknown_media","A media id was not uploaded.");
IResult Error(int status,string code,string message)=>Results.Json(new{error=code,message},statusCode:status);
string Body(MessageRequest r)=>(r.Text??"")+(tenDlc?"":Footer);
bool Known(Guid[]? ids)=>ids?.All(files.ContainsKey)??true;
long Size(Guid[]? ids,string? text)=>(ids?.Sum(i=>files.TryGetValue(i,out var f)?f.Bytes.LongLength:0)??0)+Encoding.UTF8.GetByteCount(text??"");
IResult? Refuse(MessageRequest r)=>!numbers.Any(n=>n.Number==(r.From??numbers[0].Number))?Error(400,"invalid_from","From must be one of the account's dedicated numbers."):r.To is null||!System.Text.RegularExpressions.Regex.IsMatch(r.To,@"^\+[1-9][0-9]{1,14}\z")?Error(400,"invalid_to","To must be an E.164 number."):string.IsNullOrEmpty(r.Text)&&(r.Media?.Length??0)==0?Error(400,"empty_message","Give text or media."):Known(r.Media)?null:unknownMedia;
ValidationResult Validate(MessageRequest r){var text=Body(r);var mms=r.Media?.Length>0;var gsm=text.All(c=>(Gsm+GsmExtension).Contains(c));var units=gsm?text.Length+text.Count(GsmExtension.Contains):text.Length;var segments=mms||units<=(gsm?160:70)?1:(units+(gsm?152:66))/(gsm?153:67);var charge=mms?MmsPrice:segments*SmsPrice;return new(true,false,r.From??numbers[0].Number,testMode?testDestination:r.To,mms?"mms":"sms",segments,gsm?"GSM-7":"UCS-2",charge,balance,balance>=charge,!tenDlc,testMode);}
app.Use(async(c,next)=>{c.Response.Headers["X-Request-Id"]=Guid.NewGuid().ToString();if(c.Request.Headers.Authorization!="Bearer "+apiKey)await Error(401,"unauthorized","Send the API key as a bearer token.").ExecuteAsync(c);else await next();});
app.MapPost("/api/v1/messages/validate",(MessageRequest r)=>{lock(messages)return Refuse(r)??Results.Ok(Validate(r));});
app.MapPost("/api/v1/messages",(MessageRequest r,HttpRequest q)=>{lock(messages){var key=q.Headers["Idempotency-Key"].ToString();if(key=="")return Error(400,"idempotency_key_required","Send an Idempotency-Key header.");if(sent.TryGetValue(key,out var first))return Results.Ok(first);if(Refuse(r) is{}e)return e;var v=Validate(r);if(!v.SufficientFunds)return Error(402,"insufficient_funds","The balance does not cover the charge.");balance-=v.EstimatedCharge;var m=new MessageInfo(Guid.NewGuid(),v.From,v.To,Body(r),"queued",DateTime.UtcNow);messages.Add(m);return Results.Ok(sent[key]=new(m.Id,m.Status));}});
app.MapGet("/api/v1/messages/{id:guid}",(Guid id)=>{lock(messages)return messages.Find(m=>m.Id==id) is{}m?Results.Ok(m):Error(404,"not_found","No such message.");});
app.MapGet("/api/v1/messages",(int? limit,string? before)=>{lock(messages){var end=before==null?messages.Count:messages.FindIndex(m=>m.Id.ToString()==before);if(limit is<1 or>100||end<0)return Error(400,"invalid_request","Limit must be 1 to 100 and before a message id.");var page=messages.Take(end).Reverse().Take(limit??50).ToArray();return Results.Ok(new MessagePage(page,end>page.Length?page[^1].Id.ToString():null));}});
app.MapGet("/api/v1/numbers",()=>new NumberList(numbers));
app.MapGet("/api/v1/account",()=>{lock(messages)return new AccountInfo(balance,tenDlc,testMode,testDestination);});
app.MapPost("/api/v1/media",async(HttpRequest q)=>{var f=(await q.ReadFormAsync()).Files["file"];if(f==null)return Error(400,"file_required","Send the image in the form field \"file\".");if(f.Length>MaxBytes)return Error(413,"too_large",$"Files may be at most {MaxBytes} bytes.");using var s=new MemoryStream();await f.CopyToAsync(s);var id=Guid.NewGuid();files[id]=(f.ContentType,s.ToArray());return Results.Ok(new MediaInfo(id,f.FileName,f.ContentType,$"{q.Scheme}://{q.Host}/api/message-media/{id}",false,Convert.ToHexStringLower(SHA256.HashData(files[id].Bytes))));});
app.MapPost("/api/v1/media/check",(UploadCheck c)=>!Known(c.Media)?unknownMedia:c.Size+Size(c.Media,c.Text)>MaxBytes?Error(413,"too_large",$"A message may be at most {MaxBytes} bytes."):Results.Ok(new MediaLimit(MaxBytes)));
app.MapPost("/api/v1/media/draft",(MediaDraftRequest d)=>{var bytes=Size(d.Media,d.Text);return new MediaDraft(bytes<=MaxBytes,!Known(d.Media)?"unknown_media":bytes>MaxBytes?"too_large":null,MaxBytes,bytes);});
app.MapGet("/api/message-media/{id:guid}",(Guid id)=>files.TryGetValue(id,out var f)?Results.Bytes(f.Bytes,f.Type):Error(404,"not_found","No such media."));
app.Run();
