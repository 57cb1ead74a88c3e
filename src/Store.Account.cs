/*
 * Account, library and store-detail screens for the Store window, plus hash checks on installed
 * files and a timed renewal loop. Each screen method clears the view with Reset and rebuilds it
 * from shared fields: accountToken, ownedIds, accountNotice, accountBusy, challengeId and
 * loginCookies. Handlers change those fields and render again, so the UI stays driven by that
 * state. Library data flows from Api through ReadOwnedProducts into owned ids, and CatalogProduct
 * maps them back to catalog entries. Sign-in posts JSON with PostJson and relies on a challenge
 * cookie kept in a CookieContainer between requests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;

sealed partial class Store:Window {
 /// <summary>
 /// Products and Slugs are indexed in parallel. The refresh closure goes to PaidAction so the Open
 /// button can be shown after an install. Products outside the trusted catalog only get the
 /// website purchase button.
 /// </summary>
 void RenderStoreDetail(HubStoreCatalog.Item item){if(installingPaid)return;Reset();storeCatalogVisible=true;storeDetail=item;Button back=Button(library?"← 我的产品":"← 商店",ShowCatalog,Paper,Ink);back.HorizontalAlignment=HorizontalAlignment.Left;page.Children.Add(back);page.Children.Add(CatalogArtwork(item,false));CatalogNotice();page.Children.Add(Text(item.FormatText,14,Muted,false));page.Children.Add(Text(storeCatalog.Price(item),17,Ink,true));page.Children.Add(Text(storeCatalog.Status(item),14,Muted,false));WrapPanel actions=new WrapPanel{Margin=new Thickness(0,14,0,12)};page.Children.Add(actions);StoreDetailScope detail=new StoreDetailScope{owner=this,item=item,trusted=TrustedCatalogProduct(item)};if(HubStoreCatalog.ProductUrlAllowed(item.ProductUrl))actions.Children.Add(Button("访问产品官网 ↗",detail.OpenProductPage,Paper,Ink));Product trusted=detail.trusted;if(trusted!=null&&AccountOwns(trusted)){string slug=Slugs[Array.IndexOf(products,trusted)];string entitlementId=EntitlementProductId(slug);var frozen=ProfileForAccount(entitlementId);InstalledAppScope app=new InstalledAppScope{detail=detail,frozen=frozen};Button open=Button("打开独立版",app.OpenInstalled,Accent,Ink);app.open=open;actions.Children.Add(open);Action refresh=app.RefreshInstalled;refresh();PaidAction(trusted,entitlementId,refresh,null);}else{Button buy=Button(storeCatalog.Available(item)?"前往官网购买 ↗":storeCatalog.Status(item),detail.OpenProductPageIfAvailable,storeCatalog.Available(item)?Accent:Light,Ink);buy.IsEnabled=storeCatalog.Available(item);buy.HorizontalAlignment=HorizontalAlignment.Left;page.Children.Add(buy);page.Children.Add(Text("购买将在官网完成，最终价格及可用状态以结账页为准。",12,Muted,false));if(trusted==null)page.Children.Add(Text("可在官网了解此产品；当前 Hub 尚未接入其安装与自动激活。",13,Muted,false));}}
 /// <summary>
 /// True only in demo mode, and only for products Hub.IsPilot accepts; a real account's purchases
 /// are checked by AccountOwns instead.
 /// </summary>
 bool Owns(Product p){return demo&&Hub.IsPilot(p.Id);}
 /// <summary>
 /// Programs runs parallel to products, so p must be in products, or IndexOf gives -1 and the
 /// lookup throws. The roots are tried in order (Program Files, Program Files (x86), then
 /// LocalApplicationData\Programs). The first existing file wins, and null means none was found.
 /// </summary>
 string AppPath(Product p){string program=Programs[Array.IndexOf(products,p)];string[] roots={Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs")};foreach(string root in roots){string candidate=Path.Combine(root,program);if(File.Exists(candidate))return candidate;}return null;}
 /// <summary>
 /// Web targets go through the shell so URLs open in the default handler. Executables start
 /// directly with their own folder as working directory. Failures show a message box and are not
 /// rethrown.
 /// </summary>
 static void OpenTarget(string target,bool web){try{ProcessStartInfo start=new ProcessStartInfo(target){UseShellExecute=web};if(!web)start.WorkingDirectory=Path.GetDirectoryName(target);Process.Start(start);}catch(Exception e){MessageBox.Show(e.Message,"无法打开");}}
 /// <summary>
 /// The flag is cleared before ShowCatalog so later renders do not treat the window as still on the
 /// account page.
 /// </summary>
 void LeaveAccount(){accountPage=false;ShowCatalog();}
 /// <summary>
 /// An argument of 0 shows the account page instead. While verifying, the box holds the code, so
 /// typing must not overwrite accountDraft, which keeps the e-mail. ResendCode always makes a new
 /// code. The submit button checks the typed code once a code exists.
 /// </summary>
 internal void Account(int mode){if(mode==0){ReadOnlyAccount();return;}accountPage=true;support=false;library=false;Reset();Grid root=new Grid{Margin=new Thickness(28,0,28,0)};root.SetBinding(MinHeightProperty,new Binding("ActualHeight"){Source=scroll});scroll.Content=root;root.Background=B(White);StackPanel panel=new StackPanel{Margin=new Thickness(32),Width=350,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center};root.Children.Add(panel);TextBlock title=Text("登录 MIREVIA",32,Dark,true);panel.Children.Add(title);TextBlock hint=Text("当前为本地登录演示。验证码保存在 Hub 的模拟收件箱，不会发送到邮箱。",14,Soft,false);hint.LineHeight=23;hint.Margin=new Thickness(0,10,0,30);panel.Children.Add(hint);TextBox box=new TextBox{Text=accountDraft,Height=46,FontSize=17,Padding=new Thickness(12,4,12,4),VerticalContentAlignment=VerticalAlignment.Center,BorderBrush=B("#85958B")};Label label=new Label{Content="邮箱地址",Target=box,Padding=new Thickness(0),Margin=new Thickness(0,0,0,7),FontSize=14};panel.Children.Add(label);panel.Children.Add(box);TextBlock error=Text("",13,"#913D32",false);error.Visibility=Visibility.Collapsed;panel.Children.Add(error);TestSignInForm form=new TestSignInForm{title=title,hint=hint,box=box,label=label,error=error,owner=this};box.Loaded+=form.FocusBox;box.TextChanged+=form.OnBoxChanged;Button submit=Button("生成测试验证码   →",()=>{},"#284737",White);submit.Margin=new Thickness(0,16,0,0);submit.Height=46;submit.IsDefault=true;panel.Children.Add(submit);WrapPanel options=new WrapPanel{Margin=new Thickness(0,10,0,0),Visibility=Visibility.Collapsed};panel.Children.Add(options);form.submit=submit;form.options=options;form.showError=form.DisplayError;options.Children.Add(Button("查看测试验证码",()=>MessageBox.Show(otp.PreviewMessage,"本地模拟收件箱"),White,Dark));options.Children.Add(Button("更换邮箱",()=>Account(1),White,Dark));options.Children.Add(Button("重新生成",form.ResendCode,White,Dark));submit.Click+=form.OnSubmit;Button abandon=Button("使用示例账号浏览",()=>{demo=true;signedEmail=null;LeaveAccount();},White,Soft);abandon.HorizontalAlignment=HorizontalAlignment.Left;abandon.Padding=new Thickness(0,6,0,6);panel.Children.Add(abandon);}
 /// <summary>
 /// Reads the cookie as it would be sent to verify-code, so a cookie scoped elsewhere does not
 /// count. The __Host- prefix rules are checked by hand: Secure, HttpOnly, Path "/", and not
 /// expired. A null container returns false.
 /// </summary>
 static bool HasChallengeCookie(CookieContainer cookies){if(cookies==null)return false;Cookie c=cookies.GetCookies(new Uri(accountBase,"verify-code"))["__Host-mirevia_login"];return c!=null&&c.Secure&&c.HttpOnly&&c.Path=="/"&&!c.Expired;}
 /// <summary>
 /// Self-test of the cookie rules. A cookie set from request-code must be seen at verify-code, an
 /// empty container must fail, and the header must hold exactly that one cookie. The same URI with
 /// the http scheme must get no cookie at all because the cookie is Secure. The result is true only
 /// when all four hold.
 /// </summary>
 internal static bool CheckChallengeCookie(){CookieContainer cookies=new CookieContainer();cookies.SetCookies(new Uri(accountBase,"request-code"),"__Host-mirevia_login=test-only; Path=/; Secure; HttpOnly");return HasChallengeCookie(cookies)&&!HasChallengeCookie(new CookieContainer())&&cookies.GetCookieHeader(new Uri(accountBase,"verify-code"))=="__Host-mirevia_login=test-only"&&cookies.GetCookieHeader(new UriBuilder(new Uri(accountBase,"verify-code")){Scheme="http"}.Uri).Length==0;}
 /// <summary>
 /// The body is UTF-8 JSON from JavaScriptSerializer, and redirects are not followed. Both timeouts
 /// are 15 seconds. The capability header goes on verify-code calls and on any call with a session
 /// value; the session header goes only with that value. HttpWebRequest throws WebException for
 /// error statuses, and any other status that is not exactly the expected one throws
 /// InvalidDataException.
 /// </summary>
 static T PostJson<T>(string route,object payload,HttpStatusCode expected,CookieContainer cookies,string sessionCapability=null){JavaScriptSerializer serializer=new JavaScriptSerializer();byte[] bytes=Encoding.UTF8.GetBytes(serializer.Serialize(payload));HttpWebRequest request=(HttpWebRequest)WebRequest.Create(new Uri(accountBase,route));request.CookieContainer=cookies;request.Method="POST";request.AllowAutoRedirect=false;request.Timeout=15000;request.ReadWriteTimeout=15000;if(route=="verify-code"||sessionCapability!=null)request.Headers["X-Mirevia-Hub-Capability"]="paid-delivery-v1";if(sessionCapability!=null)request.Headers["X-Mirevia-Hub-Session"]=sessionCapability;request.ContentType="application/json";request.Accept="application/json";request.ContentLength=bytes.Length;using(Stream s=request.GetRequestStream())s.Write(bytes,0,bytes.Length);using(HttpWebResponse response=(HttpWebResponse)request.GetResponse())using(StreamReader reader=new StreamReader(response.GetResponseStream())){if(response.StatusCode!=expected)throw new InvalidDataException("登录服务响应异常。");return serializer.Deserialize<T>(reader.ReadToEnd());}}
 /// <summary>
 /// Shows one of two states, chosen by challengeId: null asks for the e-mail (at most 254
 /// characters), non-null asks for the 6-digit code. Buttons are made with empty actions and wired
 /// through Click so EmailSignInForm owns submit and resend. "Change e-mail" is ignored while
 /// accountBusy. Otherwise it drops the cookies and challenge, so ReadOnlyAccount renders the
 /// e-mail state again.
 /// </summary>
 void EmailLogin(StackPanel form){bool verify=challengeId!=null;form.Children.Add(Text(verify?"输入邮箱验证码":"登录 MIREVIA",32,Dark,true));TextBlock hint=Text(verify?"输入发送至 "+loginEmail+" 的 6 位验证码。":"使用购买时的邮箱登录，首次验证将自动创建账号。",14,Soft,false);hint.Margin=new Thickness(0,10,0,22);form.Children.Add(hint);TextBox box=new TextBox{Text=verify?"":loginEmail,Height=44,Padding=new Thickness(10,5,10,5),VerticalContentAlignment=VerticalAlignment.Center,MaxLength=verify?6:254};form.Children.Add(new Label{Content=verify?"验证码":"邮箱地址",Target=box,Padding=new Thickness(0,0,0,6)});form.Children.Add(box);TextBlock error=Text(accountNotice,13,Soft,false);error.Margin=new Thickness(0,8,0,0);form.Children.Add(error);Button go=Button(verify?"验证并登录":"发送邮箱验证码",()=>{},"#284737",White);go.Height=44;go.IsDefault=true;go.Margin=new Thickness(0,12,0,0);form.Children.Add(go);EmailSignInForm signIn=new EmailSignInForm{verify=verify,field=box,go=go,owner=this};signIn.submit=signIn.SubmitAsync;go.Click+=signIn.OnSubmitClick;if(verify){Button resend=Button("重新发送",()=>{},White,Soft);resend.Click+=signIn.OnResendClick;form.Children.Add(resend);form.Children.Add(Button("更换邮箱",()=>{if(!accountBusy){loginCookies=null;challengeId=null;accountNotice="";ReadOnlyAccount();}},White,Soft));}else form.Children.Add(Button("本地登录演示",()=>Account(1),White,Soft));box.Loaded+=signIn.FocusField;}
 /// <summary>
 /// Sends a bearer-token request with no body, so POST gets ContentLength 0. Only the library path
 /// adds the library header. Any status outside 200–299 that reaches the check throws IOException,
 /// and the raw body text is returned.
 /// </summary>
 static string Api(string path,string method,string token){HttpWebRequest request=(HttpWebRequest)WebRequest.Create(new Uri(accountBase,path));request.Method=method;request.AllowAutoRedirect=false;request.Timeout=15000;request.ReadWriteTimeout=15000;request.Headers["Authorization"]="Bearer "+token;if(path=="library")request.Headers["X-Mirevia-Hub-Library"]="purchases-v1";if(method=="POST")request.ContentLength=0;using(HttpWebResponse response=(HttpWebResponse)request.GetResponse())using(StreamReader reader=new StreamReader(response.GetResponseStream())){if((int)response.StatusCode<200||(int)response.StatusCode>=300)throw new IOException("官网接口响应异常。");return reader.ReadToEnd();}}
 /// <summary>
 /// Blocking network call; callers run it on Task.Run and pass a copy of the token taken
 /// beforehand.
 /// </summary>
 string[] FetchOwned(string token){Assets data=new JavaScriptSerializer().Deserialize<Assets>(Api("library","GET",token));return ReadOwnedProducts(data);}
 /// <summary>
 /// Any empty or malformed id rejects the whole response rather than being skipped. The website
 /// slug bitpop becomes mirevia-8bit. Ids missing from hubPaidProducts get LegacyOwnedPrefix,
 /// except mirevia-8bit with a legacy install, which gets LegacyBitpopInstallId. A paid
 /// mirevia-8bit becomes PaidBitpopId. Example: products ["bitpop","x-y"] with paid
 /// ["mirevia-8bit"] gives [PaidBitpopId, LegacyOwnedPrefix+"x-y"]. Duplicates are dropped and
 /// first order is kept.
 /// </summary>
 static string[] ReadOwnedProducts(Assets data){if(data==null||data.products==null)throw new InvalidDataException("产品库格式尚未匹配。");if(!string.Equals(data.library,"purchases-v1",StringComparison.Ordinal)||data.hubPaidProducts==null)throw new InvalidDataException("暂时无法读取已购产品。");var paid=new HashSet<string>(data.hubPaidProducts,StringComparer.Ordinal);bool legacy=Array.IndexOf(data.hubLegacyInstallProducts??new string[0],"mirevia-8bit")>=0,bitPaid=Array.IndexOf(data.hubPaidProducts??new string[0],"mirevia-8bit")>=0;List<string> ids=new List<string>();foreach(string raw in data.products){if(string.IsNullOrEmpty(raw)||!Regex.IsMatch(raw,"^[-a-z0-9]{3,80}$"))throw new InvalidDataException("产品记录不完整。");string rawId=EntitlementProductId(raw);bool current=paid.Contains(rawId);if(!current)rawId=rawId=="mirevia-8bit"&&legacy?LegacyBitpopInstallId:LegacyOwnedPrefix+rawId;if(rawId=="mirevia-8bit"&&bitPaid)rawId=PaidBitpopId;if(!ids.Contains(rawId))ids.Add(rawId);}return ids.ToArray();}
 /// <summary>
 /// Reverses the id mapping of ReadOwnedProducts. The legacy prefix is stripped, both special 8-bit
 /// ids fold to mirevia-8bit, and that becomes the website slug bitpop before the Slugs lookup.
 /// Example: LegacyOwnedPrefix+"x-y" looks up "x-y" and returns null if no slug matches.
 /// </summary>
 Product CatalogProduct(string id){if(id.StartsWith(LegacyOwnedPrefix,StringComparison.Ordinal))id=id.Substring(LegacyOwnedPrefix.Length);if(id==LegacyBitpopInstallId)id="mirevia-8bit";if(id==PaidBitpopId)id="mirevia-8bit";int i=Array.IndexOf(Slugs,id=="mirevia-8bit"?"bitpop":id);return i<0?null:products[i];}
 /// <summary>
 /// Only "bitpop" is renamed; every other slug, such as "x-y", is returned unchanged.
 /// </summary>
 static string EntitlementProductId(string websiteSlug){return websiteSlug=="bitpop"?"mirevia-8bit":websiteSlug;}
 /// <summary>
 /// Requires a signed-in token. An owned id matches when it maps back to this product.
 /// </summary>
 bool AccountOwns(Product p){return accountToken!=null&&Array.Exists(ownedIds,new ProductMatch{owner=this,product=p}.Matches);}
 /// <summary>
 /// Ids that map to no catalog product are skipped. The notice shows only when ownedIds is empty,
 /// so a list of only unknown ids renders no rows and no notice. refreshLibrary runs from the
 /// button, window activation and a 30-second timer. The fetching flag drops overlapping calls, and
 /// the page is rebuilt only when the joined ids change or the refresh was manual. Automatic
 /// failures stay silent. Handlers attach on header Loaded and detach on Unloaded, so a rebuilt
 /// page leaves no stale timer. The reload button is added before the title because the DockPanel's
 /// last child fills the rest.
 /// </summary>
 void ShowOwnedList(){accountPage=false;support=false;library=true;Reset();DockPanel header=new DockPanel{Margin=new Thickness(0,26,0,16)};page.Children.Add(header);TextBlock title=Text("我的产品",30,Dark,true);if(ownedIds.Length==0)page.Children.Add(Text(accountNotice,14,Soft,false));foreach(string id in ownedIds){Product product=CatalogProduct(id);if(product==null)continue;DockPanel row=new DockPanel{LastChildFill=true,MinHeight=74,UseLayoutRounding=true};page.Children.Add(new Border{Background=B(White),BorderBrush=B("#D5DCD6"),BorderThickness=new Thickness(0,0,0,1),Padding=new Thickness(14),Child=row});Border thumb=new Border{Width=84,Height=54,Margin=new Thickness(0,0,16,0),VerticalAlignment=VerticalAlignment.Center,Background=new ImageBrush(Photo(product).Source){Stretch=Stretch.UniformToFill}};DockPanel.SetDock(thumb,Dock.Left);row.Children.Add(thumb);StackPanel actions=new StackPanel{Width=170,VerticalAlignment=VerticalAlignment.Center};DockPanel.SetDock(actions,Dock.Right);row.Children.Add(actions);StackPanel cells=new StackPanel{VerticalAlignment=VerticalAlignment.Center};row.Children.Add(cells);Button details=Button(product.Name,()=>Detail(product),White,Dark);details.FontSize=17;details.FontWeight=FontWeights.SemiBold;details.Padding=new Thickness(0);details.HorizontalAlignment=HorizontalAlignment.Left;cells.Children.Add(details);int productIndex=Array.IndexOf(products,product);string entitlementId=EntitlementProductId(Slugs[productIndex]);var owned=ProfileForAccount(entitlementId);string availableVersion=ReleasedVersion(entitlementId);cells.Children.Add(Text(product.Category+"  ·  Windows"+(availableVersion==null?"":"  ·  版本 "+availableVersion),13,Muted,false));InstalledAppScope app=new InstalledAppScope{detail=new StoreDetailScope{owner=this,trusted=product},frozen=owned};Button open=Button("打开独立版",app.OpenInstalled,Ink,White);app.open=open;open.Margin=new Thickness(0);actions.Children.Add(open);Action refresh=app.RefreshInstalled;refresh();PaidAction(product,entitlementId,refresh,actions);}bool fetching=false;Func<bool,System.Threading.Tasks.Task> refreshLibrary=async manual=>{if(fetching||accountToken==null)return;fetching=true;string token=accountToken;try{string[] ids=await System.Threading.Tasks.Task.Run(()=>FetchOwned(token));bool changed=string.Join(",",ids)!=string.Join(",",ownedIds);ownedIds=ids;if(changed||manual)ShowOwnedList();}catch(Exception ex){if(manual)MessageBox.Show(this,ex.Message,"无法刷新产品库",MessageBoxButton.OK,MessageBoxImage.Warning);}finally{fetching=false;}};Button reload=Button("刷新产品库",async()=>await refreshLibrary(true),Paper,Dark);DispatcherTimer timer=new DispatcherTimer{Interval=TimeSpan.FromSeconds(30)};EventHandler onFocus=async delegate{await refreshLibrary(false);};timer.Tick+=async delegate{await refreshLibrary(false);};header.Loaded+=delegate{Activated+=onFocus;timer.Start();};header.Unloaded+=delegate{Activated-=onFocus;timer.Stop();};reload.VerticalAlignment=VerticalAlignment.Center;reload.Margin=new Thickness(0,0,14,0);DockPanel.SetDock(reload,Dock.Right);header.Children.Add(reload);header.Children.Add(title);}
 /// <summary>
 /// Three states: no token with a saved device session shows a restore message and a sign-out
 /// button; no token otherwise falls through to EmailLogin; a token shows settings. Refresh sets
 /// accountBusy and renders once so the buttons show disabled. It then fetches on a worker thread,
 /// records the outcome in accountNotice, clears the flag and renders again.
 /// </summary>
 void ReadOnlyAccount(){accountPage=true;support=false;library=false;Reset();Grid root=new Grid{Background=B(White),Margin=new Thickness(28,0,28,0)};root.SetBinding(MinHeightProperty,new Binding("ActualHeight"){Source=scroll});scroll.Content=root;StackPanel panel=new StackPanel{MaxWidth=350,VerticalAlignment=VerticalAlignment.Center};root.Children.Add(panel);if(accountToken==null){if(pendingRestoreSession!=null){panel.Children.Add(Text("恢复登录",32,Dark,true));panel.Children.Add(Text("已保存此设备的登录。连接网络后会自动恢复。",14,Soft,false));if(!string.IsNullOrEmpty(accountNotice))panel.Children.Add(Text(accountNotice,14,Soft,false));Button forget=Button("退出此设备的账号",async()=>await EndDeviceSession(pendingRestoreSession),White,Soft);forget.IsEnabled=!accountBusy;panel.Children.Add(forget);}else EmailLogin(panel);}else{panel.Children.Add(Text("账号设置",32,Dark,true));panel.Children.Add(Text(loginEmail,15,Soft,false));panel.Children.Add(Button("查看我的产品",ShowOwnedList,White,Dark));panel.Children.Add(Text(accountNotice,14,Soft,false));Button refresh=Button(accountToken==null?"打开官网登录   →":"刷新产品库",()=>{},"#284737",White);panel.Children.Add(refresh);refresh.IsEnabled=!accountBusy;refresh.Click+=async delegate{accountBusy=true;ReadOnlyAccount();string token=accountToken;try{ownedIds=await System.Threading.Tasks.Task.Run(()=>FetchOwned(token));accountNotice="产品库已刷新。";}catch(Exception ex){accountNotice=ex.Message;}finally{accountBusy=false;}ReadOnlyAccount();};if(accountToken!=null){Button signOut=Button("退出账号",()=>{},White,Soft);signOut.IsEnabled=!accountBusy;panel.Children.Add(signOut);signOut.Click+=async delegate{await EndDeviceSession(activeDeviceSession);};}}}
 /// <summary>
 /// Hashes the whole file with SHA-256. BitConverter gives dash-separated upper-case hex, so the
 /// dashes are removed and the comparison ignores case. A missing file returns false.
 /// </summary>
 static bool Matches(string file,string digest){if(!File.Exists(file))return false;using(FileStream stream=File.OpenRead(file))using(SHA256 sha=SHA256.Create())return string.Equals(BitConverter.ToString(sha.ComputeHash(stream)).Replace("-",""),digest,StringComparison.OrdinalIgnoreCase);}
 /// <summary>
 /// Every listed file, three under the program folder and three in the VST3 bundle, must exist and
 /// match its fixed digest. The &amp;&amp; chain stops at the first mismatch.
 /// </summary>
 internal static bool JellyInstalledMatches(){string app=Path.Combine(ProgramDir,"Jelly Loop");string vst=Path.Combine(CommonDir,"VST3\\MIREVIA\\JellyLoopVST3.vst3\\Contents");return Matches(Path.Combine(app,"Jelly Loop.exe"),JellyHash)&&Matches(Path.Combine(app,"resources\\app.asar"),"141eaf919bfac25405781e72a94a872f50702ca5ef466c7db2673b90ef3fa26a")&&Matches(Path.Combine(app,"resources\\jelly-hub-status.exe"),"2af328f7003bcd827568dd0d92a8126f5d2780d081a4786b44ec287080c9931e")&&Matches(Path.Combine(vst,"x86_64-win\\JellyLoopVST3.vst3"),"8f58eb066a74a5f4de50a9ecf9a3ceac8c9d08d2e964069907b2c6e4ea52392a")&&Matches(Path.Combine(vst,"x86_64-win\\jelly-hub-status.exe"),"2af328f7003bcd827568dd0d92a8126f5d2780d081a4786b44ec287080c9931e")&&Matches(Path.Combine(vst,"Resources\\moduleinfo.json"),"6308eb66613cf157dae3f1df093daa216e0a11615c6337b5c9f912dc64b40ee6");}
 /// <summary>
 /// The helper is opened with FileShare.Read and that handle is kept through the hash check and the
 /// run, so no other process can open it for writing in between. A mismatch throws. With admin the
 /// shell starts it with the runas verb, which brings up elevation; without it no window is made.
 /// Either way the calling thread blocks until the helper exits and gets its exit code.
 /// </summary>
 int HostCommand(string args,bool admin){using(File.Open(Helper,FileMode.Open,FileAccess.Read,FileShare.Read)){if(!Matches(Helper,"1f803837c331ba697cc5493aa22293cf8502a2a8457fe21e0146b8f7687cb9ff"))throw new InvalidDataException("宿主助手版本不符。");ProcessStartInfo start=new ProcessStartInfo(Helper,args){UseShellExecute=admin,CreateNoWindow=!admin};if(admin)start.Verb="runas";using(Process process=Process.Start(start)){process.WaitForExit();return process.ExitCode;}}}
 /// <summary>
 /// The executable must match TokyoHash first. The exchange must then succeed and report back the
 /// same path, compared case-insensitively, or the renewal counts as failed.
 /// </summary>
 static bool RenewTokyo(string exe){if(!Matches(exe,TokyoHash))return false;string returned=null;return DesktopGrant.CheckLocalExchange(true,true,false,s=>returned=s,false,Path.GetDirectoryName(exe))&&string.Equals(returned,exe,StringComparison.OrdinalIgnoreCase);}
 /// <summary>
 /// tokyoRenewExe is the path being renewed, tokyoNoticeExe the path whose first notice was shown,
 /// and tokyoRetry the count of consecutive failures that sets the backoff.
 /// </summary>
 string tokyoRenewExe,tokyoNotice,tokyoNoticeExe;int tokyoRetry;
 /// <summary>
 /// Uses slot 1, the same index ScheduleTokyo reads from operatorPaths and openButtons.
 /// </summary>
 void ShowTokyoNotice(){leaseNotices[1].Text=tokyoNotice;}
 /// <summary>
 /// tokyoRenewing is held while the renewal runs, so SwitchHost and the Tokyo install wait. A throw
 /// counts as a failure, and TokyoRenewed is told the result.
 /// </summary>
 async System.Threading.Tasks.Task<bool> RunTokyoRenewalAsync(Func<System.Threading.Tasks.Task<bool>> renewal){tokyoRenewing=true;bool ok=false;try{ok=await renewal();}catch(Exception){}finally{tokyoRenewing=false;}if(TokyoRenewed!=null)TokyoRenewed(ok);return ok;}
 /// <summary>
 /// A repeat call only moves the due time to four minutes ahead. The timer checks every two
 /// seconds. A new path resets retries and makes it due at once, and a .system-private.json beside
 /// the executable stops the loop. Failures back off min(30, 2^retry) minutes: 2, 4, 8, 16, then
 /// 30. Success sets the next due time 240 minutes ahead and slows checks to every 30 minutes.
 /// </summary>
 void ScheduleTokyo(){tokyoDue=DateTime.UtcNow.AddMinutes(4);if(tokyoTimer!=null)return;tokyoTimer=new DispatcherTimer{Interval=TimeSpan.FromSeconds(2)};Closed+=delegate{tokyoTimer.Stop();};tokyoTimer.Tick+=async delegate{string exe=operatorPaths[1];if(!string.IsNullOrEmpty(exe)){if(exe!=tokyoRenewExe){tokyoRetry=0;tokyoRenewExe=exe;tokyoDue=DateTime.UtcNow;tokyoNotice=null;tokyoNoticeExe=null;}if(File.Exists(Path.Combine(Path.GetDirectoryName(exe),Path.GetFileNameWithoutExtension(exe)+".system-private.json"))){tokyoTimer.Stop();return;}}if(DateTime.UtcNow<tokyoDue)return;if(string.IsNullOrEmpty(exe)){tokyoTimer.Stop();return;}if(exe!=tokyoNoticeExe){tokyoNoticeExe=exe;tokyoNotice="连接官网后，Hub 会自动完成此电脑的激活。";ShowTokyoNotice();InvalidateVisual();}if(!await RunTokyoRenewalAsync(async delegate{return await System.Threading.Tasks.Task.Run(()=>RenewTokyo(exe));})){tokyoNotice="Hub 暂时不能完成此电脑的授权登记，将继续重试。";tokyoDue=DateTime.UtcNow.AddMinutes(Math.Min(30,Math.Max(0.25,Math.Pow(2,++tokyoRetry))));ShowTokyoNotice();InvalidateVisual();return;}tokyoRetry=0;tokyoDue=DateTime.UtcNow.AddMinutes(240);tokyoNotice="电脑授权已登记，正在更新页面。";ShowTokyoNotice();InvalidateVisual();openButtons[1].IsEnabled=operatorPaths[1]!=null;tokyoTimer.Interval=TimeSpan.FromMinutes(30);};tokyoTimer.Start();}
}
