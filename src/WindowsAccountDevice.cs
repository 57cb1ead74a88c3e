/*
 * Wraps a named, non-exportable, per-user ECDSA P-256 key in the Windows software key storage
 * provider, exposing its public point and signatures over newline-joined fields.
 */
using System;
using System.Security.Cryptography;
using System.Text;
/// <summary>
/// When create is set, a missing key is made. If creation throws but the key now exists, another
/// caller made it and opening proceeds. Any opened key that is machine-wide, exportable or not
/// P-256 is rejected.
/// </summary>
internal sealed class WindowsAccountDevice:IDisposable{private static readonly CngProvider provider=CngProvider.MicrosoftSoftwareKeyStorageProvider;private readonly CngKey key;internal WindowsAccountDevice(string name,bool create){if(!CngKey.Exists(name,provider)&&create){CngKeyCreationParameters p=new CngKeyCreationParameters{Provider=provider,KeyCreationOptions=CngKeyCreationOptions.None,ExportPolicy=CngExportPolicies.None,KeyUsage=CngKeyUsages.Signing};try{using(CngKey.Create(CngAlgorithm.ECDsaP256,name,p)){}}catch(CryptographicException){if(!CngKey.Exists(name,provider))throw;}}key=CngKey.Open(name,provider);if(key.IsMachineKey||key.ExportPolicy!=CngExportPolicies.None||key.Algorithm!=CngAlgorithm.ECDsaP256){key.Dispose();throw new CryptographicException("Invalid Hub account device key.");}}
    private static string Hex(byte[] value){return BitConverter.ToString(value).Replace("-","").ToLowerInvariant();}
    /// <summary>
    /// EccPublicBlob for P-256 is an 8-byte header plus 32-byte X and Y. Skipping the header and
    /// prefixing 0x04 gives the 65-byte uncompressed point, or 130 hex characters.
    /// </summary>
    internal string PublicKey(){byte[] z=key.Export(CngKeyBlobFormat.EccPublicBlob);if(z.Length!=72)throw new CryptographicException("Invalid account device public key.");byte[] p=new byte[65];p[0]=4;Array.Copy(z,8,p,1,64);return Hex(p);}
    /// <summary>
    /// Signs, with SHA-256, the UTF-8 bytes of a fixed tag line followed by the six fields, all
    /// joined by newlines. The hex result encodes the 64-byte r and s pair.
    /// </summary>
    internal string Sign(string action,string id,string nonce,string current,string next,string access){byte[] b=Encoding.UTF8.GetBytes(String.Join("\n",new[]{"MIREVIA-HUB-ACCOUNT-DEVICE-v1",action,id,nonce,current,next,access}));using(ECDsaCng ecdsa=new ECDsaCng(key)){ecdsa.HashAlgorithm=CngAlgorithm.Sha256;return Hex(ecdsa.SignData(b));}}public void Dispose(){key.Dispose();}}
