/*
 * Requests a delivery ticket for a product, downloads the installer it names, and hands the file
 * to the caller only after the file matches a publisher-verified release. InstallFrom runs in a
 * fixed order. It checks the origin, scopes and callbacks, then POSTs the account bearer for a
 * ticket. The VerifyPublisher delegate turns the ticket's signed manifest into a Release. The
 * installer is downloaded with the ticket as credential, hashed, passed to installVerified and
 * deleted, and only then is activateAndReadBack called. Any failed check throws, and no later step
 * runs.
 */
using System;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Net;
using System.IO;
using System.Security.Cryptography;
internal static class ControlledDelivery {
 internal const string Site="https://mirevia.com";
 /// <summary>
 /// Matches whole space-separated tokens, so "library:readonly" does not satisfy "library:read". A
 /// null scope string counts as empty and never matches a non-empty requirement.
 /// </summary>
 internal static bool HasScope(string scopes,string required){return Array.IndexOf((scopes??"").Split(' '),required)>=0;}
 internal static void Install(string accountBearer,string grantedScopes,string product,string stagingDir,VerifyPublisher verify,Action<string,Release> installVerified,Action<Release> activateAndReadBack,Action<int> progress=null,string releaseSelector="current"){InstallFrom(new Uri(Site),accountBearer,grantedScopes,product,stagingDir,verify,installVerified,activateAndReadBack,progress,releaseSelector);}
 internal static void InstallFrom(Uri origin,string accountBearer,string grantedScopes,string product,string stagingDir,VerifyPublisher verify,Action<string,Release> installVerified,Action<Release> activateAndReadBack,Action<int> progress=null,string releaseSelector="current"){
  if(origin.AbsoluteUri!="https://mirevia.com/"&&!(origin.Scheme=="http"&&origin.Host=="127.0.0.1"&&origin.AbsolutePath=="/")) throw new ArgumentException("Unexpected delivery origin");
  if(!HasScope(grantedScopes,"delivery:request"))throw new InvalidOperationException("当前会话只支持查看产品库。");if(verify==null)throw new InvalidOperationException("此版本尚未配置发行签名验证。");if(installVerified==null||activateAndReadBack==null)throw new InvalidOperationException("产品安装或激活接口尚未配置。");
  var json=new JavaScriptSerializer();var request=Request(origin,"/hub/v1/deliveries","POST",accountBearer);var body=System.Text.Encoding.UTF8.GetBytes(json.Serialize(new{product,platform="windows-x64",release=releaseSelector}));request.ContentType="application/json";request.ContentLength=body.Length;
  // Only 200 or 201 is taken as a ticket, and the body is mapped onto Ticket by its lowercase JSON
  // field names.
  using(var stream=request.GetRequestStream())stream.Write(body,0,body.Length);Ticket ticket;using(var response=(HttpWebResponse)request.GetResponse())using(var reader=new StreamReader(response.GetResponseStream())){if(response.StatusCode!=HttpStatusCode.OK&&response.StatusCode!=HttpStatusCode.Created)throw new IOException("领取下载票据失败。");ticket=json.Deserialize<Ticket>(reader.ReadToEnd());}
  // The ticket must name the installer endpoint, expire within 1 to 300 seconds, and carry both a
  // credential and a signed manifest.
  if(ticket==null||ticket.download_path!="/hub/v1/installer"||ticket.expires_in<=0||ticket.expires_in>300||string.IsNullOrWhiteSpace(ticket.ticket)||string.IsNullOrWhiteSpace(ticket.manifest))throw new InvalidDataException("交付票据无效。");
  // A null Release from verify is treated like a mismatch. The size and 64-hex-digit hash checked
  // here drive the download checks below.
  Release release=verify(ticket.manifest);if(release==null||release.Product!=product||release.Platform!="windows-x64"||string.IsNullOrWhiteSpace(release.Build)||release.Bytes<=0||!Regex.IsMatch(release.Sha256??"","^[a-fA-F0-9]{64}$"))throw new InvalidDataException("发行清单与当前产品不匹配。");
  // The download is authorized with the short-lived ticket, not the account bearer. A declared
  // length other than release.Bytes, including an unknown length, is rejected before anything is
  // written.
  var download=Request(origin,ticket.download_path,"GET",ticket.ticket);using(var response=(HttpWebResponse)download.GetResponse()){if(response.StatusCode!=HttpStatusCode.OK||response.ContentLength!=release.Bytes)throw new InvalidDataException("安装包长度异常。");
   Directory.CreateDirectory(stagingDir);var staged=Path.Combine(stagingDir,Guid.NewGuid().ToString("N")+".exe");
   // Each chunk is checked before it is written, so the file never grows past release.Bytes. With
   // Bytes 100000 and 65536 already written, a second 65536-byte read fails because 65536 > 34464.
   // Progress is the truncated percentage and fires only when it changes.
   try{using(var source=response.GetResponseStream())using(var file=new FileStream(staged,FileMode.CreateNew,FileAccess.Write,FileShare.None)){var buffer=new byte[65536];int read,percent,last=-1;while((read=source.Read(buffer,0,buffer.Length))!=0){if(file.Position>release.Bytes-read)throw new InvalidDataException("安装包超过签名长度。");file.Write(buffer,0,read);percent=(int)(100.0*file.Position/release.Bytes);if(progress!=null&&percent!=last){last=percent;progress(percent);}}}
   // The staged file is hashed as a whole and reaches installVerified only after length and hash
   // match. The finally block deletes it whether installation succeeds or throws, so the callback
   // must be done with the file when it returns.
   using(var file=File.Open(staged,FileMode.Open,FileAccess.Read,FileShare.Read))using(var sha=SHA256.Create()){var actual=BitConverter.ToString(sha.ComputeHash(file)).Replace("-","");if(file.Length!=release.Bytes||!string.Equals(release.Sha256,actual,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("安装包校验失败。");installVerified(staged,release);}}finally{File.Delete(staged);}
  }
  activateAndReadBack(release);}
 /// <summary>
 /// A blank credential fails before any network call. Redirects are not followed, so the
 /// Authorization header is not carried to another location, and loopback requests bypass any
 /// configured proxy.
 /// </summary>
 static HttpWebRequest Request(Uri origin,string path,string method,string credential){if(string.IsNullOrWhiteSpace(credential))throw new InvalidOperationException("会话无效，请重新登录。");var request=(HttpWebRequest)WebRequest.Create(new Uri(origin,path));if(origin.IsLoopback)request.Proxy=null;request.Method=method;request.AllowAutoRedirect=false;request.Timeout=request.ReadWriteTimeout=30000;request.Headers["Authorization"]="Bearer "+credential;return request;}
 internal static bool CheckClosed(){return HasScope("delivery:request library:read","library:read")&&HasScope("library:read delivery:request","delivery:request")&&!HasScope("library:readonly","library:read")&&!HasScope("library:read delivery:request-extra","delivery:request")&&!HasScope("library:read","delivery:request")&&RejectsUnauthorized();}
 /// <summary>
 /// The first call lacks delivery:request, and the second passes the scope check but has no verify
 /// delegate. Each must throw InvalidOperationException before any request is built; any other
 /// exception type escapes the check.
 /// </summary>
 static bool RejectsUnauthorized(){try{Install(null,"library:read","jelly-loop",null,null,null,null,null);return false;}catch(InvalidOperationException){}try{Install(null,"delivery:request","jelly-loop",null,null,null,null,null);return false;}catch(InvalidOperationException){return true;}}
 internal sealed class Ticket{public string ticket{get;set;}public int expires_in{get;set;}public string manifest{get;set;}public string download_path{get;set;}}
 /// <summary>
 /// ManifestDigest is not checked during delivery; PaidWindowsPackage.EnsureInstalled compares it
 /// with its own digest.
 /// </summary>
 internal sealed class Release{internal string Product{get;set;}internal string Platform{get;set;}internal string Build{get;set;}internal string Sha256{get;set;}internal long Bytes{get;set;}internal string ManifestDigest{get;set;}}
 internal delegate Release VerifyPublisher(string signedEnvelope);
}
