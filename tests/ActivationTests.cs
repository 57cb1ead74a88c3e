/*
 * Runs both native activation paths against shell scripts that log each request and reply with
 * fixed JSON. Native activation must match the script's SHA-256 and then the build and key id the
 * script echoes. Legacy activation must match the release's build and manifest before it starts
 * the helper. A missing log file proves that a script never ran.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

public class NativeActivationTests {
  /// <summary>
  /// xUnit makes a new instance for each test, so each test gets its own empty folder for the
  /// script, its log and the state.
  /// </summary>
  readonly string dir = Files.Temp("native");
  // The broker logs each operation it is asked for and answers protocol with the given build and key id.
  string Broker(int build, string keyId){
    // $0 is the script's own path, so the log lands beside it as helper.sh.log. Each
    // "operation":"name" pair is appended from the request file $1, and the reply goes to $2.
    return Files.Script(dir, "grep -o '\"operation\":\"[a-z-]*\"' \"$1\" >> \"$0.log\"\nprintf '{\"ok\":true,\"version\":1,\"build\":" + build + ",\"keyId\":\"" + keyId + "\",\"product\":\"jelly-loop\"}' > \"$2\"");
  }
  PaidNativeActivation Activation(string broker, string brokerHash){
    // Build 8 and this key id are what the broker's reply must repeat. The state folder sits
    // inside dir, so each test starts with none.
    return new PaidNativeActivation("jelly-loop", broker, brokerHash, 8, "jelly-loop-v1-test", new Dictionary<string,string>{{"standalone", new string('a', 64)}}, new string('b', 64), Path.Combine(dir, "state"));
  }
  static readonly ControlledDelivery.Release Release = new ControlledDelivery.Release{Product = "jelly-loop", Platform = "windows-x64", Build = "1.0.0-b8", ManifestDigest = new string('c', 64)};

  [Fact]
  public void RenewalWithNothingActivatedDoesNothing(){
    string broker = Broker(8, "jelly-loop-v1-test");
    Activation(broker, Files.Sha(broker)).RenewIfDue();
    // With no earlier activation there is no Renewals folder and no broker run.
    Assert.False(Directory.Exists(Path.Combine(dir, "state", "Renewals")));
    Assert.False(File.Exists(broker + ".log"));
  }

  [Fact]
  public void ABrokerWithAnotherHashIsNeverRun(){
    string broker = Broker(8, "jelly-loop-v1-test");
    // The expected hash is not the script's SHA-256, so activation must refuse before running it.
    Assert.Throws<InvalidDataException>(() => Activation(broker, new string('0', 64)).Activate("account-token", Release));
    Assert.False(File.Exists(broker + ".log"));
  }

  [Theory]
  [InlineData(9, "jelly-loop-v1-test")]
  [InlineData(8, "jelly-loop-v1-other")]
  public void ABrokerOfAnotherBuildOrKeyIsRefusedBeforeAnyLeaseRequest(int build, string keyId){
    string broker = Broker(build, keyId);
    Assert.Throws<InvalidDataException>(() => Activation(broker, Files.Sha(broker)).Activate("account-token", Release));
    // The log holds only the protocol operation. A mismatched build or key id stops activation
    // right after that first exchange.
    Assert.Equal("\"operation\":\"protocol\"", File.ReadAllText(broker + ".log").Trim());
  }

  [Fact]
  public void BitpopIsExpiredOnlyWithAllFourFields(){
    Func<object,object,object,object,Dictionary<string,object>> status = (ready, state, generation, expires) =>
      new Dictionary<string,object>{{"ready", ready}, {"state", state}, {"generation", generation}, {"expiresAt", expires}};
    // Only this status counts as expired: not ready, state verify-online, a non-zero generation
    // and expiresAt as a long. Each line below changes one field, including expiresAt given as a
    // string or left out.
    Assert.True(PaidNativeActivation.IsBitpopExpired(status(false, "verify-online", 3, 1800000000L)));
    Assert.False(PaidNativeActivation.IsBitpopExpired(status(true, "verify-online", 3, 1800000000L)));
    Assert.False(PaidNativeActivation.IsBitpopExpired(status(false, "ready", 3, 1800000000L)));
    Assert.False(PaidNativeActivation.IsBitpopExpired(status(false, "verify-online", 0, 1800000000L)));
    Assert.False(PaidNativeActivation.IsBitpopExpired(status(false, "verify-online", 3, "1800000000")));
    Assert.False(PaidNativeActivation.IsBitpopExpired(new Dictionary<string,object>{{"ready", false}, {"state", "verify-online"}, {"generation", 3}}));
    Assert.False(PaidNativeActivation.IsBitpopExpired(null));
  }
}

public class LegacyBitpopActivationTests {
  /// <summary>
  /// The helper is built with this build and manifest pair, and Release repeats it, so only a
  /// changed build or manifest is refused.
  /// </summary>
  const string Build = "1.0.0-b13", Manifest = "c09b8e006556f5fd678249a4bc09868a868d93a9b03945a279fc29c3971fc47e";
  readonly string dir = Files.Temp("legacy");
  static readonly ControlledDelivery.Release Release = new ControlledDelivery.Release{Product = "mirevia-8bit", Build = Build, ManifestDigest = Manifest};
  // The helper logs each request line and answers with the given JSON and exit code.
  LegacyBitpopActivation Helper(string answer, int exit = 0){
    // The script reads one request line from stdin, appends it to the log, prints the answer and
    // exits with the given code.
    string helper = Files.Script(dir, "read line\necho \"$line\" >> \"$0.log\"\nprintf '%s' '" + answer + "'\nexit " + exit);
    return new LegacyBitpopActivation(helper, Files.Sha(helper), Build, Manifest, true);
  }

  [Fact]
  public void AReadyHelperEndsTheActivationWithoutAServerCall(){
    Helper("{\"version\":1,\"product\":\"mirevia-8bit\",\"ok\":true,\"ready\":true}").Activate("account-token", Release);
    // Exactly one logged line means a ready reply ends activation after the first helper request.
    Assert.Single(File.ReadAllLines(Path.Combine(dir, "helper.sh.log")));
  }

  [Fact]
  public void AReleaseOfAnotherBuildOrManifestIsRefusedBeforeTheHelperRuns(){
    var activation = Helper("{\"version\":1,\"product\":\"mirevia-8bit\",\"ok\":true,\"ready\":true}");
    Assert.Throws<InvalidDataException>(() => activation.Activate("t", new ControlledDelivery.Release{Product = "mirevia-8bit", Build = "0.1.0-b12", ManifestDigest = Manifest}));
    Assert.Throws<InvalidDataException>(() => activation.Activate("t", new ControlledDelivery.Release{Product = "mirevia-8bit", Build = Build, ManifestDigest = new string('d', 64)}));
    Assert.False(File.Exists(Path.Combine(dir, "helper.sh.log")));
  }

  [Fact]
  public void AHelperAnsweringAnotherVersionIsRefused(){
    var error = Assert.Throws<InvalidDataException>(() => Helper("{\"version\":2,\"product\":\"mirevia-8bit\",\"ok\":true,\"ready\":true}").Activate("t", Release));
    Assert.Equal("本机授权组件版本不符。", error.Message);
  }

  [Theory]
  [InlineData("INSTALLATION_LIMIT", "此授权的两台设备额度已满，请联系支持处理换机。")]
  [InlineData("SOMETHING_NEW", "自动激活未完成，请重试。")]
  public void RefusalCodesMapToTheirMessages(string code, string message){
    // An ok:false reply with exit code 3 surfaces as Refused. A known code gets its own message,
    // and an unknown one falls back to a generic retry message.
    var error = Assert.Throws<LegacyBitpopActivation.Refused>(() => Helper("{\"version\":1,\"product\":\"mirevia-8bit\",\"ok\":false,\"error\":\"" + code + "\"}", 3).Activate("t", Release));
    Assert.Equal(message, error.Message);
  }
}
