using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace NortaNo;

/// <summary>
/// Account licence: asks the licence service for a signed lease, renews it and gives it back.
/// Every request is a JSON POST of product, device, nonce and e-mail (plus the password for login
/// and release); the answer is {"ok":true,"payload","signature"} or {"ok":false,"code","message"}.
/// </summary>
public sealed class LicenseClient
{
 const string Product="PELDEVIK ATTACK",DefaultUrl="https://peldevik.example/timeattack/api/license/",ActiveElsewhere="active_elsewhere";
 /// <summary>Public key of the licence service; leases are checked against it.</summary>
 const string Pem="""
-----BEGIN PUBLIC KEY-----
MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAkXY655HfY5FbBeEqYD4S
nKFryRbgVuJiXX+qdsGoKBAQNtkQONfv6jENYLX1v7uixIeYUNmsTOAfn8oJphyj
LhnhXFvBip1PLpuQtZv6o/RCU9gpo0oe114dzhIaB4QHeoKPohOHRXwObeKBTUm4
gLIRMeASW7AnpMVgU4nlzScc90Mz5TCEbs3Orkf2tbYpZfmRUz0dsLxoIcsPkzhN
5DPD5fQAfn4nV2wMZWYzA6DbRJhmLoXa5gdCEjCB14UgaC0NF8GgMShtljjcPmYS
Utn0hNWueLcdoIYScYhTiURPRJukWa8dTcRYt55WiXgtmf+9Zj/ebFQFxykBoMPL
kQIDAQAB
-----END PUBLIC KEY-----
""";
 static readonly HttpClient http=CreateHttp();
 /// <summary>
 /// Requests are 30 s apart or more, and a pooled connection the server has meanwhile closed fails
 /// on Mono instead of being retried, so each request uses a fresh connection.
 /// </summary>
 static HttpClient CreateHttp()
 {
  ServicePointManager.SecurityProtocol|=SecurityProtocolType.Tls12;
  var client=new HttpClient{Timeout=TimeSpan.FromSeconds(5),MaxResponseContentBufferSize=65536};client.DefaultRequestHeaders.ConnectionClose=true;return client;
 }
 readonly Lazy<string>device=new(DeviceId);
 public LicenseLease Lease{get;}=new();
 public bool Busy{get;private set;}
 public string Message{get;private set;}="";
 public bool CanRequestRelease{get;private set;}
 public event Action? Changed;

 public Task Login(string email,string password)=>Ask("login",email,password);
 public Task RequestRelease(string email,string password)=>Ask("release",email,password);
 /// <summary>Renews an existing lease, also an expired one; does nothing when no lease was ever granted.</summary>
 public Task Refresh()=>Lease.ExpiresAt>0||Lease.Valid?Ask("refresh",Lease.Email,null):Task.CompletedTask;
 /// <summary>The lease is cleared even when the service cannot be told.</summary>
 public async Task Logout()
 {
  if(Busy)return;
  if(Lease.ExpiresAt>0||Lease.Valid){SetBusy(true);try{await Post("logout",Lease.Email,null);}finally{Busy=false;}}
  Lease.Clear();CanRequestRelease=false;Message="Déconnecté.";Changed?.Invoke();
 }

 async Task Ask(string action,string email,string? password)
 {
  if(Busy)return;
  if(action!="refresh")Message="Connexion au service de licence…";
  SetBusy(true);
  try
  {
   var started=Environment.TickCount64;
   var (answer,nonce)=await Post(action,email,password);
   if(answer is null){Message=Lease.Valid?"Hors ligne. Licence valable jusqu’au {0}":"Service de licence injoignable.";return;}
   if(!answer.Ok){Lease.Clear();CanRequestRelease=answer.Code==ActiveElsewhere;Message=Plain(answer.Message) is {Length:>0} reason?reason:"Licence refusée.";return;}
   CanRequestRelease=false;
   if(string.IsNullOrEmpty(answer.Payload)||string.IsNullOrEmpty(answer.Signature))
   {
    // A granted release frees the other PC without granting a lease here.
    if(action=="release"){Message=Plain(answer.Message) is {Length:>0} done?done:"Autre PC déconnecté. Reconnectez-vous.";return;}
    Lease.Clear();Message="Licence refusée : réponse sans licence.";return;
   }
   try{Lease.Accept(answer.Payload!,answer.Signature!,Pem,device.Value,nonce,started);Message="Licence active : {0}";}
   catch(Exception error){Lease.Clear();Message=error is CryptographicException{Message:"Signature de licence invalide."}?"Licence refusée : Signature de licence invalide.":"Licence refusée : Licence incompatible.";}
  }
  finally{Busy=false;Changed?.Invoke();}
 }

 void SetBusy(bool busy){Busy=busy;Changed?.Invoke();}

 /// <summary>
 /// Null answer: the service could not be reached or did not answer in the expected JSON. A send
 /// that fails outright is tried once more, as Mono may hand out a connection the server has closed.
 /// </summary>
 async Task<(Answer? answer,string nonce)> Post(string action,string email,string? password)
 {
  var nonce=Nonce();
  var body=new Dictionary<string,string>{["product"]=Product,["device"]=device.Value,["nonce"]=nonce,["email"]=email??""};
  if(password is not null)body["password"]=password;
  for(var attempt=0;;attempt++)
   try
   {
    // Buffered so the request carries a Content-Length instead of a chunked body.
    using var content=JsonContent.Create(body);await content.LoadIntoBufferAsync();
    using var response=await http.PostAsync(new Uri(BaseUrl(),action),content);
    return (await response.Content.ReadFromJsonAsync<Answer>(),nonce);
   }
   catch(HttpRequestException)when(attempt==0){}
   catch(Exception){return (null,nonce);}
 }

 static Uri BaseUrl()
 {
  var text=Environment.GetEnvironmentVariable("PELDEVIK_LICENSE_URL") is {Length:>0} set?set.Trim():DefaultUrl;
  if(!text.EndsWith("/"))text+="/";
  return Uri.TryCreate(text,UriKind.Absolute,out var url)&&(url.Scheme==Uri.UriSchemeHttps||url.Scheme==Uri.UriSchemeHttp)?url:throw new HttpRequestException("Adresse du service de licence invalide.");
 }

 /// <summary>Service text goes through Language.F when it holds "{0}", so braces are dropped.</summary>
 static string Plain(string? text)=>(text??"").Replace("{","").Replace("}","").Trim();

 static string Nonce(){var bytes=new byte[16];using(var random=RandomNumberGenerator.Create())random.GetBytes(bytes);return string.Concat(bytes.Select(b=>b.ToString("x2")));}

 /// <summary>A GUID kept under HKCU\Software\PeldeVik\Attack; a hash of machine and user name if the registry fails.</summary>
 static string DeviceId()
 {
  try
  {
   using var key=Registry.CurrentUser.CreateSubKey(@"Software\PeldeVik\Attack");
   if(key.GetValue("DeviceId") is string stored&&Guid.TryParse(stored,out var known))return known.ToString("N");
   var id=Guid.NewGuid().ToString("N");key.SetValue("DeviceId",id);return id;
  }
  catch(Exception)
  {
   using var sha=SHA256.Create();
   return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName+"\n"+Environment.UserName)).Take(16).Select(b=>b.ToString("x2")));
  }
 }

 sealed class Answer
 {
  public bool Ok{get;set;}
  public string? Code{get;set;}
  public string? Message{get;set;}
  public string? Payload{get;set;}
  public string? Signature{get;set;}
 }
}
