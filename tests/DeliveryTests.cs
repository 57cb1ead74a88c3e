/*
 * Publishes a signed release to a local delivery server and runs the install-then-activate flow
 * against it. Sign builds a compact RS256 JWS over the installer's size and hash with a test key.
 * The verifier accepts only that key id and public key. The tests check callback order, progress
 * and staging cleanup, and that a scope, size, hash, product or key mismatch stops everything
 * before install.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

public class DeliveryTests : IDisposable {
  const string KeyId = "hub-publisher-test";
  static readonly RSA Key = new RSACryptoServiceProvider(2048);
  readonly DeliveryServer server = new DeliveryServer("account-token");
  readonly string staging = Path.Combine(Path.GetTempPath(), "hub-staging-" + Guid.NewGuid().ToString("N"));
  readonly byte[] installer = Encoding.ASCII.GetBytes(new string('x', 150000));

  /// <summary>
  /// Base64url without padding, as compact JWS uses.
  /// </summary>
  static string Part(byte[] bytes){ return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
  internal static string Sign(string product, string build, byte[] installer, long? bytes = null, string sha = null){
    var json = new JavaScriptSerializer();
    string head = Part(Encoding.UTF8.GetBytes(json.Serialize(new Dictionary<string,object>{{"alg","RS256"},{"typ","mirevia-release+jws"},{"kid",KeyId}})));
    string hash; using(var sha256 = SHA256.Create()) hash = BitConverter.ToString(sha256.ComputeHash(installer)).Replace("-", "").ToLowerInvariant();
    // bytes and sha default to the real installer. Overriding either one signs a manifest that
    // disagrees with the download.
    string body = Part(Encoding.UTF8.GetBytes(json.Serialize(new Dictionary<string,object>{{"keyId",KeyId},{"platform","windows-x64"},{"product",product},{"build",build},{"sha256",sha ?? hash},{"bytes",bytes ?? installer.Length}})));
    // The signature covers the ASCII text "head.body" with PKCS#1 v1.5 over SHA-256, which is what
    // RS256 names.
    return head + "." + body + "." + Part(Key.SignData(Encoding.ASCII.GetBytes(head + "." + body), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
  }
  static ControlledDelivery.VerifyPublisher Verifier(){ return PublisherManifest.ForKey(KeyId, Key.ExportParameters(false)); }

  [Fact]
  public void InstallsTheVerifiedInstallerThenActivates(){
    server.Publish("jelly-loop", "current", Sign("jelly-loop", "1.0.0-b8", installer), installer);
    var steps = new List<string>(); var percents = new List<int>(); ControlledDelivery.Release installed = null;
    ControlledDelivery.InstallFrom(server.Origin, "account-token", "library:read delivery:request", "jelly-loop", staging, Verifier(),
      (file, release) => { Assert.Equal(installer, File.ReadAllBytes(file)); installed = release; steps.Add("install"); },
      release => { Assert.Same(installed, release); steps.Add("activate"); }, percents.Add);
    Assert.Equal(new[]{"install", "activate"}, steps);
    Assert.Equal("1.0.0-b8", installed.Build);
    Assert.Equal(100, percents.Last());
    // Install gets the downloaded file first, and activate then gets the same Release object.
    // Progress ends at 100, and staging is left empty.
    Assert.Empty(Directory.GetFiles(staging));
  }

  [Fact]
  public void NothingIsRequestedWithoutTheDeliveryScope(){
    server.Publish("jelly-loop", "current", Sign("jelly-loop", "1.0.0-b8", installer), installer);
    Assert.Throws<InvalidOperationException>(() => ControlledDelivery.InstallFrom(server.Origin, "account-token", "library:read", "jelly-loop", staging, Verifier(), (f, r) => {}, r => {}));
    // Without delivery:request in the scope, the call throws before the server sees any request.
    Assert.Equal(0, server.Requests);
  }

  [Theory]
  [InlineData(1, false)]
  [InlineData(0, true)]
  public void ADownloadThatDiffersFromTheSignedManifestIsNeverInstalled(int extraBytes, bool otherHash){
    // The first case claims one byte more than is sent; the second signs a different hash.
    server.Publish("jelly-loop", "current", Sign("jelly-loop", "1.0.0-b8", installer, installer.Length + extraBytes, otherHash ? new string('0', 64) : null), installer);
    bool called = false;
    Assert.Throws<InvalidDataException>(() => ControlledDelivery.InstallFrom(server.Origin, "account-token", "delivery:request", "jelly-loop", staging, Verifier(), (f, r) => called = true, r => called = true));
    Assert.False(called);
    // Staging may never have been created, so either state passes as long as no file is left.
    Assert.True(!Directory.Exists(staging) || Directory.GetFiles(staging).Length == 0);
  }

  [Fact]
  public void AManifestForAnotherProductOrKeyIsRefused(){
    server.Publish("jelly-loop", "current", Sign("tokyo-1989", "1.0.0-b22", installer), installer);
    Assert.Throws<InvalidDataException>(() => ControlledDelivery.InstallFrom(server.Origin, "account-token", "delivery:request", "jelly-loop", staging, Verifier(), (f, r) => {}, r => {}));
    // The production verifier rejects a manifest signed with the test key.
    Assert.Throws<InvalidDataException>(() => ProductionPublisher.Verifier()(Sign("jelly-loop", "1.0.0-b8", installer)));
  }

  public void Dispose(){ server.Dispose(); }
}
