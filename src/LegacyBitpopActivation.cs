/*
 * Activates a locally installed product by driving an external helper executable and a web
 * endpoint in turn. The helper is checked against an expected SHA-256 hash, then run once per
 * operation with one JSON request on standard input and one JSON reply on standard output.
 * Activate asks the helper for its identity and gets a ticket for that operation from the server
 * using the caller's bearer token. It then passes the ticket back to the helper and re-reads the
 * identity to confirm the device key did not change. The versioned flag decides whether a manifest
 * digest travels in helper requests or the built-in digest is used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
internal sealed class LegacyBitpopActivation {
    private const string Product="mirevia-8bit";
    private const string Manifest="bddbbbcbb621edd468f30a2ca34993e897b981b7c7486e3b4f8a4a6a58c21f08";
    /// <summary>
    /// Maps known error codes from the helper to user-facing messages. A missing or non-string code
    /// gets the generic last message.
    /// </summary>
    internal sealed class Refused:IOException {internal Refused(string code):base(code=="INSTALLATION_LIMIT"?"此授权的两台设备额度已满，请联系支持处理换机。":code=="ORDER_NOT_OWNED"?"当前账号没有此产品的有效购买记录。":code=="LICENSE_REVOKED"?"此订单的授权已停用，请联系支持。":code=="TICKET_EXPIRED"?"本次激活验证已过期，请重新点击安装或修复。":code=="RATE_LIMITED"?"请求较多，请稍后重试。":"自动激活未完成，请重试。"){}}
    private readonly string helper;private readonly string helperHash;private readonly string targetBuild;private readonly string targetManifest;private readonly bool versioned;
    /// <summary>
    /// Limits JSON strings handled by this serializer to 16*1024 characters.
    /// </summary>
    private readonly JavaScriptSerializer json=new JavaScriptSerializer{MaxJsonLength=16*1024};
    /// <summary>
    /// Unversioned form: the target build is fixed and the target manifest equals the Manifest
    /// constant, so releases must match that one build.
    /// </summary>
    internal LegacyBitpopActivation(string path,string hash):this(path,hash,"0.1.0-b12","bddbbbcbb621edd468f30a2ca34993e897b981b7c7486e3b4f8a4a6a58c21f08",false){}
    internal LegacyBitpopActivation(string path,string hash,string build,string manifest,bool versioned=true){helper=path;helperHash=hash;targetBuild=build;targetManifest=manifest;this.versioned=versioned;}
    /// <summary>
    /// Versioned helpers get the target digest in identity requests; unversioned ones get an empty
    /// request.
    /// </summary>
    private Dictionary<string,object> IdentityRequest(){return versioned?new Dictionary<string,object>{{"manifestDigest",targetManifest}}:new Dictionary<string,object>();}
    /// <summary>
    /// Reads to the end in 1024-character chunks and throws once the total would exceed max, so an
    /// oversized stream is rejected without being held in full.
    /// </summary>
    private static string ReadBounded(StreamReader stream,int max){StringBuilder builder=new StringBuilder();char[] chunk=new char[1024];int read;while((read=stream.Read(chunk,0,chunk.Length))>0){if(builder.Length+read>max)throw new InvalidDataException("本机授权组件响应过长。");builder.Append(chunk,0,read);}return builder.ToString();}
    /// <summary>
    /// Adds the envelope fields to the caller's dictionary, changing it in place.
    /// </summary>
    private Dictionary<string,object> Invoke(string operation,Dictionary<string,object> data){data["version"]=1;data["product"]=Product;data["operation"]=operation;
        // The helper file stays open with read-only sharing from hashing through the whole run, so
        // writes to it are refused while the process is handled.
        using(FileStream stream=File.Open(helper,FileMode.Open,FileAccess.Read,FileShare.Read))using(SHA256 sha=SHA256.Create()){if(!String.Equals(BitConverter.ToString(sha.ComputeHash(stream)).Replace("-",""),helperHash,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("本机授权组件校验失败。");
        ProcessStartInfo info=new ProcessStartInfo(helper){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=Path.GetDirectoryName(helper),RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true};
        // Both output streams are drained on background tasks while input is written, so a child
        // that fills a pipe cannot stall. Stdout is bounded to 16 KiB and stderr to 4 KiB; stderr
        // is read only to keep it flowing.
        using(Process process=Process.Start(info)){Task<string> output=Task.Run(()=>ReadBounded(process.StandardOutput,16*1024));Task<string> error=Task.Run(()=>ReadBounded(process.StandardError,4096));
            // Input is closed after one line so the helper sees end of input. The helper gets 90
            // seconds to exit and the readers 5 more. The reply must carry version 1 and this
            // product before ok and the exit code are checked. A nonzero exit, or ok other than
            // true, becomes Refused with the helper's error code.
            try{process.StandardInput.WriteLine(json.Serialize(data));process.StandardInput.Close();if(!process.WaitForExit(90000))throw new IOException("本机授权暂未完成，请重试。");if(!Task.WaitAll(new Task[]{output,error},5000))throw new IOException("本机授权组件未返回结果。");var result=json.Deserialize<Dictionary<string,object>>(output.Result);if(result==null||!Object.Equals(result["version"],1)||!Object.Equals(result["product"],Product))throw new InvalidDataException("本机授权组件版本不符。");if(process.ExitCode!=0||!Object.Equals(result["ok"],true)){object code="";result.TryGetValue("error",out code);throw new Refused(code as string);}return result;}
            finally{if(!process.HasExited){try{process.Kill();}catch(InvalidOperationException){}}}}}
    }
    /// <summary>
    /// Asks the server for a ticket covering this helper operation. Redirects are not followed, and
    /// both the request and stream reads time out after 30 seconds.
    /// </summary>
    private Dictionary<string,object> Prepare(string bearer,Dictionary<string,object> identity,string operationManifest){HttpWebRequest request=(HttpWebRequest)WebRequest.Create("https://mirevia.example/hub/v1/legacy-bitpop/prepare");request.Method="POST";request.AllowAutoRedirect=false;request.Timeout=30000;request.ReadWriteTimeout=30000;request.ContentType="application/json";request.Headers["Authorization"]="Bearer "+bearer;
        byte[] body=Encoding.UTF8.GetBytes(json.Serialize(new Dictionary<string,object>{{"product",Product},{"manifestDigest",operationManifest},{"operationId",identity["operationId"]},{"devicePublicKey",identity["devicePublicKey"]}}));request.ContentLength=body.Length;using(Stream stream=request.GetRequestStream())stream.Write(body,0,body.Length);
        // Only a 200 is accepted, and the body is read under the same 16 KiB bound before it is
        // parsed.
        using(HttpWebResponse response=(HttpWebResponse)request.GetResponse())using(StreamReader reader=new StreamReader(response.GetResponseStream())){if(response.StatusCode!=HttpStatusCode.OK)throw new IOException("账号授权验证未完成。");string text=ReadBounded(reader,16*1024);return json.Deserialize<Dictionary<string,object>>(text);}
    }
    /// <summary>
    /// The release must be exactly the build and digest this instance targets.
    /// </summary>
    internal void Activate(string bearer,ControlledDelivery.Release release){if(release.Product!=Product||release.Build!=targetBuild||release.ManifestDigest!=targetManifest)throw new InvalidDataException("永久授权安装版本不匹配。");
        // The lock keeps two activations on this instance from interleaving helper and server
        // calls. An identity that already reports ready ends early with nothing sent. The
        // operation id must be a hyphenated GUID. The digest used, the helper's in versioned mode
        // or otherwise the constant, must equal Manifest or the target. The server reply must echo
        // version, product and operation id. The activate reply must be ready for the same
        // operation, and a last identity read must be ready with the first read's key thumbprint.
        lock(this){Dictionary<string,object> identity=Invoke("identity",IdentityRequest());if(Object.Equals(identity["ready"],true))return;Guid operation;if(!Guid.TryParseExact(identity["operationId"] as string,"D",out operation))throw new InvalidDataException("本机授权操作无效。");string operationManifest=versioned?(identity["manifestDigest"] as string):Manifest;if(operationManifest!=Manifest&&operationManifest!=targetManifest)throw new InvalidDataException("本机授权发行摘要无效。");Dictionary<string,object> prepared=Prepare(bearer,identity,operationManifest);if(!Object.Equals(prepared["version"],1)||!Object.Equals(prepared["product"],Product)||!Object.Equals(prepared["operationId"],identity["operationId"]))throw new InvalidDataException("账号授权验证响应不匹配。");Dictionary<string,object> activate=new Dictionary<string,object>{{"operationId",identity["operationId"]},{"ticket",prepared["ticket"]}};if(versioned)activate["manifestDigest"]=operationManifest;Dictionary<string,object> activated=Invoke("activate",activate);if(!Object.Equals(activated["ready"],true)||!Object.Equals(activated["operationId"],identity["operationId"]))throw new IOException("产品尚未确认激活，请重试。");Dictionary<string,object> final=Invoke("identity",IdentityRequest());if(!Object.Equals(final["ready"],true)||!Object.Equals(final["devicePublicKeyThumbprint"],identity["devicePublicKeyThumbprint"]))throw new IOException("产品尚未确认激活，请重试。");}
    }
}
