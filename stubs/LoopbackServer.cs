// Stand-in scaffolding: the HTTP listener that the server stand-ins in stubs/ run on. It listens on
// 127.0.0.1 only, on a free port, and hands each request to the stand-in's handler.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

internal sealed class LoopbackServer : IDisposable {
  readonly HttpListener listener = new HttpListener();
  internal readonly Uri Origin;

  internal LoopbackServer(Action<HttpListenerContext> handle){
    var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
    int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
    Origin = new Uri("http://127.0.0.1:" + port + "/");
    listener.Prefixes.Add(Origin.AbsoluteUri); listener.Start();
    Task.Run(() => {
      while(listener.IsListening){
        HttpListenerContext context;
        try{ context = listener.GetContext(); }catch(Exception){ return; }
        try{ handle(context); }catch(Exception){ context.Response.StatusCode = 500; }
        try{ context.Response.Close(); }catch(Exception){}
      }
    });
  }

  internal static void Reply(HttpListenerContext context, int status, string json){
    byte[] body = Encoding.UTF8.GetBytes(json);
    context.Response.StatusCode = status; context.Response.ContentType = "application/json";
    context.Response.ContentLength64 = body.Length; context.Response.OutputStream.Write(body, 0, body.Length);
  }

  public void Dispose(){ listener.Close(); }
}
