/*
 * Pins each file of a paid Windows release to a SHA-256 digest under the 64-bit Program Files root
 * or the Common Files VST3 folder. Those pins are used to check an installation, run the installer
 * when needed, and launch the standalone app. EnsureInstalled accepts only a Release whose
 * product, build and manifest digest equal the package's, skips the installer when all pins
 * already match, and re-verifies afterwards. OpenStandalone hashes the executable again just
 * before starting it and falls back to PreviousInstalledRelease on a mismatch.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
sealed class PaidWindowsPackage{private static readonly string ProgramDir=Environment.GetEnvironmentVariable("ProgramW6432")??Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);private static readonly string CommonDir=Environment.GetEnvironmentVariable("CommonProgramW6432")??Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);readonly string product,build,manifestDigest;readonly Dictionary<string,string> files=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
 internal readonly string IsolatedSetupRoot;internal PaidWindowsPackage PreviousInstalledRelease;
 /// <summary>
 /// Every release needs app pins. The product "wonderbox" must have no plugin pins, and every other
 /// product at least one. Digests here and in AddPins must be lowercase hex.
 /// </summary>
 internal PaidWindowsPackage(string product,string build,string manifestDigest,Dictionary<string,string> app,Dictionary<string,string> plugins,string isolatedSetupRoot=null){if(!PublisherManifest.SupportsProduct(product)||string.IsNullOrWhiteSpace(build)||!Regex.IsMatch(manifestDigest??"","\\A[a-f0-9]{64}\\z")||app.Count==0||(product=="wonderbox"?plugins.Count!=0:plugins.Count==0))throw new ArgumentException("Incomplete release profile");this.product=product;this.build=build;this.manifestDigest=manifestDigest;
  if(isolatedSetupRoot!=null)throw new ArgumentException("Isolated Setup requires a QA build");AddPins(ProgramDir,app);AddPins(Path.Combine(CommonDir,"VST3"),plugins);}
 /// <summary>
 /// The trailing separator on prefix stops a sibling folder whose name starts with the root's from
 /// passing StartsWith. A key such as "..\x.exe" resolves outside the root and is rejected, and a
 /// duplicate path makes Dictionary.Add throw.
 /// </summary>
 void AddPins(string root,Dictionary<string,string> pins){string prefix=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;foreach(var entry in pins){string path=Path.GetFullPath(Path.Combine(prefix,entry.Key));if(Path.IsPathRooted(entry.Key)||!path.StartsWith(prefix,StringComparison.OrdinalIgnoreCase)||!Regex.IsMatch(entry.Value??"","\\A[a-f0-9]{64}\\z"))throw new ArgumentException("Invalid installed component");files.Add(path,entry.Value);}}
 /// <summary>
 /// Text before the first hyphen: build "2.1.0-r5" gives "2.1.0", and a build without a hyphen is
 /// returned whole.
 /// </summary>
 internal string ProductVersion{get{return build.Split('-')[0];}}
 /// <summary>
 /// Stops at the first missing or mismatched file. Read errors propagate to the caller.
 /// </summary>
 bool Installed(){foreach(var entry in files){if(!File.Exists(entry.Key))return false;using(FileStream stream=File.OpenRead(entry.Key))using(SHA256 sha=SHA256.Create())if(!string.Equals(BitConverter.ToString(sha.ComputeHash(stream)).Replace("-",""),entry.Value,StringComparison.OrdinalIgnoreCase))return false;}return true;}
 internal bool MatchesInstalledRelease(){return Installed();}
 // Standalone audition must never become a generic executable launcher.
 internal string Standalone(string relative){string path=IsolatedSetupRoot==null?Path.GetFullPath(Path.Combine(ProgramDir,relative)):Path.Combine(IsolatedSetupRoot,"installed-app",Path.GetFileName(relative));return files.ContainsKey(path)&&File.Exists(path)?path:null;}
 /// <summary>
 /// The fallback passes the same full path, so it succeeds only if the previous package pins that
 /// path with a matching digest. The started process is not awaited.
 /// </summary>
 internal void OpenStandalone(string path){string expectedSha;if(path==null||!files.TryGetValue(path,out expectedSha))throw new IOException("找不到已安装的独立版。");using(FileStream stream=File.Open(path,FileMode.Open,FileAccess.Read,FileShare.Read))using(SHA256 sha=SHA256.Create()){if(!string.Equals(BitConverter.ToString(sha.ComputeHash(stream)).Replace("-",""),expectedSha,StringComparison.OrdinalIgnoreCase)){if(PreviousInstalledRelease!=null){PreviousInstalledRelease.OpenStandalone(path);return;}throw new InvalidDataException("独立版与安装清单不符。");}var start=new ProcessStartInfo(path);start.UseShellExecute=false;start.WorkingDirectory=Path.GetDirectoryName(path);using(Process.Start(start)){}}}
 internal void EnsureInstalled(string lockedSetup,ControlledDelivery.Release release){
  if(release.Product!=product||release.Build!=build||release.ManifestDigest!=manifestDigest)throw new InvalidDataException("Unrecognized installation profile");
  // When IsolatedSetupRoot is null, the installer is elevated through the shell's runas verb. Only
  // jelly-loop gets a /D target folder.
  if(Installed())return;string args=product=="jelly-loop"?"/S /D="+Path.Combine(ProgramDir,"MIREVIA","Jelly Loop"):"/S";var psi=new ProcessStartInfo(lockedSetup,args){UseShellExecute=IsolatedSetupRoot==null,Verb=IsolatedSetupRoot==null?"runas":"",WorkingDirectory=Path.GetDirectoryName(lockedSetup)};
  // A non-zero exit code, or Win32 error 1223 on an elevated start, becomes an InstallFailure;
  // other errors propagate.
  try{using(var process=Process.Start(psi)){process.WaitForExit();if(process.ExitCode!=0)throw InstallFailure.InstallerExit(process.ExitCode);}}catch(Win32Exception exception){if(exception.NativeErrorCode==1223&&psi.Verb=="runas")throw InstallFailure.Cancelled();throw;}
  // Read and access errors during re-verification are reported as the same component failure as a
  // hash mismatch.
  bool installed;try{installed=Installed();}catch(IOException){throw InstallFailure.Components();}catch(UnauthorizedAccessException){throw InstallFailure.Components();}if(!installed)throw InstallFailure.Components();}
 /// <summary>
 /// Derives from IOException, so callers catching IOException also receive it. Instances come only
 /// from the three factories.
 /// </summary>
 internal sealed class InstallFailure:IOException{InstallFailure(string message):base(message){}
  internal static InstallFailure Cancelled(){return new InstallFailure("已取消 Windows 安装授权。准备好后可重新安装。");}
  internal static InstallFailure InstallerExit(int code){return new InstallFailure("安装程序未完成（退出码 "+code.ToString(CultureInfo.InvariantCulture)+"）。请重试。");}
  internal static InstallFailure Components(){return new InstallFailure("已安装组件校验失败。请重试以修复安装。");}}
}
