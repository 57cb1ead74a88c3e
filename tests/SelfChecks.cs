using System.IO;
using Xunit;

public class SelfChecks {
  [Fact] public void PreviewOtpSelfTest(){ Assert.True(PreviewOtp.SelfTest()); }
  [Fact] public void DesktopGrantSelfTest(){ Assert.True(DesktopGrant.SelfTest()); }
  [Fact] public void DeliveryScopesAndPreconditions(){ Assert.True(ControlledDelivery.CheckClosed()); }
  [Fact] public void LeaseBoundaries(){ Assert.True(OfflineLease.CheckBoundaries()); }
  [Fact] public void LeaseSharedVectors(){ Assert.True(OfflineLease.CheckSharedVectors(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory,"leaseTimeProfile.json"))); }
}
