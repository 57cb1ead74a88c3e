/*
 * Provides two self-checking parts of a desktop sign-in flow. PreviewOtp issues and checks a
 * six-digit code held in memory. DesktopGrant builds an authorization URL with a PKCE S256
 * challenge and a random state, validates the loopback redirect, and trades the returned code for
 * a bearer token. A grant must be used in order: construct, Authorize, then Exchange (or
 * ExchangeBody) once, because the state and verifier are fixed per instance and the consumed flag
 * blocks a second exchange. CheckLocalExchange drives that path against a node helper process,
 * then uses the token on the library, install, dual-check and logout endpoints.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;

/// <summary>
/// Holds at most one pending code; a new Send replaces the address, code, timestamp and attempt
/// budget of any earlier one.
/// </summary>
internal sealed class PreviewOtp
{
	string address;
	string code;
	DateTime sent;
	/// <summary>
	/// Attempts left for the current code, reset to 5 by each Send.
	/// </summary>
	int remaining;

	public string PreviewMessage
	{
		// Shows the pending code itself for local testing; once Verify succeeds, code is null and
		// the empty-state text is returned instead.
		get { return code == null ? "没有待验证邮件。" : address + " 的本地测试验证码：" + code; }
	}

	internal void Send(string email, DateTime now)
	{
		System.Net.Mail.MailAddress parsed;
		try { parsed = new System.Net.Mail.MailAddress(email); }
		catch (FormatException) { throw new ArgumentException("请输入有效的邮箱地址。"); }
		if (parsed.Address != email || !parsed.Host.Contains(".")) throw new ArgumentException("请输入有效的邮箱地址。");
		// Only a resend to the same address within one minute is refused; a different address
		// skips this check and replaces the pending code.
		if (email == address && now < sent.AddMinutes(1)) throw new ArgumentException("请在 60 秒后重新发送。");
		byte[] bytes = new byte[4];
		using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
		// Four random bytes reduced mod 1000000 and zero-padded to six digits, so a value of 42
		// becomes 000042.
		code = (BitConverter.ToUInt32(bytes, 0) % 1000000).ToString("D6", CultureInfo.InvariantCulture);
		address = email;
		sent = now;
		remaining = 5;
	}

	internal void Verify(string email, string value, DateTime now)
	{
		// A code is usable for under ten minutes and at most five attempts; sent at 12:00, a check
		// at exactly 12:10 is already rejected.
		if (code == null || now >= sent.AddMinutes(10) || remaining <= 0) throw new ArgumentException("验证码已失效，请重新发送。");
		// The attempt is counted before comparing, so wrong values, a wrong address and the
		// correct value all use up the budget.
		remaining--;
		if (address != email || code != value) throw new ArgumentException("验证码不正确，请检查后重试。");
		// Clearing the code makes it single-use and makes the next Verify report it as expired.
		code = null;
	}

	/// <summary>
	/// Returns false as soon as an expected rejection does not happen: an immediate resend, a wrong
	/// value, reuse of an accepted code, and a code sent at +1 minute checked at +11 minutes.
	/// </summary>
	internal static bool SelfTest()
	{
		PreviewOtp otp = new PreviewOtp();
		DateTime now = DateTime.UtcNow;
		otp.Send("preview@example.invalid", now);
		string accepted = otp.code;
		try { otp.Send("preview@example.invalid", now); return false; } catch (ArgumentException) { }
		try { otp.Verify("preview@example.invalid", "invalid", now); return false; } catch (ArgumentException) { }
		otp.Verify("preview@example.invalid", accepted, now);
		try { otp.Verify("preview@example.invalid", accepted, now); return false; } catch (ArgumentException) { }
		otp.Send("preview@example.invalid", now.AddMinutes(1));
		try { otp.Verify("preview@example.invalid", otp.code, now.AddMinutes(11)); return false; } catch (ArgumentException) { }
		return true;
	}
}

/// <summary>
/// One instance is one sign-in attempt: state and verifier are created once in the constructor and
/// reused by Authorize and ExchangeBody.
/// </summary>
internal sealed class DesktopGrant
{
	readonly Uri tokenEndpoint;
	readonly Uri callback;
	readonly string clientId;
	readonly string state;
	readonly string verifier;
	readonly string scope;
	/// <summary>
	/// Set by the first valid ExchangeBody; every later call on this instance is refused.
	/// </summary>
	bool consumed;

	internal bool WasConsumed { get { return consumed; } }

	static string Base64Url(byte[] bytes)
	{
		// Standard base64 made URL-safe and unpadded; 32 bytes give 43 characters.
		return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
	}

	static string RandomSecret()
	{
		byte[] bytes = new byte[32];
		using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
		return Base64Url(bytes);
	}

	internal DesktopGrant(Uri token, Uri redirect, string client, bool localPilot = false, string requestedScope = "installer:read")
	{
		if ((token.Scheme != "https" && (!localPilot || token.Scheme != "http" || token.Host != "127.0.0.1")) || redirect.Scheme != "http" || redirect.Host != "127.0.0.1" || redirect.Port <= 0 || redirect.Query != "" || redirect.Fragment != "" || string.IsNullOrWhiteSpace(client)) throw new ArgumentException("桌面会话配置无效。");
		scope = requestedScope;
		tokenEndpoint = token;
		callback = redirect;
		clientId = client;
		// state is echoed back by the server and checked in ExchangeBody; verifier stays local
		// until the exchange, and only its SHA-256 hash leaves in Authorize.
		state = RandomSecret();
		verifier = RandomSecret();
	}

	internal Uri Authorize(Uri endpoint)
	{
		// The authorization and token endpoints must share scheme, host and port.
		if (endpoint.GetLeftPart(UriPartial.Authority) != tokenEndpoint.GetLeftPart(UriPartial.Authority)) throw new ArgumentException("账户服务来源不一致。");
		// An empty parse gives a collection whose ToString emits URL-encoded key=value pairs
		// joined by &.
		System.Collections.Specialized.NameValueCollection values = HttpUtility.ParseQueryString("");
		using (SHA256 sha = SHA256.Create())
			values["code_challenge"] = Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
		values["code_challenge_method"] = "S256";
		values["state"] = state;
		values["client_id"] = clientId;
		values["scope"] = scope;
		values["response_type"] = "code";
		values["redirect_uri"] = callback.AbsoluteUri;
		// Any query already on endpoint is replaced, not merged.
		return new UriBuilder(endpoint) { Query = values.ToString() }.Uri;
	}

	internal string ExchangeBody(Uri returned)
	{
		System.Collections.Specialized.NameValueCollection values = HttpUtility.ParseQueryString(returned.Query);
		// The redirect must match the callback's scheme, host, port and path, have no fragment,
		// and carry exactly one state equal to ours and exactly one non-blank code;
		// state=a&state=a fails the single-value check.
		if (consumed || returned.GetLeftPart(UriPartial.Path) != callback.GetLeftPart(UriPartial.Path) || returned.Fragment != "" || values.GetValues("state") == null || values.GetValues("state").Length != 1 || values["state"] != state || values.GetValues("code") == null || values.GetValues("code").Length != 1 || string.IsNullOrWhiteSpace(values["code"])) throw new InvalidDataException("登录回跳无效，请重新登录。");
		// Marked before any network call, so a failed Exchange cannot be retried with this
		// instance.
		consumed = true;
		System.Collections.Specialized.NameValueCollection body = HttpUtility.ParseQueryString("");
		body["grant_type"] = "authorization_code";
		body["code"] = values["code"];
		body["redirect_uri"] = callback.AbsoluteUri;
		body["client_id"] = clientId;
		// redirect_uri and code_verifier pair with what Authorize sent, letting the server check
		// the verifier against the challenge.
		body["code_verifier"] = verifier;
		return body.ToString();
	}

	internal string Exchange(Uri returned)
	{
		string content = ExchangeBody(returned);
		HttpWebRequest request = (HttpWebRequest)WebRequest.Create(tokenEndpoint);
		request.Method = "POST";
		// Redirects are not followed, so the form with the verifier is posted only to the
		// configured token endpoint.
		request.AllowAutoRedirect = false;
		request.Timeout = 15000;
		request.ReadWriteTimeout = 15000;
		request.ContentType = "application/x-www-form-urlencoded";
		byte[] data = Encoding.ASCII.GetBytes(content);
		using (Stream stream = request.GetRequestStream()) stream.Write(data, 0, data.Length);
		using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
		using (StreamReader reader = new StreamReader(response.GetResponseStream()))
		{
			// GetResponse throws for error statuses; this catches redirects and other non-200
			// statuses it returns without throwing.
			if (response.StatusCode != System.Net.HttpStatusCode.OK) throw new IOException("桌面会话交换失败。");
			Token token = new JavaScriptSerializer().Deserialize<Token>(reader.ReadToEnd());
			// Accepted only as a Bearer token (any case) with a non-blank value, a positive
			// lifetime and exactly the requested scope string.
			if (token == null || !string.Equals(token.token_type, "Bearer", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(token.access_token) || token.expires_in <= 0 || token.scope != scope) throw new InvalidDataException("桌面会话权限与请求不符。");
			return token.access_token;
		}
	}

	/// <summary>
	/// Runs a full sign-in against the node helper: it prints its base URL, reads the authorization
	/// URL from stdin and calls back on the loopback listener. The flags pick the helper mode and
	/// extra checks; returns false on a mismatch or timeout and can throw on I/O or parse failures.
	/// </summary>
	internal static bool CheckLocalExchange(bool dual = false, bool b17 = false, bool staged = false, Action<string> installed = null, bool renewJelly = false, string tokyoDir = null)
	{
		// Port 0 lets the OS pick a free port, read back below to build the callback URL.
		System.Net.Sockets.TcpListener listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
		listener.Start();
		try
		{
			// staged wins over b17, which wins over dual, when choosing the helper argument.
			ProcessStartInfo start = new ProcessStartInfo("node.exe", staged ? "session-pilot.mjs --jelly-stage" : b17 ? "session-pilot.mjs --b17" : dual ? "session-pilot.mjs --dual" : "session-pilot.mjs") {
				WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
				UseShellExecute = false,
				CreateNoWindow = true,
				RedirectStandardInput = true,
				RedirectStandardOutput = true
			};
			// Removed first so an inherited value reaches the helper only when tokyoDir supplies
			// one.
			start.EnvironmentVariables.Remove("HUB_B17_VERIFIED_INSTALL");
			if (tokyoDir != null) start.EnvironmentVariables["HUB_B17_VERIFIED_INSTALL"] = tokyoDir;
			using (Process process = Process.Start(start))
			try
			{
				Task<string> urlLine = process.StandardOutput.ReadLineAsync();
				// The helper's first output line, its base URL, must arrive within 5 seconds.
				if (!urlLine.Wait(5000)) return false;
				Uri tokenBase = new Uri(urlLine.Result);
				if (tokenBase.Host != "127.0.0.1" || tokenBase.Scheme != "http") return false;
				Uri callback = new Uri("http://127.0.0.1:" + ((System.Net.IPEndPoint)listener.LocalEndpoint).Port + "/callback");
				// localPilot lets the http loopback token endpoint pass the constructor check.
				DesktopGrant grant = new DesktopGrant(new Uri(tokenBase, "/token"), callback, "hub-test", true);
				process.StandardInput.WriteLine(grant.Authorize(new Uri(tokenBase, "/authorize")).AbsoluteUri);
				Task<System.Net.Sockets.TcpClient> socketTask = listener.AcceptTcpClientAsync();
				if (!socketTask.Wait(6000)) return false;
				Uri received;
				using (System.Net.Sockets.TcpClient socket = socketTask.Result)
				using (System.Net.Sockets.NetworkStream stream = socket.GetStream())
				{
					stream.ReadTimeout = 3000;
					// Only the request line is read, such as GET /callback?state=...&code=...
					// HTTP/1.1; headers are ignored and an empty 200 is sent back.
					string[] requestLine = new StreamReader(stream).ReadLine().Split(' ');
					if (requestLine.Length != 3 || requestLine[0] != "GET" || !requestLine[1].StartsWith("/callback?")) return false;
					received = new Uri(callback, requestLine[1]);
					byte[] response = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
					stream.Write(response, 0, response.Length);
				}
				// Exchange validates the redirect through ExchangeBody before posting it.
				string bearer = grant.Exchange(received);
				Uri libraryUri = new Uri(tokenBase, "/library");
				using (System.Net.WebClient client = new System.Net.WebClient())
				{
					client.Proxy = null;
					client.Headers["Authorization"] = "Bearer " + bearer;
					Library library = new JavaScriptSerializer().Deserialize<Library>(client.DownloadString(libraryUri));
					// The token must unlock exactly one product with the expected id.
					if (library.products.Length != 1 || library.products[0] != "tokyo-1989") return false;
					if (renewJelly)
					{
						// Check the renewed entitlement without changing the installed JELLY file set.
						if (!staged || !Store.JellyInstalledMatches()) return false;
						JellyInstalled renewed = new JavaScriptSerializer().Deserialize<JellyInstalled>(client.UploadString(new Uri(tokenBase, "/installed-b7"), "POST", ""));
						// Both reported states must be ready, for build 7 and the local-demo
						// subject.
						if (renewed.subject != "local-demo" || renewed.build != 7 || renewed.states == null || renewed.states.Length != 2 || Array.Exists(renewed.states, delegate(string state) { return state != "ready"; })) return false;
					}
					else if (staged)
					{
						// A fresh folder per run keeps concurrent or leftover stages apart.
						string stage = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "qa-b7-stage", Guid.NewGuid().ToString("N"));
						Directory.CreateDirectory(stage);
						string setup = Path.Combine(stage, "Jelly-Loop-B7-Setup.exe");
						try
						{
							client.DownloadFile(new Uri(tokenBase, "/hub/v1/products/jelly-loop/releases/b7/installer"), setup);
							string hash;
							using (FileStream file = File.OpenRead(setup))
							using (SHA256 sha = SHA256.Create())
							{
								// Length is checked before hashing; both length and digest must
								// equal the fixed expected values.
								if (file.Length != 122199993) throw new InvalidDataException("Setup length");
								hash = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
							}
							if (hash != "88e88bdbf79923a968ed5e194e6e220693ef8c2d793dae19373c5b1df7033361") throw new InvalidDataException("Setup hash");
							if (installed != null)
							{
								// Never reinstall over an existing matching installation; still verify its files.
								if (!Store.JellyInstalledMatches())
								{
									// Re-open and hash the setup file immediately before launching it.
									using (FileStream locked = File.Open(setup, FileMode.Open, FileAccess.Read, FileShare.Read))
									using (SHA256 sha = SHA256.Create())
									{
										if (BitConverter.ToString(sha.ComputeHash(locked)).Replace("-", "").ToLowerInvariant() != hash)
											throw new InvalidDataException("Setup hash");
										// The runas verb needs shell execution and elevates the
										// silent setup; the call blocks until it ends and only
										// exit code 0 counts.
										using (Process setupProcess = Process.Start(new ProcessStartInfo(setup, "/allusers /S") { UseShellExecute = true, Verb = "runas" }))
										{
											setupProcess.WaitForExit();
											if (setupProcess.ExitCode != 0) throw new IOException("JELLY 安装未完成。");
										}
									}
								}
								if (!Store.JellyInstalledMatches()) throw new InvalidDataException("安装后的 B7 文件未通过核对。");
								string json = client.UploadString(new Uri(tokenBase, "/installed-b7"), "POST", "");
								JellyInstalled result = new JavaScriptSerializer().Deserialize<JellyInstalled>(json);
								if (result.subject != "local-demo" || result.build != 7 || result.states == null || result.states.Length != 2 || Array.Exists(result.states, delegate(string state) { return state != "ready"; })) return false;
								// ProgramW6432 is preferred so the 64-bit Program Files path is
								// reported even from a 32-bit process.
								installed(Path.Combine(Environment.GetEnvironmentVariable("ProgramW6432") ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Jelly Loop", "Jelly Loop.exe"));
							}
							else
							{
								JavaScriptSerializer json = new JavaScriptSerializer();
								// Without an installer callback the verified setup is handed off
								// by file, written as .tmp then renamed so a watcher never reads a
								// partial staged.json.
								File.WriteAllText(Path.Combine(stage, "staged.tmp"), json.Serialize(new { setup = setup, bytes = 122199993, sha256 = hash, subject = "local-demo" }));
								File.Move(Path.Combine(stage, "staged.tmp"), Path.Combine(stage, "staged.json"));
								// Polls every 250 ms for up to 14 minutes for the other side to
								// drop installed.signal.
								DateTime deadline = DateTime.UtcNow.AddMinutes(14);
								while (!File.Exists(Path.Combine(stage, "installed.signal")))
								{
									if (DateTime.UtcNow >= deadline) return false;
									System.Threading.Thread.Sleep(250);
								}
								string readback = client.UploadString(new Uri(tokenBase, "/installed-b7"), "POST", "");
								File.WriteAllText(Path.Combine(stage, "readback.tmp"), readback);
								File.Move(Path.Combine(stage, "readback.tmp"), Path.Combine(stage, "readback.json"));
							}
						}
						finally
						{
							// Cleanup runs only on the callback path; the file handoff leaves its
							// folder for the other side. Directory.Delete here is not recursive,
							// so the folder must be empty.
							if (installed != null)
							{
								File.Delete(setup);
								Directory.Delete(stage);
							}
						}
					}
					if (dual)
					{
						string dualJson = client.UploadString(new Uri(tokenBase, "/dual-check"), "POST", "");
						// Without a callback the raw JSON is saved, under a name chosen by b17.
						if (installed == null) File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, b17 ? "b17-session-result.json" : "dual-test-result.json"), dualJson);
						else
						{
							TokyoInstalled result = new JavaScriptSerializer().Deserialize<TokyoInstalled>(dualJson);
							if (result.subject != "local-demo" || !result.tokyo.standaloneReady || !result.tokyo.brokerReady) return false;
							installed(Path.Combine(result.tokyo.installDir, "TOKYO 1989.exe"));
						}
					}
					// After logout the same token must be rejected with 401; a successful download
					// returns false.
					client.UploadString(new Uri(tokenBase, "/logout"), "POST", "");
					try { client.DownloadString(libraryUri); return false; }
					catch (System.Net.WebException exception)
					{
						// After logout the library request must fail with 401.
						using (HttpWebResponse response = exception.Response as HttpWebResponse)
							return response != null && response.StatusCode == System.Net.HttpStatusCode.Unauthorized;
					}
				}
			}
			finally
			{
				// Runs on every exit path so the helper never outlives the check.
				if (!process.HasExited) { process.Kill(); process.WaitForExit(3000); }
			}
		}
		finally
		{
			listener.Stop();
		}
	}

	/// <summary>
	/// Offline check: a wrong state is refused, the body's verifier hashes to the sent challenge,
	/// and a second exchange of a valid redirect is refused.
	/// </summary>
	internal static bool SelfTest()
	{
		Uri callback = new Uri("http://127.0.0.1:4192/callback");
		DesktopGrant grant = new DesktopGrant(new Uri("https://login.invalid/token"), callback, "hub-test");
		System.Collections.Specialized.NameValueCollection parts = HttpUtility.ParseQueryString(grant.Authorize(new Uri("https://login.invalid/authorize")).Query);
		try { grant.ExchangeBody(new Uri(callback + "?state=other&code=test")); return false; }
		catch (InvalidDataException) { }
		Uri valid = new Uri(callback + "?state=" + parts["state"] + "&code=test");
		System.Collections.Specialized.NameValueCollection body = HttpUtility.ParseQueryString(grant.ExchangeBody(valid));
		using (SHA256 sha = SHA256.Create())
		if (Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(body["code_verifier"]))) != parts["code_challenge"]) return false;
		try { grant.ExchangeBody(valid); return false; }
		catch (InvalidDataException) { return true; }
	}

	/// <summary>
	/// JSON shapes read by JavaScriptSerializer; property names match the server's keys.
	/// </summary>
	public sealed class Token
	{
		public string device_session { get; set; }
		public string token_type { get; set; }
		public string access_token { get; set; }
		public int expires_in { get; set; }
		public string scope { get; set; }
	}

	public sealed class Library
	{
		public string[] products { get; set; }
	}

	public sealed class JellyInstalled
	{
		public string subject { get; set; }
		public int build { get; set; }
		public string[] states { get; set; }
	}

	public sealed class TokyoInstalled
	{
		public string subject { get; set; }
		public TokyoResult tokyo { get; set; }
	}

	public sealed class TokyoResult
	{
		public string installDir { get; set; }
		public bool standaloneReady { get; set; }
		public bool brokerReady { get; set; }
	}
}
