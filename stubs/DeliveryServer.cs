// Stand-in for the product delivery server that ControlledDelivery talks to (the real one cannot be
// had here). It keeps the releases published to it, and for an account bearer it accepts, issues a
// short-lived single-use download ticket with the release's signed manifest, then serves that
// release's installer for the ticket. It runs on 127.0.0.1 only.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;

internal sealed class DeliveryServer : IDisposable {
  sealed class Published { internal string Manifest; internal byte[] Installer; }
  readonly string accountBearer;
  readonly Dictionary<string,Published> releases = new Dictionary<string,Published>();
  readonly Dictionary<string,Tuple<Published,DateTime>> tickets = new Dictionary<string,Tuple<Published,DateTime>>();
  readonly LoopbackServer server;
  int requests;
  internal Uri Origin { get { return server.Origin; } }
  internal int Requests { get { return requests; } }

  internal DeliveryServer(string accountBearer){ this.accountBearer = accountBearer; server = new LoopbackServer(Handle); }

  internal void Publish(string product, string release, string manifest, byte[] installer){
    lock(releases) releases[product + "/" + release] = new Published { Manifest = manifest, Installer = installer };
  }

  void Handle(HttpListenerContext context){
    Interlocked.Increment(ref requests);
    string auth = context.Request.Headers["Authorization"] ?? "";
    string credential = auth.StartsWith("Bearer ", StringComparison.Ordinal) ? auth.Substring(7) : null;
    string path = context.Request.Url.AbsolutePath;
    if(context.Request.HttpMethod == "POST" && path == "/hub/v1/deliveries"){
      if(credential != accountBearer){ context.Response.StatusCode = 401; return; }
      var request = new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(new StreamReader(context.Request.InputStream).ReadToEnd());
      Published found;
      lock(releases) releases.TryGetValue(request["product"] + "/" + request["release"], out found);
      if(found == null || !Equals(request["platform"], "windows-x64")){ context.Response.StatusCode = 404; return; }
      byte[] random = new byte[24]; using(var rng = RandomNumberGenerator.Create()) rng.GetBytes(random);
      string ticket = Convert.ToBase64String(random).Replace('+', '-').Replace('/', '_');
      lock(tickets) tickets[ticket] = Tuple.Create(found, DateTime.UtcNow.AddSeconds(120));
      LoopbackServer.Reply(context, 201, new JavaScriptSerializer().Serialize(new { ticket, expires_in = 120, manifest = found.Manifest, download_path = "/hub/v1/installer" }));
    }else if(context.Request.HttpMethod == "GET" && path == "/hub/v1/installer"){
      Tuple<Published,DateTime> entry = null;
      // A ticket is good for one download before it expires.
      lock(tickets) if(credential != null && tickets.TryGetValue(credential, out entry)) tickets.Remove(credential);
      if(entry == null || entry.Item2 < DateTime.UtcNow){ context.Response.StatusCode = 401; return; }
      context.Response.StatusCode = 200; context.Response.ContentType = "application/octet-stream";
      context.Response.ContentLength64 = entry.Item1.Installer.Length;
      context.Response.OutputStream.Write(entry.Item1.Installer, 0, entry.Item1.Installer.Length);
    }else context.Response.StatusCode = 404;
  }

  public void Dispose(){ server.Dispose(); }
}
