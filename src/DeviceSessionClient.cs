/*
 * Keeps a device-bound login session alive. Enrollment signs a server or email challenge with a
 * per-user ECDSA key. Refresh rotates the stored refresh value through a challenge-and-sign
 * exchange, and logout revokes it the same way. Each method that reads the session or opens the
 * key first takes the store's file lock, so readers and writers are serialized even across
 * processes. Network calls go through the injected post delegate, which maps an endpoint name and
 * body to a Reply. A revocation is recorded on disk first, then retried by Refresh or
 * DrainRevocation until it succeeds or its 24-hour window lapses.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
internal sealed class DeviceSessionClient {
    internal const string Capability = "account-customer-device-v1";
    private readonly WindowsSessionStore disk;
    private readonly string keyName;
    private readonly Func<string,object,Reply> post;
    internal DeviceSessionClient(WindowsSessionStore disk,string keyName,Func<string,object,Reply> post){this.disk=disk;this.keyName=keyName;this.post=post;}
    /// <summary>
    /// Returns 32 random bytes as 64 lowercase hex characters. These serve as refresh values,
    /// pending values and the access token suffix.
    /// </summary>
    internal static string Random(){byte[]r=new byte[32];using(RandomNumberGenerator g=RandomNumberGenerator.Create())g.GetBytes(r);return BitConverter.ToString(r).Replace("-","").ToLowerInvariant();}
    /// <summary>
    /// Creates the key if needed, then asks the server for a nonce bound to the public key. It
    /// signs that nonce together with a freshly generated refresh value, with next and access
    /// signed as empty strings. A 401 or 404 from the challenge yields null; other failures
    /// propagate. Nothing is saved here: the caller must pass Refresh to SaveEnrollment once a
    /// session id is known.
    /// </summary>
    internal Enrollment PrepareEnrollment(){using(disk.Lock())using(WindowsAccountDevice k=new WindowsAccountDevice(keyName,true)){string publicKey=k.PublicKey();string nonce,refresh;try{Reply r=post("device-enroll-challenge",new{publicKey=publicKey});nonce=r.nonce;refresh=Random();}catch(WebException e){HttpWebResponse http=e.Response as HttpWebResponse;try{if(http!=null&&(http.StatusCode==HttpStatusCode.Unauthorized||http.StatusCode==HttpStatusCode.NotFound))return null;}finally{if(http!=null)http.Dispose();}throw;}return new Enrollment{PublicKey=publicKey,Nonce=nonce,Refresh=refresh,Signature=k.Sign("enroll",publicKey,nonce,refresh,"","")};}}
    /// <summary>
    /// Produces the same signature as PrepareEnrollment, but the nonce is the email challenge id
    /// and no server request is made. That id must be a hyphenated GUID such as
    /// 0f8fad5b-d9cb-469f-a165-70867728950e.
    /// </summary>
    internal Enrollment PrepareVerifiedOtpEnrollment(string challengeId){Guid id;if(!Guid.TryParseExact(challengeId,"D",out id))throw new InvalidDataException("Invalid email challenge.");using(disk.Lock())using(WindowsAccountDevice k=new WindowsAccountDevice(keyName,true)){string publicKey=k.PublicKey(),refresh=Random();return new Enrollment{PublicKey=publicKey,Nonce=challengeId,Refresh=refresh,Signature=k.Sign("enroll",publicKey,challengeId,refresh,"","")};}}
    internal string PublicKey(){using(disk.Lock())using(WindowsAccountDevice k=new WindowsAccountDevice(keyName,true))return k.PublicKey();}
    /// <summary>
    /// Overwrites any stored session with a fresh one whose id must be a hyphenated GUID. Current
    /// starts as the refresh value signed at enrollment, and no pending rotation or revocation is
    /// carried over.
    /// </summary>
    internal void SaveEnrollment(string id, string refresh, string email = null){Guid ignore;if(!Guid.TryParseExact(id,"D",out ignore))throw new InvalidDataException("Invalid Hub session.");using(disk.Lock())disk.Save(new WindowsSessionStore.Session{Id=id,Current=refresh,Email=email});}
    /// <summary>
    /// A session marked for revocation is reported as absent.
    /// </summary>
    internal WindowsSessionStore.Session SavedSession(){using(disk.Lock()){WindowsSessionStore.Session s=disk.Load();return s!=null&&!s.RevokePending?s:null;}}
    /// <summary>
    /// Returns null when nothing is stored, or when a pending revocation is retried instead. The
    /// key is opened without creating it. A 401 during rotation deletes the local session and
    /// reports it as ended under the stored id; any other error is rethrown.
    /// </summary>
    internal Reply Refresh(){using(disk.Lock()){WindowsSessionStore.Session s=disk.Load();if(s==null)return null;if(s.RevokePending){TryRevoke(s);return null;}using(WindowsAccountDevice key=new WindowsAccountDevice(keyName,false)){try{return RotateWithFreshAccess(s,key);}catch(WebException e){HttpWebResponse http=e.Response as HttpWebResponse;try{if(http==null||http.StatusCode!=HttpStatusCode.Unauthorized)throw;disk.Forget();return new Reply{ended=true,device_session=s.Id};}finally{if(http!=null)http.Dispose();}}}}}
    /// <summary>
    /// A rotation that succeeds with expires_in of 0 yields an access token with no lifetime. One
    /// more rotation is then done, and its reply is returned as is.
    /// </summary>
    private Reply RotateWithFreshAccess(WindowsSessionStore.Session session, WindowsAccountDevice key){Reply r=Rotate(session,key);if(!r.ended&&r.expires_in==0)return Rotate(session,key);return r;}
    /// <summary>
    /// One rotation: fetch a nonce for the current value, sign current, next and access, then post
    /// the refresh.
    /// </summary>
    private Reply Rotate(WindowsSessionStore.Session session, WindowsAccountDevice key){Reply c=post("device-challenge",new{id=session.Id,current=session.Current});
        // The server ended this very session, so the local copy is dropped.
        if(c.ended&&c.device_session==session.Id){disk.Forget();return c;}
        // Pending and PendingAccess are saved before the refresh is sent and are reused while set,
        // so a retry after a lost reply offers the same next value and token. The reply must echo
        // this session id and the token chosen here, with expires_in from 0 to 900. Only then does
        // Pending become Current and get saved.
        if(session.Pending==null){session.Pending=Random();session.PendingAccess="hub1_"+Random();disk.Save(session);}string nonce=c.nonce;string sig=key.Sign("refresh",session.Id,nonce,session.Current,session.Pending,session.PendingAccess);Reply r=post("device-refresh",new{id=session.Id,nonce=nonce,current=session.Current,next=session.Pending,access=session.PendingAccess,signature=sig});if(r.device_session!=session.Id||r.access_token!=session.PendingAccess||r.expires_in<0||r.expires_in>900)throw new InvalidDataException("Unexpected Hub session reply.");session.Current=session.Pending;session.Pending=null;session.PendingAccess=null;disk.Save(session);return r;}
    /// <summary>
    /// Acts only when the stored id equals expectedId. The revoke mark and a deadline 24 hours
    /// ahead are written before any network call, so a failed attempt can be retried later. Repeat
    /// calls keep the earlier deadline.
    /// </summary>
    internal bool Revoke(string expectedId){using(disk.Lock()){WindowsSessionStore.Session session=disk.Load();if(session==null||session.Id!=expectedId)return false;if(!session.RevokePending){session.RevokePending=true;session.RevokeUntilUtcTicks=DateTime.UtcNow.AddHours(24).Ticks;disk.Save(session);}return TryRevoke(session);}}
    /// <summary>
    /// Once the deadline has passed, the session is dropped and false is returned. Otherwise a
    /// logout challenge is signed and posted; if the server already ended this id, the record is
    /// dropped without signing. A refused logout, an ended reply for another id, a web error or a
    /// key error returns false and keeps the record for the next retry.
    /// </summary>
    private bool TryRevoke(WindowsSessionStore.Session session){if(session.RevokeUntilUtcTicks<=DateTime.UtcNow.Ticks){disk.Forget();return false;}try{using(WindowsAccountDevice key=new WindowsAccountDevice(keyName,false)){Reply c=post("device-challenge",new{id=session.Id,operation="logout",current=session.Current});if(!c.ended){string nonce=c.nonce;string sig=key.Sign("logout",session.Id,nonce,session.Current,"","");if(!post("device-logout",new{id=session.Id,nonce=nonce,current=session.Current,signature=sig}).ok)return false;}else if(c.device_session!=session.Id)return false;}disk.Forget();return true;}catch(WebException e){if(e.Response!=null)e.Response.Dispose();return false;}catch(CryptographicException){return false;}}
    /// <summary>
    /// Retries a recorded revocation, if any; the outcome is not reported.
    /// </summary>
    internal void DrainRevocation(){using(disk.Lock()){WindowsSessionStore.Session s=disk.Load();if(s!=null&&s.RevokePending)TryRevoke(s);}}
    /// <summary>
    /// True only for the stored id while no revocation is pending.
    /// </summary>
    internal bool HasSession(string id){using(disk.Lock()){WindowsSessionStore.Session s=disk.Load();return s!=null&&!s.RevokePending&&s.Id==id;}}
    internal void Forget(){using(disk.Lock())disk.Forget();}
    /// <summary>
    /// Reply properties keep the lowercase field names read above. Enrollment bundles the signed
    /// values returned by the two Prepare methods.
    /// </summary>
    public sealed class Reply{public string nonce{get;set;}public string device_session{get;set;}public string access_token{get;set;}public string scope{get;set;}public int expires_in{get;set;}public bool ok{get;set;}public bool ended{get;set;}}public sealed class Enrollment{public string PublicKey{get;set;}public string Nonce{get;set;}public string Refresh{get;set;}public string Signature{get;set;}}}
