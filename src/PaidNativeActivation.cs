/*
 * Activates and renews a paid licence on this machine through a native broker executable, an HTTPS
 * lease service and per-user encrypted state files under a hub directory. The broker is reached
 * through request and reply files. Activation checks the broker's SHA-256 hash and protocol, seals
 * an install receipt, signs a server challenge with the broker, and stores the resulting lease
 * before committing it to the broker. Renewal reloads that state under an exclusive lock file,
 * then finishes an interrupted commit, reactivates an expired install, or signs a renew challenge
 * when the broker reports renewal is due. A separate verifier checks RS256-signed release
 * manifests against a fixed publisher key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using static ControlledDelivery;

/// <summary>
/// Activate, RenewIfDue and SavedManifestDigest each take both the instance monitor and the lock
/// file from LockState before touching the Renewals state file. The monitor serializes threads in
/// this process and the lock file serializes other processes.
/// </summary>
sealed class PaidNativeActivation {
  readonly string product,broker,brokerHash,inventoryDigest,keyId,hubStateRoot,releaseManifest,previousManifest;
  readonly int build;
  readonly Dictionary<string,string> inventory;
  readonly JavaScriptSerializer json=new JavaScriptSerializer{MaxJsonLength=65536};
  internal PaidNativeActivation(string product,string broker,string brokerHash,int build,string keyId,Dictionary<string,string> inventory,string inventoryDigest,string isolatedHubStateRoot=null,string releaseManifest=null,string previousManifest=null){
    this.product=product;this.broker=broker;this.brokerHash=brokerHash;this.build=build;this.keyId=keyId;this.inventory=inventory;this.inventoryDigest=inventoryDigest;this.releaseManifest=releaseManifest;this.previousManifest=previousManifest;
    // Without an explicit root, state lives under the user's local application data folder, and a
    // caller can pass another root to keep state apart.
    hubStateRoot=isolatedHubStateRoot??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"MIREVIA","Hub");
  }
  /// <summary>
  /// Runs one broker operation. The request is written as BOM-less UTF-8 JSON to a uniquely named
  /// file, and the broker is started with the quoted request and reply paths. It then waits up to
  /// 60 seconds and accepts a nonzero exit only as a failure. Both files are deleted in the finally
  /// block whether the call returns or throws.
  /// </summary>
  Dictionary<string,object> Native(string operation,Dictionary<string,object> data){
    // These keys overwrite any same-named entries in the caller's dictionary.
    data["version"]=1;data["product"]=product;data["operation"]=operation;
    var dir=Path.Combine(hubStateRoot,"NativeRequests");Directory.CreateDirectory(dir);
    var req=Path.Combine(dir,Guid.NewGuid().ToString("N"));var reply=req+".reply";
    try{
      File.WriteAllText(req,json.Serialize(data),new UTF8Encoding(false));
      var info=new ProcessStartInfo(broker,"\""+req+"\" \""+reply+"\""){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=Path.GetDirectoryName(broker)};
      using(var process=Process.Start(info)){
        if(!process.WaitForExit(60000))throw new IOException("本机授权组件超时。");
        if(process.ExitCode!=0)throw new IOException("本机授权操作未完成。");}
      // The size is checked on disk before reading, so an oversized reply is rejected without
      // being loaded, and a missing reply file makes FileInfo.Length throw.
      if(new FileInfo(reply).Length>65536)throw new InvalidDataException();
      var result=json.Deserialize<Dictionary<string,object>>(File.ReadAllText(reply));
      // The comparison is on boxed values, so ok must deserialize as the boolean true and version
      // as the integer 1.
      if(!Equals(result["ok"],true)||!Equals(result["version"],1))throw new InvalidDataException();
      return result;
    }finally{File.Delete(req);File.Delete(reply);}
  }
  /// <summary>
  /// Sends one JSON POST authenticated with the given bearer token, with redirects refused and
  /// 30-second timeouts. A non-success status surfaces as a WebException from GetResponse, which
  /// RenewIfDue inspects. When a release manifest is configured, the body also carries
  /// selectedRelease if given, otherwise this build's own manifest digest.
  /// </summary>
  Dictionary<string,object> Post(string operation,string bearer,Dictionary<string,object> data,string selectedRelease=null){
    var request=(HttpWebRequest)WebRequest.Create("https://leases.example/hub/v1/leases/"+operation);
    request.Method="POST";request.ContentType="application/json";request.AllowAutoRedirect=false;request.Timeout=30000;request.ReadWriteTimeout=30000;
    request.Headers["Authorization"]="Bearer "+bearer;data["product"]=product;
    if(releaseManifest!=null){
      if(product!="mirevia-8bit")throw new InvalidOperationException("Unexpected versioned product");
      data["releaseManifestDigest"]=selectedRelease??releaseManifest;
    }
    var body=Encoding.UTF8.GetBytes(json.Serialize(data));request.ContentLength=body.Length;
    using(var stream=request.GetRequestStream())stream.Write(body,0,body.Length);
    using(var response=request.GetResponse())
    using(var reader=new StreamReader(response.GetResponseStream())){
      // The buffer is one slot larger than the 65536-character limit. Filling all 65537 slots
      // means the body is too long, so it is rejected rather than parsed truncated.
      var buffer=new char[65537];var count=reader.ReadBlock(buffer,0,buffer.Length);
      if(count==buffer.Length)throw new InvalidDataException();
      return json.Deserialize<Dictionary<string,object>>(new string(buffer,0,count));
    }
  }
  /// <summary>
  /// Returns the install receipt for this account, manifest and device, asking the broker to seal
  /// one only when no cached file exists. The file name is the hex SHA-256 of the JSON array of
  /// product, account, manifest, device and inventory digest. The same hash serves as DPAPI
  /// entropy, so a file copied under another name will not decrypt.
  /// </summary>
  object Receipt(string account,string manifest,string device){
    var dir=Path.Combine(hubStateRoot,"InstallReceipts");Directory.CreateDirectory(dir);
    byte[] id;using(var sha=SHA256.Create())id=sha.ComputeHash(Encoding.UTF8.GetBytes(json.Serialize(new[]{product,account,manifest,device,inventoryDigest})));
    var path=Path.Combine(dir,BitConverter.ToString(id).Replace("-","")+".bin");
    if(!File.Exists(path)){
      var binding=Native("seal-install",new Dictionary<string,object>{{"accountId",account},{"manifestDigest",manifest},{"inventory",inventory}})["receipt"];
      var encrypted=ProtectedData.Protect(Encoding.UTF8.GetBytes(json.Serialize(binding)),id,DataProtectionScope.CurrentUser);
      // The receipt is written to a unique temp file and moved into place. If another process
      // created the file first, the move throws IOException and the existing file is kept. The
      // finally deletes the leftover temp file.
      var pending=path+"."+Guid.NewGuid().ToString("N");
      try{
        File.WriteAllBytes(pending,encrypted);
        try{File.Move(pending,path);
        }catch(IOException){if(!File.Exists(path))throw;}
      }finally{File.Delete(pending);}
    }
    // A freshly sealed receipt is read back from disk, so it goes through the same decrypt and
    // parse path as a cached one.
    return json.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path),id,DataProtectionScope.CurrentUser)));
  }
  internal void Activate(string bearer,Release release){
    // A null previous means a fresh activation with no identity checks against saved state.
    lock(this)using(var fence=LockState())ActivateLocked(bearer,release,null);
  }
  string StateFile(){return Path.Combine(hubStateRoot,"Renewals",product+".bin");}
  /// <summary>
  /// Returns null when no state file exists. Otherwise it decrypts the state with the product name
  /// as entropy and returns the bound manifest digest, or null if that value is not a string.
  /// </summary>
  internal string SavedManifestDigest(){
    lock(this){
    if(!File.Exists(StateFile()))return null;
    using(var fence=LockState()){
      var state=json.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(StateFile()),Encoding.UTF8.GetBytes(product),DataProtectionScope.CurrentUser)));
      var binding=(Dictionary<string,object>)state["binding"];return binding["manifestDigest"] as string;
    }
    }
  }
  /// <summary>
  /// Keeping the returned stream open is the lock. With FileShare.None, a second open from any
  /// process fails with IOException instead of waiting.
  /// </summary>
  FileStream LockState(){
    Directory.CreateDirectory(Path.GetDirectoryName(StateFile()));
    return File.Open(StateFile()+".lock",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
  }
  /// <summary>
  /// Encrypts the whole state with the product name as entropy and installs it atomically, using
  /// File.Replace over an existing file or File.Move for the first save. The finally removes the
  /// pending file if either step threw.
  /// </summary>
  void Save(Dictionary<string,object> state){
    var path=StateFile();var pending=path+"."+Guid.NewGuid().ToString("N");
    Directory.CreateDirectory(Path.GetDirectoryName(path));
    try{File.WriteAllBytes(pending,ProtectedData.Protect(Encoding.UTF8.GetBytes(json.Serialize(state)),Encoding.UTF8.GetBytes(product),DataProtectionScope.CurrentUser));
      if(File.Exists(path))File.Replace(pending,path,null);else File.Move(pending,path);
    }finally{File.Delete(pending);}
  }
  /// <summary>
  /// Hands receipt, lease and binding to the broker, then requires status ready=true before
  /// clearing commitPending and saving. If any step throws, commitPending stays saved and the next
  /// RenewIfDue retries the commit first.
  /// </summary>
  void CommitSaved(Dictionary<string,object> state){
    Native("commit",new Dictionary<string,object>{{"receipt",state["receipt"]},{"lease",state["lease"]},{"binding",state["binding"]}});
    var status=Native("status",new Dictionary<string,object>());if(!Equals(status["ready"],true))throw new IOException("产品尚未确认激活。");
    state.Remove("commitPending");Save(state);
  }
  /// <summary>
  /// Returns true only for ready=false, state "verify-online", and positive integer generation and
  /// expiresAt. A null status or a missing key gives false instead of throwing. For example,
  /// generation 3 with expiresAt 0 gives false.
  /// </summary>
  internal static bool IsBitpopExpired(Dictionary<string,object> status){
    object ready,state,generation,expires;
    return status!=null&&status.TryGetValue("ready",out ready)&&Equals(ready,false)&&
      status.TryGetValue("state",out state)&&Equals(state,"verify-online")&&
      status.TryGetValue("generation",out generation)&&PositiveInteger(generation)&&
      status.TryGetValue("expiresAt",out expires)&&PositiveInteger(expires);
  }
  /// <summary>
  /// Accepts only a boxed int or long above zero, so a double, decimal or numeric string fails.
  /// </summary>
  static bool PositiveInteger(object value){
    return (value is int&&(int)value>0)||(value is long&&(long)value>0);
  }
  internal void RenewIfDue(){RenewIfDue(null,null);}
  /// <summary>
  /// Does nothing without a saved state. Otherwise, under both locks, it verifies the broker hash,
  /// then tries three cases in order: finish a pending commit, reauthenticate a broker that is not
  /// ready, or run the two-step renew exchange when renewal is due.
  /// </summary>
  internal void RenewIfDue(string bearer,string expectedManifest){
    lock(this){
    if(!File.Exists(StateFile()))return;
    using(var fence=LockState())
    using(var verified=File.Open(broker,FileMode.Open,FileAccess.Read,FileShare.Read))
    using(var sha=SHA256.Create()){
      if(!string.Equals(BitConverter.ToString(sha.ComputeHash(verified)).Replace("-",""),brokerHash,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException();
      var state=json.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(StateFile()),Encoding.UTF8.GetBytes(product),DataProtectionScope.CurrentUser)));
      if(state.ContainsKey("commitPending")){
        // A successful retried commit ends the call. The IOException is swallowed only for the
        // versioned product, with a bearer present and the broker in the expired state, so control
        // falls through to reactivation. Every other failure is rethrown.
        try{CommitSaved(state);return;}
        catch(IOException){
          if(product!="mirevia-8bit"||string.IsNullOrEmpty(bearer)||!IsBitpopExpired(Native("status",new Dictionary<string,object>())))throw;
        }
      }
      string lease=(string)state["lease"];
      var current=Native("status",new Dictionary<string,object>());
      if(!Equals(current["ready"],true)){
        // The versioned product uses IsBitpopExpired. Other products need ready=false with
        // positive generation and expiresAt, read with Convert.ToInt64, so a missing key throws.
        // One listed product needs no further check, another also needs state "verify-online", and
        // any other product never reauthenticates.
        bool reauthenticate=product=="mirevia-8bit"?IsBitpopExpired(current):Equals(current["ready"],false)&&
          Convert.ToInt64(current["generation"])>0&&Convert.ToInt64(current["expiresAt"])>0&&
          (product=="jazz-loop"||product=="tabla-loop"&&Equals(current["state"],"verify-online"));
        // Without a bearer token the stale state is left untouched and the call returns quietly.
        if(!reauthenticate||string.IsNullOrEmpty(bearer))return;
        var savedBinding=(Dictionary<string,object>)state["binding"];
        // The saved binding must match the expected manifest. The versioned product also accepts
        // the previous manifest, so an install bound to the prior release can reactivate onto the
        // new one.
        if(!Equals(savedBinding["manifestDigest"],expectedManifest)&&(product!="mirevia-8bit"||previousManifest==null||!Equals(savedBinding["manifestDigest"],previousManifest)))throw new InvalidDataException();
        if(product=="mirevia-8bit"&&!Equals(savedBinding["platform"],"windows-x64"))throw new InvalidDataException();
        var selected=new Release{Product=product,ManifestDigest=expectedManifest,Platform=(string)savedBinding["platform"]};
        // Passing the saved binding makes ActivateLocked reject a different account, device key or
        // installation id.
        ActivateLocked(bearer,selected,savedBinding);
        return;
      }
      if(!Equals(current["renewalDue"],true))return;
      // The signed renew request is saved before it is sent. A later failure therefore resends the
      // same challenge id and signature on the next call instead of fetching a new challenge.
      if(!state.ContainsKey("pending")){
        // The current lease serves as the bearer token for both renew calls.
        var challenge=(Dictionary<string,object>)Post("renew-challenge",lease,new Dictionary<string,object>{
          {"requestId",Guid.NewGuid().ToString("N")},{"devicePublicKey",state["publicKey"]},
          {"installationProof",state["proof"]}},
          (string)((Dictionary<string,object>)state["binding"])["manifestDigest"])["challenge"];
        var signature=Native("sign-challenge",new Dictionary<string,object>{
          {"binding",state["binding"]},{"receipt",state["receipt"]},{"challenge",challenge}
        })["signature"];
        state["pending"]=new Dictionary<string,object>{{"challengeId",challenge["challengeId"]},
          {"devicePublicKey",state["publicKey"]},{"signature",signature}};Save(state);
      }
      try{
        state["lease"]=Post("renew-operate",lease,(Dictionary<string,object>)state["pending"],
          (string)((Dictionary<string,object>)state["binding"])["manifestDigest"])["lease"];
      }catch(WebException ex){
        var response=ex.Response as HttpWebResponse;
        // A 403 discards the saved signed request so that the next call starts with a fresh
        // challenge. Other failures keep it for retry, and the error is always rethrown.
        try{if(response!=null&&response.StatusCode==HttpStatusCode.Forbidden){
          state.Remove("pending");Save(state);
        }
        }finally{if(response!=null)response.Dispose();}
        throw;
      }
      // The new lease is saved with commitPending before the broker commit, so a crash or a failed
      // commit is recovered by the commitPending branch at the top of the next call.
      state.Remove("pending");state["commitPending"]=true;Save(state);CommitSaved(state);
    }}
  }
  /// <summary>
  /// Runs the full activation with both locks held. It requires the broker's protocol build, key id
  /// and product to match this instance, and the server's installation context to match the release
  /// and inventory digests. It then obtains an installation proof and an issue challenge, has the
  /// broker sign the challenge with the new binding, and exchanges the signature for a lease. When
  /// previous is given, account, device thumbprint and installation id must all match it.
  /// </summary>
  void ActivateLocked(string bearer,Release release,Dictionary<string,object> previous=null){
    using(var verified=File.Open(broker,FileMode.Open,FileAccess.Read,FileShare.Read))
    using(var sha=SHA256.Create()){
      if(!string.Equals(BitConverter.ToString(sha.ComputeHash(verified)).Replace("-",""),brokerHash,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("授权组件校验失败。");
    var protocol=Native("protocol",new Dictionary<string,object>());
    // Because boxed values are compared, the broker must report build as an integer equal to this
    // instance's build.
    if(!Equals(protocol["build"],build)||!Equals(protocol["keyId"],keyId)||!Equals(protocol["product"],product))throw new InvalidDataException();
    var context=Post("installation-context",bearer,new Dictionary<string,object>(),null);
    if(release.Product!=product||!Equals(context["manifestDigest"],release.ManifestDigest)||!Equals(context["inventoryDigest"],inventoryDigest))throw new InvalidDataException();
    var identity=Native("identity",new Dictionary<string,object>());
    if(previous!=null&&(!Equals(previous["accountId"],context["accountId"])||
      !Equals(previous["devicePublicKeyThumbprint"],identity["devicePublicKeyThumbprint"])))throw new InvalidDataException();
    var devicePublicKey=identity["devicePublicKey"];
    var receiptEnvelope=Receipt((string)context["accountId"],release.ManifestDigest,(string)identity["devicePublicKeyThumbprint"]);
    var installation=Post("installation-proof",bearer,new Dictionary<string,object>{{"devicePublicKey",devicePublicKey},
      {"receipt",receiptEnvelope}},null);
    var challenge=(Dictionary<string,object>)Post("challenge",bearer,new Dictionary<string,object>{
      {"devicePublicKey",devicePublicKey},{"operation","issue"},{"requestId",Guid.NewGuid().ToString("N")},
      {"manifestDigest",release.ManifestDigest},
      {"installationProof",installation["installationProof"]}},null)["challenge"];
    if(previous!=null&&!Equals(previous["installationId"],challenge["installationId"]))throw new InvalidDataException();
    var binding=new Dictionary<string,object>{{"accountId",context["accountId"]},
      {"devicePublicKeyThumbprint",identity["devicePublicKeyThumbprint"]},{"product",product},
      {"platform",release.Platform},{"manifestDigest",release.ManifestDigest},
      {"installationProofDigest",installation["installationProofDigest"]},
      {"installationId",challenge["installationId"]}};
    var signature=Native("sign-challenge",new Dictionary<string,object>{
      {"receipt",receiptEnvelope},{"challenge",challenge},{"binding",binding}})["signature"];
    var activationRequest=new Dictionary<string,object>{{"devicePublicKey",devicePublicKey},
      {"signature",signature},{"challengeId",challenge["challengeId"]}};
    var lease=Post("operate",bearer,activationRequest,null)["lease"];
    // The state is saved with commitPending before CommitSaved, so an interrupted commit is
    // retried by RenewIfDue.
    var state=new Dictionary<string,object>{{"publicKey",devicePublicKey},{"receipt",receiptEnvelope},
      {"lease",lease},{"binding",binding},{"proof",installation["installationProof"]},{"commitPending",true}};
    Save(state);CommitSaved(state);
    }
  }
}
internal static class PublisherManifest {
  internal static bool SupportsProduct(string product){
    return product=="jazz-loop"||product=="tabla-loop"
      ||product=="mirevia-8bit"||product=="jelly-loop"||product=="tokyo-1989";
  }
  /// <summary>
  /// Accepts only unpadded base64url, and decoding then re-encoding must reproduce the input
  /// exactly. For example, "QQ" is padded to "QQ==" and decodes to one byte that round-trips. "QR"
  /// decodes to the same byte but re-encodes as "QQ", so it is rejected.
  /// </summary>
  static byte[] Decode(string s){if(!Regex.IsMatch(s,"\\A[A-Za-z0-9_-]+\\z"))throw new InvalidDataException("Invalid manifest encoding");
    var r=Convert.FromBase64String(s.Replace('-','+').Replace('_','/').PadRight((s.Length+3)/4*4,'='));
    if(Convert.ToBase64String(r).TrimEnd('=').Replace('+','-').Replace('/','_')!=s)throw new InvalidDataException("Noncanonical manifest encoding");return r;}
  /// <summary>
  /// The UTF-8 decoder is strict, so invalid byte sequences throw instead of becoming replacement
  /// characters.
  /// </summary>
  static Dictionary<string,object> Fields(string part){return new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(new UTF8Encoding(false,true).GetString(Decode(part)));}
  /// <summary>
  /// Rejects an empty key id, a modulus under 256 bytes and any key carrying a private exponent. It
  /// then returns a delegate that verifies one compact three-part envelope of at most 8192
  /// characters.
  /// </summary>
  internal static VerifyPublisher ForKey(string keyId,RSAParameters publicKey){
    if(string.IsNullOrEmpty(keyId)||publicKey.Modulus==null||publicKey.Modulus.Length<256||publicKey.D!=null)throw new ArgumentException("Expected publisher public key");
    return delegate(string envelope){
      if(string.IsNullOrEmpty(envelope)||envelope.Length>8192)throw new InvalidDataException("Invalid manifest size");
      var parts=envelope.Split('.');if(parts.Length!=3)throw new InvalidDataException("Invalid manifest");
      // The header must have exactly three members, and extra members are rejected even if alg,
      // typ and kid are correct.
      var h=Fields(parts[0]);if(h.Count!=3||!Equals(h["alg"],"RS256")||!Equals(h["typ"],"mirevia-release+jws")||!Equals(h["kid"],keyId))throw new InvalidDataException("Unexpected manifest header");
      // The signature covers the ASCII header and payload segments exactly as received. It is
      // checked with PKCS#1 v1.5 and SHA-256 before the payload is parsed.
      using(var rsa=RSA.Create()){rsa.ImportParameters(publicKey);if(!rsa.VerifyData(Encoding.ASCII.GetBytes(parts[0]+"."+parts[1]),Decode(parts[2]),HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1))throw new InvalidDataException("Invalid publisher signature");}
      var f=Fields(parts[1]);
      // The payload must have exactly six claims: this key id, the windows-x64 platform, a
      // supported product, a build label of 1 to 64 allowed characters, a lowercase hex SHA-256,
      // and a positive integer byte count.
      if(f.Count!=6||!Equals(f["keyId"],keyId)||!Equals(f["platform"],"windows-x64")||
         !SupportsProduct(f["product"] as string)||
         !Regex.IsMatch(f["build"] as string??"","\\A[A-Za-z0-9._-]{1,64}\\z")||
         !Regex.IsMatch(f["sha256"] as string??"","\\A[a-f0-9]{64}\\z")||
         !(f["bytes"] is int||f["bytes"] is long)||Convert.ToInt64(f["bytes"])<=0)throw new InvalidDataException("Invalid release claims");
      // ManifestDigest is the lowercase hex SHA-256 of the decoded payload bytes. This is the
      // value ActivateLocked compares with the server's installation context.
      using(var sha=SHA256.Create()){var digest=BitConverter.ToString(sha.ComputeHash(Decode(parts[1]))).Replace("-","").ToLowerInvariant();
        return new Release{Product=(string)f["product"],Platform=(string)f["platform"],Build=(string)f["build"],Bytes=Convert.ToInt64(f["bytes"]),Sha256=(string)f["sha256"],ManifestDigest=digest};}
    };
  }
}
internal static class ProductionPublisher {
  internal const string KeyId="hub-publisher-v1-eb1a08faa6266bb0";
  internal const string Modulus="raNCkhzsWybxVyMStvwas3D1f30YwYzRcWZ2siyoOUFZBSL-oTXe8sckhgTDRiKGtbC0J6SxNknGt19GsOii9hN_nIVbRYlc5penhEcOb99r6UB1j1slfjam-LmGVBpfyFiwygIIiEVi6sYWM2j82V6QXZslubgsng7nk4oMOeBitrNFnHDy-OIANAjjKC30TQSx8WN1FocY_2wpF4VT35JjzFYElTZdWt2WmDuEhHCxfHApGANio6SrBwvHwDrW40_4tubGz96aIGhH6SfFrZzQGSX3Y5KbSkcjqFllIUICXjBbXtQVYuPIQeWEeuZGCRGhLlzgmExrgc-vR5AUnRf0rrUdOe9WQHVT8JixW4Koev_unJXgHysjXt1ve68WMrXs4dMBpdhL8W8aAqS8t7X3at2RO8WhZEluOinTjxvIypyeZti-zVsqGdbV0-LdPZESchUODG_eWlg0o6bRdbvw7bXPa-b9ibTkzeEr0C93agX4m9UF9VOLyl5jkMOh";
  internal const string Exponent="AQAB";
  internal static VerifyPublisher Verifier(){
    // The parameters carry only modulus and exponent, so ForKey's private-exponent check passes.
    return PublisherManifest.ForKey(KeyId,new RSAParameters{Modulus=Convert.FromBase64String(Modulus.Replace('-','+').Replace('_','/')),Exponent=Convert.FromBase64String(Exponent)});
  }
}
