/*
 * Runs each component's built-in self-check. Also checks that an offline lease keeps itself unless
 * a replacement is for the same product and expires later.
 */
using System.IO;
using Xunit;

public class SelfChecks {
  [Fact] public void PreviewOtpSelfTest(){ Assert.True(PreviewOtp.SelfTest()); }
  [Fact] public void DesktopGrantSelfTest(){ Assert.True(DesktopGrant.SelfTest()); }
  [Fact] public void DeliveryScopesAndPreconditions(){ Assert.True(ControlledDelivery.CheckClosed()); }
  [Fact] public void LeaseBoundaries(){ Assert.True(OfflineLease.CheckBoundaries()); }
  /// <summary>
  /// Reads leaseTimeProfile.json from the test output folder, so the file must be copied there.
  /// </summary>
  [Fact] public void LeaseSharedVectors(){ Assert.True(OfflineLease.CheckSharedVectors(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory,"leaseTimeProfile.json"))); }
}

public class OfflineLeaseTests {
  const long Issued = 1800000000;
  static readonly OfflineLease Lease = IssuedAt("jelly-loop", Issued);
  /// <summary>
  /// RenewAfter is ValidSeconds minus RenewalLeadSeconds after issue, and Expires is ValidSeconds
  /// after issue.
  /// </summary>
  static OfflineLease IssuedAt(string product, long issued){ return new OfflineLease(product, issued, issued + OfflineLease.ValidSeconds - OfflineLease.RenewalLeadSeconds, issued + OfflineLease.ValidSeconds); }

  [Fact]
  public void AReplacementForAnotherProductOrThatExpiresNoLaterIsNotTaken(){
    long renew = Lease.RenewAfter, expired = Lease.Expires + 1;
    Assert.Same(Lease, Lease.Refresh(renew, () => IssuedAt("tokyo-1989", renew)));
    // The same issue time gives the same expiry, which is not later, so Same confirms the original
    // lease is kept.
    Assert.Same(Lease, Lease.Refresh(renew, () => IssuedAt("jelly-loop", Issued)));
    Assert.Same(Lease, Lease.RecoverExpired(expired, () => IssuedAt("tokyo-1989", expired)));
    Assert.Same(Lease, Lease.RecoverExpired(expired, () => IssuedAt("jelly-loop", Issued)));
  }
}
