/*
 * Test helpers that make unique temp folders, give a file's SHA-256 as lowercase hex, write UTF-8
 * without a BOM and create executable shell scripts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;

static class Files {
  internal static string Temp(string name){ string dir = Path.Combine(Path.GetTempPath(), "hub-" + name + "-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir); return dir; }
  internal static string Sha(string path){ using(var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", "").ToLowerInvariant(); }
  /// <summary>
  /// No BOM is written, so a script's first bytes are #! and its shebang line works.
  /// </summary>
  internal static string Write(string path, string text){ Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path, text, new UTF8Encoding(false)); return path; }
  /// <summary>An executable shell script standing in for a native helper the test makes.</summary>
  internal static string Script(string dir, string body){
    string path = Write(Path.Combine(dir, "helper.sh"), "#!/bin/sh\n" + body + "\n");
    // Waits for chmod +x to finish, so the script can run as soon as it is returned. This needs
    // chmod on the PATH.
    using(var chmod = Process.Start(new ProcessStartInfo("chmod", "+x \"" + path + "\""){UseShellExecute = false})) chmod.WaitForExit();
    return path;
  }
}
