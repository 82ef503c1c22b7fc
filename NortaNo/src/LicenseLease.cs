/*
 * Verifies a signed licence grant and turns it into a lease timed on a local tick clock rather
 * than wall-clock time; Valid reports whether that lease is still running.
 */
using System.Security.Cryptography;using System.Text;
using System.Text.Json;
namespace NortaNo;
public sealed class LicenseLease
{
 readonly Func<long>ticks;long until;
 public long ExpiresAt{get;private set;}
 public string Email{get;private set;}="";
 public bool Valid=>until>ticks();
 public LicenseLease(Func<long>? clock=null){ticks=clock??(()=>Environment.TickCount64);}
 public void Clear(){until=0;ExpiresAt=0;}
 public void Accept(string payload64,string signature64,string pem,string device,string nonce,long? requestStarted=null)
 {
  var payload=Convert.FromBase64String(payload64);using var key=RSA.Create();key.ImportFromPem(pem);
  if(!key.VerifyData(payload,Convert.FromBase64String(signature64),HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1))throw new CryptographicException("Signature de licence invalide.");
  using var doc=JsonDocument.Parse(payload);var x=doc.RootElement;
  long issued=x.GetProperty("issuedAt").GetInt64(),expires=x.GetProperty("expiresAt").GetInt64();
  if(x.GetProperty("product").GetString()!="PELDEVIK ATTACK"||x.GetProperty("deviceId").GetString()!=device||x.GetProperty("nonce").GetString()!=nonce||expires<=issued||expires-issued>86400)throw new CryptographicException("Licence incompatible.");
  // The lease lasts the granted span in milliseconds, minus a 2-second margin, counted from when
  // the request began: issuedAt 1000 and expiresAt 4600 give 3,598,000 ms. Any rejection throws
  // before the fields change.
  Email=x.GetProperty("email").GetString()??"";ExpiresAt=expires;until=checked((requestStarted??ticks())+(expires-issued)*1000-2000);
 }
}
