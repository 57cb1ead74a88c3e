/*
 * Builds the store's paid-product surfaces and the account plumbing behind them. The operator page
 * lays out two test rows, each backed by an OperatorSlot, and OperatorOpen and OperatorClick drive
 * those rows by raising click events in code. For customers, the account state (accountToken,
 * ownedIds, accountScopes) decides through ProfileForAccount and DeliveryProfileForAccount which
 * PaidProfile PaidAction wires to an install button, progress bar and status line handled by a
 * PaidInstall. RenewInstalled walks the static profile registry built by RegisterPaidProfiles,
 * while StartPaidRenewal and StartDeviceSession attach timers and window events that keep licences
 * and the device login alive. CustomerAccountInterrupted clears the account state that those
 * checks read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

internal sealed partial class Store : Window {
  /// <summary>
  /// Every call pushes renewAt 90 seconds past now, so repeated calls postpone the deadline rather
  /// than stacking timers.
  /// </summary>
  void ScheduleJelly(){
    renewAt = DateTime.UtcNow.AddSeconds(90);
    // The 2-second timer is created only once per window; later calls only move renewAt.
    if(jellyTimer != null) return;
    jellyTimer = new DispatcherTimer{Interval=TimeSpan.FromSeconds(2)};
    // Stops the timer when the window closes, because a DispatcherTimer otherwise keeps ticking.
    Closed += delegate { jellyTimer.Stop(); };
    jellyTimer.Tick += VerifyJellyTick;
    jellyTimer.Start();
  }
  /// <summary>
  /// Rebuilds the page from scratch after switching the page flags, so the row controls stored in
  /// leaseNotices, installButtons and openButtons are replaced on each visit.
  /// </summary>
  void OperatorPage(){
    accountPage = false;
    support = false; library = false; operatorPage = true;
    Reset(); page.Children.Add(Text("隔离测试账号",30,Ink,true));
    page.Children.Add(Text("内部体验 · local-demo",16,Muted,false));
    // Row 0 is the jelly product and row 1 the other one; OperatorOpen and OperatorClick rely on
    // this same index mapping.
    foreach(int index in new[]{0,1}){
      bool jelly = index==0;
      // Each row gets its own OperatorSlot, which carries the row index and a back-reference to
      // this window for its click handlers.
      OperatorSlot slot=new OperatorSlot{slot=new SlotIndex{index=index},jelly=jelly,owner=this};
      TextBlock t=Text(jelly?"JELLY LOOP · B7":"TOKYO 1989 · B17",22,Ink,true); t.Margin=new Thickness(0,28,0,4); page.Children.Add(t);
      page.Children.Add(Text(jelly?"复用已安装的 B7；如需安装，会请求 Windows 管理员权限并写入系统插件目录。测试授权有效 2 分钟，保持 Hub 打开可自动续验。":"独立版安装在测试目录。测试授权有效 5 分钟，保持 Hub 打开可自动续验。要在 Cubase 测试，请关闭宿主后切换系统 VST3。",14,Muted,false));
      TextBlock status=Text("",14,Muted,false);
      // The per-row status text is stored by index so code outside this method can write lease
      // notices into the current page.
      leaseNotices[index]=status;
      Button install=Button("安装并自动激活",delegate{},Accent,Ink);
      installButtons[index]=install;
      // While an operator install is running, freshly built install buttons start disabled.
      install.IsEnabled=!operatorBusy;
      page.Children.Add(install);
      Button open = Button("打开独立版",slot.Open,Paper,Ink);
      openButtons[index]=open;
      // Open is enabled only when a path for that row is already known in operatorPaths.
      open.IsEnabled=operatorPaths[index] != null;
      page.Children.Add(open);
      page.Children.Add(status);
      // Only row 1 gets the buttons that switch or restore the system VST3 copy, both writing
      // their result into a shared hostStatus line.
      if(!jelly){
        TextBlock hostStatus=Text("",14,Muted,false);
        page.Children.Add(Button("将系统 VST3 切换为测试版 B17",delegate{SwitchHost(true,hostStatus);},Paper,Ink));
        page.Children.Add(Button("恢复系统 VST3 到 B15",delegate{SwitchHost(false,hostStatus);},Paper,Ink));
        page.Children.Add(hostStatus);
      }
      // The slot receives its status text and open button before its install handler is attached.
      slot.status=status; slot.open=open;
      install.Click += slot.InstallClicked;
    }
  }
  /// <summary>
  /// Any product other than "jelly" maps to row 1. OpenedProcess is cleared first and RaiseEvent
  /// runs the click handler synchronously, so a failed open is not reported as an earlier success.
  /// </summary>
  internal bool OperatorOpen(string product){
    Button b=openButtons[product=="jelly" ? 0 : 1];
    if(!b.IsEnabled) return false;
    OpenedProcess=null; b.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
    return OpenedProcess != null;
  }
  /// <summary>
  /// Returns false when no nav button labelled with the operator-page caption exists; otherwise it
  /// reports true without waiting for the install to finish.
  /// </summary>
  internal bool OperatorClick(string product){
    int index=product == "jelly" ? 0 : 1;
    // The nav button is matched by its displayed caption, so renaming that caption breaks this
    // lookup.
    foreach(object child in nav.Children){
      Button b=child as Button;
      if(b != null && Equals(b.Content,"隔离测试账号")){
        b.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        // installButtons is read only after the nav click, so it picks up whatever button that
        // click left stored for the row.
        installButtons[index].RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        return true;
      }
    }
    return false;
  }
  /// <summary>
  /// Returns null when no profile is registered under productId, otherwise the package's
  /// ProductVersion.
  /// </summary>
  string ReleasedVersion(string productId){
    PaidProfile profile;
    return paidProfiles.TryGetValue(productId, out profile) ? profile.Package.ProductVersion : null;
  }
  /// <summary>
  /// True only while signed in and when PaidBitpopId is among the owned ids.
  /// </summary>
  bool HasPaidBitpop(){
    return accountToken != null && Array.IndexOf(ownedIds, PaidBitpopId) >= 0;
  }
  /// <summary>
  /// "mirevia-8bit" ownership is checked under PaidBitpopId, but the profile is looked up under
  /// the id that was passed in. The result is null when signed out or not owned.
  /// </summary>
  PaidProfile ProfileForAccount(string productId){
    string id = productId == "mirevia-8bit" ? PaidBitpopId : productId;
    if(accountToken == null || Array.IndexOf(ownedIds,id) < 0) return null;
    if(productId == "mirevia-8bit" && !HasPaidBitpop()) return null;
    PaidProfile profile;
    return paidProfiles.TryGetValue(productId,out profile) ? profile : null;
  }
  /// <summary>
  /// Only the special 8-bit product id qualifies, and only when the account owns
  /// LegacyBitpopInstallId.
  /// </summary>
  bool CanInstallHistoricalBitpop(string productId){
    return productId == "mirevia-8bit" && accountToken != null && Array.IndexOf(ownedIds,LegacyBitpopInstallId) >= 0;
  }
  /// <summary>
  /// When a historical install is allowed, the profile is returned straight from paidProfiles,
  /// skipping the ownership checks in ProfileForAccount.
  /// </summary>
  PaidProfile DeliveryProfileForAccount(string productId){
    if(!CanInstallHistoricalBitpop(productId)) return ProfileForAccount(productId);
    PaidProfile profile;
    return paidProfiles.TryGetValue(productId,out profile) ? profile : null;
  }
  /// <summary>
  /// Disables navigation and every paid install button for the duration of an install, so a second
  /// install or a page switch cannot start meanwhile.
  /// </summary>
  void SetPaidInstallActive(bool active){
    installingPaid = active;
    nav.IsEnabled = !active;
    foreach(Button item in paidInstallButtons) item.IsEnabled = !active;
  }
  /// <summary>
  /// Returns 1 if any profile's Renew threw and 0 otherwise; failures are not counted, and one
  /// failure does not stop the remaining renewals.
  /// </summary>
  internal static int RenewInstalled(){
    var activations=new Dictionary<string,PaidProfile>(StringComparer.Ordinal);
    RegisterPaidProfiles(activations);
    int failures = 0;
    foreach(var profile in activations.Values){
      try{ profile.Renew(); }catch(Exception){ failures = 1; }
    }
    return failures;
  }
  /// <summary>
  /// A 15-minute timer drives renewal. When the network comes back, the 2 s reconnect timer runs one
  /// pass.
  /// </summary>
  internal void StartPaidRenewal(){
    DispatcherTimer timer = new DispatcherTimer{Interval=TimeSpan.FromMinutes(15)};
    DispatcherTimer reconnect = new DispatcherTimer{Interval=TimeSpan.FromSeconds(2)};
    PaidRenewal renewal = new PaidRenewal{owner=this,timer=timer,reconnect=reconnect};
    reconnect.Tick += renewal.Reconnect;
    // The handler is stored on the renewal object, which thus holds the exact delegate instance
    // subscribed to the static network event.
    renewal.networkChanged = renewal.NetworkChanged;
    // The tick is also published as requestPaidRenewal. Each pass renews every installed licence,
    // with the account token where the session allows it.
    requestPaidRenewal = renewal.tick = renewal.Renew;
    NetworkChange.NetworkAvailabilityChanged += renewal.networkChanged;
    timer.Tick += renewal.TimerTick;
    Closed += renewal.Closed;
    timer.Start();
    // Runs a first pass at once instead of waiting 15 minutes for the first tick.
    renewal.tick();
  }
  /// <summary>
  /// With no destination the controls go onto the page; with one they are laid out for a card,
  /// centred and stretched.
  /// </summary>
  void PaidAction(Product product,string productId,Action refreshLaunch,Panel destination = null){
    Panel parent=destination ?? page;
    PaidProfile profile=DeliveryProfileForAccount(productId);
    bool permanent=CanInstallHistoricalBitpop(productId);
    // An id owned under the legacy prefix short-circuits everything else: the 8-bit product gets a
    // please-refresh notice, others an order button.
    if(Array.IndexOf(ownedIds,LegacyOwnedPrefix+productId)>=0){
      if(productId=="mirevia-8bit")
        parent.Children.Add(Text("安装服务正在准备，请稍后刷新。",14,Muted,false));
      else{ string order=productId=="mirevia-8bit" ? "https://mirevia.com/bitpop-order" : "https://mirevia.com/account";
        parent.Children.Add(Button("查看原订单",new OrderLink{order=order}.Open,Paper,Ink));}
      return;
    }
    // The 8-bit product owned in the catalogue but without the paid entitlement waits, unless a
    // permanent historical install with a profile is available.
    if(productId=="mirevia-8bit" && AccountOwns(product)
       && !HasPaidBitpop() && (!permanent || profile==null)){
      parent.Children.Add(Text("安装服务正在准备，请稍后刷新。",14,Muted,false)); return;
    }
    // Installing needs a profile plus both delivery:request and lease:operate scopes; missing any
    // of them shows an owned-but-not-available note.
    if(profile==null || !ControlledDelivery.HasScope(accountScopes,"delivery:request")
       || !ControlledDelivery.HasScope(accountScopes,"lease:operate")){
      TextBlock owned=Text("已购 · Hub 安装尚未开放",14,Muted,false);
      if(destination != null) owned.TextAlignment=TextAlignment.Center;
      parent.Children.Add(owned);
      return;
    }
    TextBlock status=Text("",14,Muted,false);
    status.Visibility=Visibility.Collapsed;
    // A permanent install needs ActivateOriginalPermanent on the profile; without it the same
    // please-refresh notice is shown.
    if(permanent && profile.ActivateOriginalPermanent==null){
      parent.Children.Add(Text("安装服务正在准备，请稍后刷新。",14,Muted,false)); return;
    }
    Button install=Button("安装并自动激活",delegate{},Accent,Ink);
    install.HorizontalAlignment=destination == null ? HorizontalAlignment.Left : HorizontalAlignment.Stretch;
    // In card layout, an existing standalone install changes the caption to update-or-repair;
    // Programs is indexed by the product's position in products.
    if(destination != null){
      install.Margin=new Thickness(0);
      int index=Array.IndexOf(products,product);
      if(profile.Package.Standalone(Programs[index]) != null) { install.Content="更新或修复安装"; install.Margin=new Thickness(0,4,0,0); }
    }
    ProgressBar bar=new ProgressBar{Minimum=0,Maximum=100,Height=6,MaxWidth=330,HorizontalAlignment=HorizontalAlignment.Stretch,
      Margin=new Thickness(0,6,6,4),Foreground=B("#305C43"),Visibility=Visibility.Collapsed};
    AutomationProperties.SetName(bar,product.Name + " 安装进度");
    if(destination != null) { bar.Margin=new Thickness(0,6,0,4); status.TextAlignment=TextAlignment.Center; }
    parent.Children.Add(install); parent.Children.Add(bar); parent.Children.Add(status);
    // PaidInstall owns the install flow, receiving every control and callback it updates; it is
    // hooked to Loaded and Unloaded as well as Click.
    PaidInstall handler=new PaidInstall{profile=profile,permanent=permanent,status=status,install=install,bar=bar,owner=this,product=product,productId=productId,refreshLaunch=refreshLaunch,destination=destination};
    install.Loaded += handler.Loaded;
    install.Unloaded += handler.Unloaded;
    install.Click += handler.InstallClicked;
  }
  /// <summary>
  /// 401 asks the user to sign in again, 403 to confirm ownership; any other status, including
  /// null, gets a generic retry message.
  /// </summary>
  internal static string ActivationFailureText(HttpStatusCode? status){
    if(status==HttpStatusCode.Unauthorized) return "已安装，自动激活未完成。请重新登录后重试。";
    if(status==HttpStatusCode.Forbidden) return "已安装，自动激活未完成。请确认当前账号拥有此产品后重试。";
    return "已安装，自动激活未完成。请重试激活。";
  }
  /// <summary>
  /// Dictionary.Add throws on a duplicate key, so every Register call must use a product id not yet
  /// added.
  /// </summary>
  static void RegisterPaidProfiles(Dictionary<string,PaidProfile> profiles){
    RegisterJelly(profiles);
    RegisterReleaseJazz(profiles);
    RegisterReleaseTabla(profiles);
    RegisterReleaseBitpop(profiles);
    // The Tokyo package is described by its build id, revision, a SHA-256 digest and per-file
    // SHA-256 maps for its legacy files and its VST3 bundle files.
    const string tokyoBuild="tokyo-1989",tokyoRevision="1.0.0-b0022",
      tokyoSha="0caa6875bbe140f56613a74e772e99cc04f9b4f7a18818f5cb71c768435f5525";
    var tokyoLegacy=new Dictionary<string,string>{
      {"MIREVIA/TOKYO 1989/build.json","edfeba32336d2ad22303110de4af40dfdb988172b1e6ed25b9eeab4b7501d10b"},
      {"MIREVIA/TOKYO 1989/EULA.txt","bf0a43d1a19c3559b3f5ac16cdac50691990a5814b2e1b39aeb6741e622252ba"},
      {"MIREVIA/TOKYO 1989/JUCE-DEPENDENCY-LICENSES.txt","15d1b0292a41d298174aadd9951b0a14a8eb77eb14b55957e8297c739d13f538"},
      {"MIREVIA/TOKYO 1989/JUCE-LICENSE.md","bd6c0c659acdc0995710a7c4591de4c8b3eb3edc78172576cdef313c856827b1"},
      {"MIREVIA/TOKYO 1989/Legacy-EULA.txt","80ef9cf7e40beb28cc6679c46e2252c77bf2a94a6e98df9ca5263cf35ef9d876"},
      {"MIREVIA/TOKYO 1989/Legacy-Privacy.txt","536336ba68102957746f590eadfd86c775fe6c08c9d68cae4ba17f64ab8cc58a"},
      {"MIREVIA/TOKYO 1989/NSIS-LICENSE.txt","6cc665347be5c84b76bf0fd6f85fbb0c33261e89b3408aa3e3e55dbe95e12d89"},
      {"MIREVIA/TOKYO 1989/Privacy.txt","e7de433cac0112456fa6e3f09589ce14d092ef9aaeadd01aee46f2c751a92363"},
      {"MIREVIA/TOKYO 1989/Product-guide.txt","83a220304f2ebdf46124c79e07baa0b0218339bb2d136110cbe7c9128468c3d6"},
      {"MIREVIA/TOKYO 1989/Readme.txt","bf0a43d1a19c3559b3f5ac16cdac50691990a5814b2e1b39aeb6741e622252ba"},
      {"MIREVIA/TOKYO 1989/Readme.zh-CN.txt","033b9dad095021a549823001da43fd41d58a29ece720cad5069d4dcb1f1c1964"},
      {"MIREVIA/TOKYO 1989/Release-notes.txt","5cdc3a4a7bc78205788e43c84c2d2ab6f26e687dd4e56274a40cc977faf6aab8"},
      {"MIREVIA/TOKYO 1989/Setup-guide.txt","19b7f89887f74baee8696fa2b82de6c4e72378460bd57aae32c7aa8eeb04265a"},
      {"MIREVIA/TOKYO 1989/THIRD_PARTY_NOTICES.txt","29f9d7e2969dc8db2a47fc14e9d1dc08f36b77ab966478f6bd91579bf18f9500"},
      {"MIREVIA/TOKYO 1989/TOKYO 1989.exe","55dced251c85c29a2d4443d7435523504df973b3d3770e7d6e16334531296e45"},
      {"MIREVIA/TOKYO 1989/Tokyo1989HubNative.exe","029f7ba70986fb4118ddc2f1e18d3a5cf1fb84ed55faa2292dd37fe344430c1d"},
      {"MIREVIA/TOKYO 1989/VST3-SDK-LICENSE.txt","e86d79e19e4a33ebc442d2e0d083887dfc75a2a8de9fe17eeddedb84810ad74e"}};
    var tokyo=new PaidWindowsPackage(tokyoBuild,tokyoRevision,tokyoSha,tokyoLegacy,new Dictionary<string,string>{
      {"TOKYO 1989.vst3/Contents/Resources/moduleinfo.json","5e2a54019f3a649d2befef37bcdba61bc0ece6a71195650f756a77cd6a3f1932"},
      {"TOKYO 1989.vst3/Contents/x86_64-win/TOKYO 1989.vst3","ea82c325dd200b2279f92940cbd3a8f0cfb5acb0fa91d119c5f82b6ba2b6b0e3"}},null);
    // ProgramW6432 points at the 64-bit Program Files folder even from a 32-bit process; when it
    // is unset the current ProgramFiles folder is used.
    string programW6432=Environment.GetEnvironmentVariable("ProgramW6432") ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
    var tokyoActivation=new PaidNativeActivation("tokyo-1989",System.IO.Path.Combine(programW6432,"MIREVIA\\TOKYO 1989\\Tokyo1989HubNative.exe"),
      "029f7ba70986fb4118ddc2f1e18d3a5cf1fb84ed55faa2292dd37fe344430c1d",22,
      "tokyo-1989-v1-8b3d9013593e5d6c",new Dictionary<string,string>{
        {"standalone","55dced251c85c29a2d4443d7435523504df973b3d3770e7d6e16334531296e45"},
        {"moduleinfo","5e2a54019f3a649d2befef37bcdba61bc0ece6a71195650f756a77cd6a3f1932"},
        {"vst3","ea82c325dd200b2279f92940cbd3a8f0cfb5acb0fa91d119c5f82b6ba2b6b0e3"},
        {"broker","029f7ba70986fb4118ddc2f1e18d3a5cf1fb84ed55faa2292dd37fe344430c1d"}},
      "4755744a290ec1fe752becc452becd703d7e583bfd037a2988393b9e6f138f81",null,null,null);
    // The profile takes the activation's Activate and RenewIfDue methods as its activate and renew
    // callbacks.
    profiles.Add("tokyo-1989",new PaidProfile(tokyo,tokyoActivation.Activate,tokyoActivation.RenewIfDue,null,null,"current"));
  }
  /// <summary>
  /// Same shape as the Tokyo registration, but the activation helper is expected beside this
  /// application's base directory rather than under Program Files.
  /// </summary>
  static void RegisterJelly(Dictionary<string,PaidProfile> profiles){
    const string build="jelly-loop",rev="1.0.0-b8",modules="0f7715e0a09fa54196495b8a43195d82f6cec317a40a06c84b0851f6e92f78e4";
    var legacy=new Dictionary<string,string>{
      {"MIREVIA/Jelly Loop/Jelly Loop.exe","d93460c97291a1a7f8efe9a0bf9b81ad5d06813d60c66df0ee306d3722e832f7"},
      {"MIREVIA/Jelly Loop/resources/app.asar","acf59c14249d8ead5c09e8e25b2be151d1e69d99d488c71f58cebb19e79a356e"},
      {"MIREVIA/Jelly Loop/resources/jelly-hub-status.exe","4a3fc9f125cf49089d00ee7cd86754f4ed6ad8b782f7636c69ba35c790a92b34"},
      {"MIREVIA/Jelly Loop/docs/EULA.en.txt","39bd7f0b65c70037705e650ae144246b7af4ba37dbc27bda45c445f006580dd0"},
      {"MIREVIA/Jelly Loop/docs/EULA.zh-CN.txt","606638a24b18f7244546addb08e3b3ac384cc77dd6b42c4b48ba305a6d2206e9"},
      {"MIREVIA/Jelly Loop/docs/THIRD-PARTY-NOTICES.txt","9c7ff9efd6e0f671aa81a22b1987f5418fad1a56aa388e21ba7d8877b4012e14"},
      {"MIREVIA/Jelly Loop/docs/NSIS-LICENSE.txt","6cc665347be5c84b76bf0fd6f85fbb0c33261e89b3408aa3e3e55dbe95e12d89"},
      {"MIREVIA/Jelly Loop/docs/JSON-LICENSE.txt","46a65cffd1ea955132d95a8dd921640714a8d6b537d2e4e482d31145ae95b603"},
      {"MIREVIA/Jelly Loop/docs/VST3-SDK-LICENSE.txt","e86d79e19e4a33ebc442d2e0d083887dfc75a2a8de9fe17eeddedb84810ad74e"},
      {"MIREVIA/Jelly Loop/LICENSE.electron.txt","5154e165bd6c2cc0cfbcd8916498c7abab0497923bafcd5cb07673fe8480087d"},
      {"MIREVIA/Jelly Loop/LICENSES.chromium.html","7dac8267ac6da8d959cfe88f5f055b18a397f10230380b5329125e167bf5639b"}};
    var package=new PaidWindowsPackage(build,rev,modules,legacy,new Dictionary<string,string>{
      {"MIREVIA/JellyLoopVST3.vst3/Contents/x86_64-win/JellyLoopVST3.vst3","aa0f1f9410ba84e24d877d455eda6b01d4d9345d515eb50652d062cad2f9d9ad"},
      {"MIREVIA/JellyLoopVST3.vst3/Contents/x86_64-win/jelly-hub-status.exe","4a3fc9f125cf49089d00ee7cd86754f4ed6ad8b782f7636c69ba35c790a92b34"},
      {"MIREVIA/JellyLoopVST3.vst3/Contents/Resources/moduleinfo.json","6308eb66613cf157dae3f1df093daa216e0a11615c6337b5c9f912dc64b40ee6"},
      {"MIREVIA/JellyLoopVST3.vst3/PlugIn.ico","9a34a8062a2e94edce476d9852264816879ecd879eecb0061204a3a048fe7655"},
      {"MIREVIA/JellyLoopVST3.vst3/desktop.ini","1262ed59022b5022c67804b2916e61175157e497ddd8b622c5cb9404a63799a0"}},null);
    var activation=new PaidNativeActivation("jelly-loop",
      System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"JellyLoopHubNative.exe"),
      "9d466d29652567e4f4fa353c66d4d469f247aa84240b71a0af21b99cf9db2550",
      8,"jelly-loop-v1-dd7199c5e72240fd",new Dictionary<string,string>{
        {"standalone","d93460c97291a1a7f8efe9a0bf9b81ad5d06813d60c66df0ee306d3722e832f7"},
        {"vst3","aa0f1f9410ba84e24d877d455eda6b01d4d9345d515eb50652d062cad2f9d9ad"}},
      "7ee28dd811be334adf81205a75c174b5fbe5901d3827fd2fb2141ee0936ab77d",null,null,null);
    profiles.Add("jelly-loop",new PaidProfile(package,activation.Activate,activation.RenewIfDue,null,null,"current"));
  }
  /// <summary>
  /// Created lazily and cached in desktopSession, so every caller shares one client and one session
  /// store.
  /// </summary>
  DeviceSessionClient SessionClient(){
    if(desktopSession != null) return desktopSession;
    // Saved sessions live under the user's local application data, scoped to the account server's
    // authority and this machine's name.
    string sessions=System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"MIREVIA","Hub","CustomerDeviceLogin");
    var store=new WindowsSessionStore(sessions,accountBase.GetLeftPart(UriPartial.Authority),Environment.MachineName);
    desktopSession=new DeviceSessionClient(store,
      "MIREVIA.Hub.Customer.Account.Device.v1",
      (route,input) => PostJson<DeviceSessionClient.Reply>(route,input,HttpStatusCode.OK,null,
        DeviceSessionClient.Capability));
    return desktopSession;
  }
  /// <summary>
  /// A capability probe: any failure, non-200 reply or mismatched capability yields false instead
  /// of an exception.
  /// </summary>
  static bool SupportsDeviceLogin(){
    var request=(HttpWebRequest)WebRequest.Create(new Uri(accountBase,"device-capabilities"));
    // Redirects are not followed, so the reply must come from accountBase itself.
    request.AllowAutoRedirect=false;
    request.Headers["X-Mirevia-Hub-Capability"]="paid-delivery-v1";
    request.Headers["X-Mirevia-Hub-Session"]=DeviceSessionClient.Capability;
    request.Timeout=5000;request.ReadWriteTimeout=5000;
    try{
      using(var response=(HttpWebResponse)request.GetResponse())
      using(var reader=new System.IO.StreamReader(response.GetResponseStream())){
        if(response.StatusCode!=HttpStatusCode.OK) return false;
        // At most 512 characters are read; a reply that fills the whole buffer is treated as
        // oversized, e.g. 511 characters are parsed and 512 are rejected.
        char[] bounded=new char[512]; int read=reader.ReadBlock(bounded,0,bounded.Length);
        if(read==bounded.Length) return false;
        var result=new JavaScriptSerializer().Deserialize<DeviceCapability>(new string(bounded,0,read));
        return result != null && result.capability == DeviceSessionClient.Capability;
      }
    }catch(WebException ex){ if(ex.Response != null) ex.Response.Dispose(); return false; }
  }
  /// <summary>
  /// Throws IOException when the probe fails or when the server returns no device_session; on
  /// success the grant is applied before returning.
  /// </summary>
  DesktopGrant.Token VerifyWithDevice(string challenge,string code,CookieContainer cookies){
    if(!SupportsDeviceLogin()) throw new System.IO.IOException("暂时无法连接设备登录服务。请稍后再验证。");
    DeviceSessionClient client=SessionClient();
    // The enrollment prepared for this challenge supplies the public key, refresh value, nonce and
    // signature posted with the code.
    var enrollment=client.PrepareVerifiedOtpEnrollment(challenge);
    var result=PostJson<DesktopGrant.Token>("verify-code",new {challengeId=challenge,code,device_public_key=enrollment.PublicKey,
      device_refresh=enrollment.Refresh,device_nonce=enrollment.Nonce,
      device_signature=enrollment.Signature},HttpStatusCode.OK,cookies,
      DeviceSessionClient.Capability);
    if(result != null && !string.IsNullOrEmpty(result.device_session)){
      client.SaveEnrollment(result.device_session,enrollment.Refresh,loginEmail);
      // Dispatcher.Invoke blocks until DeviceGrant.Apply has run on the window's UI thread.
      Dispatcher.Invoke(new DeviceGrant{result=result,owner=this}.Apply);
    }else throw new System.IO.IOException("设备登录未保存。请重新发送验证码后重试。");
    return result;
  }
  /// <summary>
  /// A saved session only sets pendingRestoreSession and loginEmail here; the actual restore is
  /// left to the SessionWatch hooks.
  /// </summary>
  internal void StartDeviceSession(){
    WindowsSessionStore.Session saved=null;
    // Unreadable or undecryptable saved sessions are ignored, so startup continues signed out.
    try{ saved=SessionClient().SavedSession(); if(saved != null){ pendingRestoreSession=saved.Id; loginEmail=saved.Email ?? ""; } }
    catch(System.IO.IOException){} catch(System.Security.Cryptography.CryptographicException){}
    // The 45-second timer drives SessionWatch, which resumes through RestoreDeviceSession and also
    // reacts to Loaded, Activated and Closed.
    var timer=new DispatcherTimer{Interval=TimeSpan.FromSeconds(45)};
    SessionWatch watch=new SessionWatch{timer=timer,resume=RestoreDeviceSession,owner=this};
    timer.Tick += watch.TimerTick;
    Loaded += watch.Loaded;
    Activated += watch.Activated;
    Closed += watch.Closed;
  }
  /// <summary>
  /// Keeps the active device session as the one to restore, then drops the token, scopes, ownership
  /// and expiry; the notice says whether a restore is pending.
  /// </summary>
  void CustomerAccountInterrupted(){
    pendingRestoreSession=activeDeviceSession;accountToken=null;accountScopes=null;ownedIds=new string[0];deviceExpiresAt=DateTime.MinValue;
    accountNotice=pendingRestoreSession == null ? "会话已结束，请重新登录。" : "正在恢复设备登录。";
  }
}
