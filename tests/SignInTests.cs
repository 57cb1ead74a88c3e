/*
 * Checks saved device sessions, the preview one-time code and the desktop authorization grant.
 * Sessions are stored under a temp folder and bound to a machine value, and every post is counted
 * so tests can prove no network call happened. The grant tests run a loopback token server that
 * answers with a chosen scope.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Web;
using Xunit;

public class SavedDeviceLoginTests {
  const string Issuer = "https://mirevia.com";
  readonly string dir = Files.Temp("session");
  readonly string id = Guid.NewGuid().ToString("D");
  /// <summary>
  /// Counts calls to the post delegate, which always returns null.
  /// </summary>
  int posts;
  DeviceSessionClient Client(string machine = "machine-a"){
    return new DeviceSessionClient(new WindowsSessionStore(dir, Issuer, machine), "MIREVIA.Hub.Test", (route, input) => { posts++; return null; });
  }

  [Fact]
  public void ASavedEnrolmentIsReadBackOnThisMachineOnly(){
    Client().SaveEnrollment(id, "refresh-1", "buyer@example.com");
    var saved = Client().SavedSession();
    Assert.Equal(id, saved.Id);
    Assert.Equal("buyer@example.com", saved.Email);
    Assert.True(Client().HasSession(id));
    Assert.False(Client().HasSession(Guid.NewGuid().ToString("D")));
    // Another machine value cannot read the saved session; any CryptographicException subtype
    // passes.
    Assert.ThrowsAny<CryptographicException>(() => Client("machine-b").SavedSession());
    Assert.Equal(0, posts);
  }

  [Fact]
  public void ASessionIdThatIsNotAGuidIsRefusedAndNothingSavedGivesNull(){
    Assert.Throws<InvalidDataException>(() => Client().SaveEnrollment("not-a-guid", "refresh-1", "buyer@example.com"));
    Assert.Null(Client().SavedSession());
    // With nothing saved, Refresh gives null without posting.
    Assert.Null(Client().Refresh());
    Assert.False(Client().HasSession("not-a-guid"));
    Assert.Equal(0, posts);
  }
}

public class PreviewOtpTests {
  /// <summary>
  /// The code is the last six characters of the preview message.
  /// </summary>
  static string Code(PreviewOtp otp){ string message = otp.PreviewMessage; return message.Substring(message.Length - 6); }

  [Fact]
  public void TheRightCodeIsRefusedAfterFiveWrongTries(){
    var otp = new PreviewOtp(); DateTime now = DateTime.UtcNow;
    otp.Send("buyer@example.com", now);
    // Picks a guess that always differs from the real code.
    string code = Code(otp), wrong = code == "000000" ? "111111" : "000000";
    for(int i = 0; i < 5; i++) Assert.Throws<ArgumentException>(() => otp.Verify("buyer@example.com", wrong, now));
    // After five failures, even the right code throws.
    Assert.Throws<ArgumentException>(() => otp.Verify("buyer@example.com", code, now));
  }

  [Fact]
  public void ACodeForAnotherAddressCanBeSentAtOnce(){
    var otp = new PreviewOtp(); DateTime now = DateTime.UtcNow;
    otp.Send("buyer@example.com", now);
    otp.Send("other@example.com", now);
    // Code reads the latest message, which is the one sent to the second address.
    otp.Verify("other@example.com", Code(otp), now);
  }
}

public class DesktopGrantTests {
  static readonly Uri Callback = new Uri("http://127.0.0.1:4192/callback");

  [Fact]
  public void AuthorizeRefusesAnEndpointOnAnotherOrigin(){
    var grant = new DesktopGrant(new Uri("https://login.mirevia.com/token"), Callback, "hub-test");
    Assert.Throws<ArgumentException>(() => grant.Authorize(new Uri("https://login.example.com/authorize")));
  }

  [Theory]
  [InlineData("installer:read", true)]
  [InlineData("installer:read library:read", false)]
  public void ExchangeTakesOnlyABearerOfExactlyTheRequestedScope(string granted, bool accepted){
    using(var server = new LoopbackServer(context => LoopbackServer.Reply(context, 200, "{\"token_type\":\"Bearer\",\"access_token\":\"pilot-token\",\"expires_in\":60,\"scope\":\"" + granted + "\"}"))){
      var grant = new DesktopGrant(new Uri(server.Origin, "/token"), Callback, "hub-test", true);
      // The state from the authorize URL is echoed back in the callback with code c1, as a browser
      // redirect would do.
      string state = HttpUtility.ParseQueryString(grant.Authorize(new Uri(server.Origin, "/authorize")).Query)["state"];
      Uri returned = new Uri(Callback + "?state=" + Uri.EscapeDataString(state) + "&code=c1");
      // Only the single-scope grant yields the token; the wider grant throws.
      if(accepted) Assert.Equal("pilot-token", grant.Exchange(returned));
      else Assert.Throws<InvalidDataException>(() => grant.Exchange(returned));
    }
  }
}
