/*
 * Persists one session as a DPAPI-encrypted JSON file in the profile directory, with a separate
 * exclusive lock file for callers to hold across reads and writes.
 */
using System;using System.Globalization;using System.IO;using System.Security.Cryptography;using System.Text;using System.Threading;using System.Web.Script.Serialization;
/// <summary>
/// Entropy mixes issuer and machine id into the DPAPI binding, so a file written under one pair
/// does not decrypt under another.
/// </summary>
internal sealed class WindowsSessionStore{private readonly string file;private readonly byte[] entropy;private readonly JavaScriptSerializer serializer=new JavaScriptSerializer{MaxJsonLength=4096};
    public sealed class Session{public string Id{get;set;}public string DeviceId{get;set;}public string Email{get;set;}public string Current{get;set;}public string Pending{get;set;}public string PendingAccess{get;set;}public bool RevokePending{get;set;}public long RevokeUntilUtcTicks{get;set;}}
    /// <summary>
    /// Both binding values must be non-blank.
    /// </summary>
    internal WindowsSessionStore(string profileDirectory,string issuer,string machineId){if(String.IsNullOrWhiteSpace(issuer)||String.IsNullOrWhiteSpace(machineId))throw new ArgumentException("Session binding missing.");file=Path.Combine(profileDirectory,"session-v1.dpapi");entropy=Encoding.UTF8.GetBytes("MIREVIA Hub session/v1\n"+issuer+"\n"+machineId);}
    /// <summary>
    /// Opening with no sharing makes the lock exclusive. A second open fails with an IOException
    /// instead of waiting, and disposing the stream releases the lock.
    /// </summary>
    internal FileStream Lock(){Directory.CreateDirectory(Path.GetDirectoryName(file));return File.Open(file+".lock",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}
    /// <summary>
    /// Returns null when no file exists and rejects files over 8 KiB before decrypting. The
    /// decrypted bytes are zeroed after parsing.
    /// </summary>
    internal Session Load(){if(!File.Exists(file))return null;if(new FileInfo(file).Length>8192)throw new InvalidDataException("Session data is too large.");byte[] clear=ProtectedData.Unprotect(File.ReadAllBytes(file),entropy,DataProtectionScope.CurrentUser);try{return serializer.Deserialize<Session>(Encoding.UTF8.GetString(clear));}finally{Array.Clear(clear,0,clear.Length);}}
    /// <summary>
    /// Writes to a unique temp file, flushes it to disk, then replaces or moves it into place, so
    /// the session file is swapped whole. The plaintext is zeroed and the temp file deleted on
    /// every path; after a successful move there is nothing left to delete.
    /// </summary>
    internal void Save(Session session){string temp=file+"."+Guid.NewGuid().ToString("N");byte[] clear=Encoding.UTF8.GetBytes(serializer.Serialize(session));try{byte[] protectedBytes=ProtectedData.Protect(clear,entropy,DataProtectionScope.CurrentUser);using(FileStream stream=File.Open(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){stream.Write(protectedBytes,0,protectedBytes.Length);stream.Flush(true);}if(File.Exists(file))File.Replace(temp,file,null);else File.Move(temp,file);}finally{Array.Clear(clear,0,clear.Length);File.Delete(temp);}}
    /// <summary>
    /// Deleting a missing file is not an error, so forgetting twice is harmless.
    /// </summary>
    internal void Forget(){File.Delete(file);}
}
