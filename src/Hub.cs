using System;
using System.Windows;

/// <summary>
/// The start: the Store window with its device session and paid renewal, or with the single argument
/// --renew one renewal pass over the installed products, whose result is the exit code.
/// </summary>
static class Hub {
  [STAThread]
  static int Main(string[] args){
    if(args.Length==1 && args[0]=="--renew") return Store.RenewInstalled();
    Application app=new Application();
    Store store=new Store();
    store.StartDeviceSession();
    store.StartPaidRenewal();
    return app.Run(store);
  }
  /// <summary>
  /// The sample account owns the two products of the isolated test page.
  /// </summary>
  internal static bool IsPilot(string id){return id=="jelly"||id=="tokyo";}
  /// <summary>
  /// Only Jelly Loop's installed files can be verified here; nothing can say so for Tokyo.
  /// </summary>
  internal static bool SampleReady(string id){return id=="jelly"&&Store.JellyInstalledMatches();}
}
