/*
 * Lays out installed test files under a temp root and checks a package that pins each file's
 * relative path to its SHA-256. The static constructor points the 64-bit Program Files and Common
 * Files variables at that root before the package is used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

public class InstalledPackageTests {
  /// <summary>
  /// Every test in the class shares this root. Each test adds its own Guid folder, so their files
  /// never collide.
  /// </summary>
  static readonly string Root = Files.Temp("programs");
  static InstalledPackageTests(){
    // PaidWindowsPackage reads both folders once, when the class is first used.
    Environment.SetEnvironmentVariable("ProgramW6432", Path.Combine(Root, "Program Files"));
    Environment.SetEnvironmentVariable("CommonProgramW6432", Path.Combine(Root, "Common Files"));
  }
  const string Manifest = "c09b8e006556f5fd678249a4bc09868a868d93a9b03945a279fc29c3971fc47e";
  readonly string app = Files.Write(Path.Combine(Root, "Program Files", "MIREVIA", Guid.NewGuid().ToString("N"), "App.exe"), "app");
  readonly string plugin = Files.Write(Path.Combine(Root, "Common Files", "VST3", "MIREVIA", Guid.NewGuid().ToString("N"), "Plugin.vst3"), "plugin");

  /// <summary>
  /// Strips the folder prefix and its separator. For example, Root/Program
  /// Files/&lt;folder&gt;/&lt;guid&gt;/App.exe gives &lt;folder&gt;/&lt;guid&gt;/App.exe.
  /// </summary>
  string Relative(string path, string folder){ return path.Substring(Path.Combine(Root, folder).Length + 1); }
  PaidWindowsPackage Package(){
    return new PaidWindowsPackage("jelly-loop", "1.0.0-b8", Manifest,
      new Dictionary<string,string>{{Relative(app, "Program Files"), Files.Sha(app)}},
      new Dictionary<string,string>{{Relative(plugin, Path.Combine("Common Files", "VST3")), Files.Sha(plugin)}});
  }
  static ControlledDelivery.Release Release(string build){ return new ControlledDelivery.Release{Product = "jelly-loop", Build = build, ManifestDigest = Manifest}; }

  [Fact]
  public void AMatchingInstallStartsNoInstallerAndAnotherBuildIsRefused(){
    // The setup path does not exist, so the first call passes only if a matching install starts no
    // installer.
    var package = Package();
    package.EnsureInstalled(Path.Combine(Root, "no-such-setup.exe"), Release("1.0.0-b8"));
    Assert.True(package.MatchesInstalledRelease());
    Assert.Throws<InvalidDataException>(() => package.EnsureInstalled(Path.Combine(Root, "no-such-setup.exe"), Release("1.0.0-b7")));
  }

  [Fact]
  public void StandaloneNamesOnlyAPinnedFileThatExists(){
    var package = Package();
    Files.Write(Path.Combine(Path.GetDirectoryName(app), "Other.exe"), "other");
    Assert.Equal(app, package.Standalone(Relative(app, "Program Files")));
    // Other.exe exists beside the app but is not pinned, so Standalone does not return it.
    Assert.Null(package.Standalone(Path.Combine(Path.GetDirectoryName(Relative(app, "Program Files")), "Other.exe")));
    File.Delete(app);
    Assert.Null(package.Standalone(Relative(app, "Program Files")));
  }

  [Fact]
  public void OpenStandaloneRefusesAnUnpinnedPathOrAChangedFile(){
    var package = Package();
    Assert.Throws<IOException>(() => package.OpenStandalone(Path.Combine(Root, "Program Files", "Other.exe")));
    File.WriteAllText(app, "changed");
    // An unpinned path throws IOException; a pinned file whose content has changed throws
    // InvalidDataException.
    Assert.Throws<InvalidDataException>(() => package.OpenStandalone(app));
  }
}
