/*
 * Builds the main WPF window. It has a dark navigation column on the left and a scrolling page
 * area on the right, which shows the public store catalog, a local owned-products list, support
 * pages or a product detail. Each page method calls Reset and then appends its own controls. Reset
 * clears the page and redraws the navigation from the shared view flags (library, support,
 * accountPage, operatorPage), so a page must set those flags before calling Reset to get the right
 * highlight. The remote catalog is refreshed asynchronously once the window has loaded, and any
 * exception from that refresh is swallowed.
 */
using System;
using System.Net;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Diagnostics;
using System.Collections.Generic;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;

internal sealed partial class Store : Window
{
 /// <summary>
 /// The first eight constants are hex colour strings that B parses into brushes.
 /// </summary>
 const string Ink="#171D21",Paper="#F7F6F2",Muted="#506058",Accent="#B9D9B4",Light="#EDF3F2",Dark="#182822",Soft="#50635A",White="#FFFFFF",LegacyOwnedPrefix="@legacy-",LegacyBitpopInstallId="@mirevia-8bit-legacy-install",JellyHash="b13cb6886cc6564279d3481774fa1fabffff837c5ed4a8dd28541c4e85f5041a",TokyoHash="a136d7b2b9898ec171e6378ba77709387e21ab7c4f9db9b092d812f0496ecb6e",Helper=@"F:\MyCodex\Plugins\Tokyo 1989\outputs\coordination\TOKYO-b0017-HUB-手测交付-20261118\TokyoB17HostPlacement.exe",PaidBitpopId="@mirevia-8bit-hub",BitpopKeyId="mirevia-8bit-v1-c01e484430c9f653";
 Product[] products;StackPanel page,nav;ScrollViewer scroll;
 /// <summary>
 /// category starts as the all-categories label, so the first catalog view shows every item. The
 /// support texts persist across page switches because the text boxes write back into them.
 /// </summary>
 string category="全部";bool library,support;string supportQuestion="",supportDetails="";
    HubStoreCatalog storeCatalog=new HubStoreCatalog();
    /// <summary>
    /// storeCatalogVisible is true only while ShowPublicCatalog's page is on screen, because Reset
    /// clears it. storeCatalogClosed is set once the window closes.
    /// </summary>
    bool storeCatalogVisible,storeCatalogClosed;
    /// <summary>
    /// storeDetail is null while the catalog grid is shown, and holds the item whose detail page is
    /// open.
    /// </summary>
    HubStoreCatalog.Item storeDetail;
 /// <summary>
 /// Slugs is index-aligned with the products array built in the constructor. Detail looks up a
 /// product's slug by its array position, so reordering either array breaks the mapping.
 /// </summary>
 string signedEmail=null;bool demo=false,accountPage=false,operatorPage;static readonly string[]
 Slugs={"tokyo","jelly","jazz","tabla","sax","china","bitpop","wonder"};
 /// <summary>
 /// Programs follows the same eight-entry order as Slugs.
 /// </summary>
 static readonly string[]
 Programs={"TOKYO 1989","JELLY LOOP","JAZZ LOOP","TABLA LOOP","SAX STUDIO","CHINA STUDIO","8BITPOP","WONDERBOX"};
 string accountDraft="";readonly PreviewOtp otp=new PreviewOtp();static readonly Uri accountBase;string accountToken,accountScopes,accountNotice="";string[] ownedIds=new string[0];bool accountBusy;string loginEmail="",challengeId;DateTime resendAfter;CookieContainer loginCookies;
 static readonly string ProgramDir,CommonDir;bool operatorBusy;readonly string[] operatorPaths=new string[2];readonly Button[] installButtons=new Button[2],openButtons=new Button[2];
 internal Process OpenedProcess;internal string OpenedPath;internal Action<bool> TokyoRenewed;
 readonly TextBlock[] leaseNotices=new TextBlock[2];bool tokyoRenewing;DateTime tokyoDue=DateTime.MaxValue;DispatcherTimer tokyoTimer;bool verifyingJelly;DispatcherTimer jellyTimer;DateTime renewAt;internal Action<bool> OperatorFinished;
 readonly Dictionary<string,PaidProfile> paidProfiles=new Dictionary<string,PaidProfile>(StringComparer.Ordinal);bool installingPaid;readonly HashSet<Button> paidInstallButtons=new HashSet<Button>();Action requestPaidRenewal;DeviceSessionClient desktopSession;DateTime deviceExpiresAt=DateTime.MinValue;bool deviceRestoring;string activeDeviceSession,pendingRestoreSession;
 /// <summary>
 /// Each call parses the string and returns a new brush. The string must be a form ColorConverter
 /// accepts, such as the "#RRGGBB" constants above.
 /// </summary>
 static SolidColorBrush B(string color){return new
 SolidColorBrush((Color)ColorConverter.ConvertFromString(color));}
 /// <summary>
 /// Wrapping is always on. bold selects SemiBold rather than Bold.
 /// </summary>
 static TextBlock Text(string value,double size,string color,bool bold=false){return
 new TextBlock{Text=value,FontSize=size,Foreground=B(color),FontWeight=bold?FontWeights.SemiBold:FontWeights.Normal,TextWrapping=TextWrapping.Wrap};}
 /// <summary>
 /// The click handler ignores its arguments and just runs action. The 6-pixel right margin spaces
 /// out buttons placed side by side.
 /// </summary>
 static Button Button(string label,Action action,string bg,string fg){var
 b=new Button{Content=label,Background=B(bg),Foreground=B(fg),BorderThickness=new
 Thickness(0),Padding=new Thickness(16,9,16,9),Margin=new Thickness(0,0,6,0),Cursor=Cursors.Hand};b.Click+=delegate{action();};return b;}
 static Image Photo(Product p){return Photo(p.Id);}
 /// <summary>
 /// Loads the embedded resource named id plus ".jpg". OnLoad makes EndInit read the whole stream
 /// before the using block disposes it, and Freeze makes the bitmap immutable so it can be shared.
 /// </summary>
 static Image Photo(string id){
 BitmapImage image=new
 BitmapImage();using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream(id+".jpg")){image.BeginInit();image.CacheOption=BitmapCacheOption.OnLoad;image.StreamSource=stream;image.EndInit();image.Freeze();}
 return new Image{Source=image,Stretch=Stretch.UniformToFill,ClipToBounds=true};}
 /// <summary>
 /// The window takes the smaller of its preferred size and the work area and is centred by hand.
 /// For a 1366×728 work area, Width is 1160, Height is 728, Left is area.Left+103 and Top is
 /// area.Top. The side column narrows to 138 when the work area is under 740 wide. ShowCatalog runs
 /// only after nav, scroll and page are wired into the tree.
 /// </summary>
 internal Store(){products=new
 Product[]{new Product("tokyo","TOKYO 1989","效果器"),new Product("jelly","JELLY LOOP","乐器"),new Product("jazz","JAZZ LOOP","乐器"),new Product("tabla","TABLA LOOP","乐器"),new Product("sax","SAX STUDIO","效果器"),new Product("china","CHINA STUDIO","效果器"),new Product("bitpop","BITPOP","乐器"),new Product("wonder","WONDERBOX","乐器")};page=new
 StackPanel();nav=new
 StackPanel();scroll=new
 ScrollViewer();RegisterPaidProfiles(paidProfiles);var area=SystemParameters.WorkArea;Title="MIREVIA Hub";MinWidth=Math.Min(740,area.Width);MinHeight=Math.Min(520,area.Height);Width=Math.Min(1160,area.Width);Height=Math.Min(790,area.Height);WindowStartupLocation=WindowStartupLocation.Manual;Left=area.Left+(area.Width-Width)/2;Top=area.Top+(area.Height-Height)/2;FontFamily=new
 FontFamily("Segoe UI, Microsoft YaHei UI");Background=B(Paper);var root=new
 DockPanel{Background=B(Paper)};Content=root;var side=new
 DockPanel{Width=area.Width<740?138:178,Background=B(Ink),LastChildFill=true};DockPanel.SetDock(side,Dock.Left);root.Children.Add(side);var footer=Text("MIREVIA Hub",12,"#B8C5C0");footer.Margin=new
 Thickness(16);DockPanel.SetDock(footer,Dock.Bottom);side.Children.Add(footer);nav.Margin=new
 Thickness(13,30,8,0);side.Children.Add(new
 ScrollViewer{Content=nav,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled});scroll.VerticalScrollBarVisibility=ScrollBarVisibility.Auto;root.Children.Add(scroll);scroll.Content=page;page.Margin=new
 Thickness(28,0,28,20);ShowCatalog();Loaded+=async(s,e)=>{try{await RefreshStoreCatalog();}catch{}};Closed+=(s,e)=>storeCatalogClosed=true;}
 /// <summary>
 /// Replaces the default button chrome with a Border whose background is bound to the button's
 /// Background. A 3-pixel left edge shows the accent colour when selected. Hover or keyboard focus
 /// switches the fill to a lighter green through template triggers.
 /// </summary>
 Button NavItem(string label,Action click,bool selected){var button=Button(label,click,selected?"#35463D":Ink,White);var
 border=new FrameworkElementFactory(typeof(Border));border.SetValue(Border.BackgroundProperty,new
 TemplateBindingExtension(Control.BackgroundProperty));border.SetValue(Border.PaddingProperty,new
 Thickness(14,10,12,10));border.SetValue(Border.BorderThicknessProperty,new
 Thickness(3,0,0,0));border.SetValue(Border.BorderBrushProperty,B(selected?Accent:Ink));var content=new
 FrameworkElementFactory(typeof(ContentPresenter));border.AppendChild(content);var template=new ControlTemplate(typeof(Button)){VisualTree=border};foreach(var property
 in new DependencyProperty[]{UIElement.IsMouseOverProperty,UIElement.IsKeyboardFocusedProperty}){var trigger=new Trigger{Property=property,Value=true};trigger.Setters.Add(new
 Setter(Control.BackgroundProperty,B("#42554B")));template.Triggers.Add(trigger);}button.Template=template;button.Margin=new
 Thickness(0,1,0,1);return button;}
 /// <summary>
 /// The navigation is rebuilt on every Reset so that selection follows the current flags. The store
 /// and library items are shown as selected only when neither the support page, the account page nor
 /// the isolated test page is active. OperatorPage sets operatorPage before its Reset, and drawing
 /// the navigation clears it.
 /// </summary>
 void Navigation(){nav.Children.Clear();var brand=Text("MIREVIA",24,White,true);nav.Children.Add(brand);var sub=Text("H U B",12,Accent);nav.Children.Add(sub);sub.Margin=new
 Thickness(0,1,0,34);foreach(bool mine in new[]{false,true}){var b=NavItem(mine?"我的产品":"商店",delegate{library=mine;support=accountPage=false;ShowCatalog();},!accountPage&&!support&&!operatorPage&&mine==library);nav.Children.Add(b);} var s=NavItem("售后支持",ShowSupport,support);nav.Children.Add(s);var account=NavItem(accountToken==null?"登录":"账号设置",delegate{library=false;Account(0);},accountPage);nav.Children.Add(account);nav.Children.Add(NavItem("隔离测试账号",OperatorPage,operatorPage));operatorPage=false;}
 /// <summary>
 /// The order matters: clearing storeCatalogVisible first stops RenderCatalogIfVisible from
 /// redrawing a page that is being replaced. Putting page back into scroll covers any view that had
 /// swapped in other content. Navigation runs before the page is cleared, so it reads the flags the
 /// caller just set.
 /// </summary>
 void Reset(){storeCatalogVisible=false;if(scroll.Content!=page)scroll.Content=page;Navigation();page.Children.Clear();scroll.ScrollToTop();}
 /// <summary>
 /// When library is off this shows the remote catalog, and with a signed-in token it shows the
 /// owned list. Otherwise it draws a local grid of the products Owns reports. Each card is labelled
 /// installed (when AppPath finds an executable, or the product is owned and its sample is ready),
 /// owned, or not purchased. Only cards with an executable get the standalone-launch button.
 /// </summary>
 void ShowCatalog(){if(!library)ShowPublicCatalog();else if(library&&accountToken!=null)ShowOwnedList();else{Reset();if(library)page.Children.Add(Text("我的产品",30,Ink,true));var
 toolbar=new StackPanel{Orientation=Orientation.Horizontal,Margin=new
 Thickness(0,28,0,14)};if(!library)foreach(var name in new[]{"全部","乐器","效果器"}){var target=name;toolbar.Children.Add(Button(name,delegate{category=target;ShowCatalog();},category==name?Ink:"#E6E7E1",category==name?Light:Ink));}else
 toolbar.Children.Add(Text(demo?"示例账号已拥有 2 款产品":signedEmail!=null?"此本机测试账号尚无已购产品":"登录后查看我的产品",14,Muted));page.Children.Add(toolbar);var grid=new
 WrapPanel();page.Children.Add(grid);foreach(Product p in products){if((library&&!Owns(p))||(!library&&category!="全部"&&category!=p.Category))continue;var
 card=new StackPanel{Background=B(White)};var image=Photo(p);image.Height=112;card.Children.Add(image);var body=new
 StackPanel{Margin=new Thickness(12,7,12,10)};body.Children.Add(Text(p.Category,12,Muted));body.Children.Add(Text(p.Name,17,Ink,true));var
 exe=AppPath(p);string state=exe!=null||(Owns(p)&&Hub.SampleReady(p.Id))?"已安装":Owns(p)?"已拥有":"未取得已购记录";body.Children.Add(Text(state,13,Muted));card.Children.Add(body);var
 item=new StackPanel
 {Width=198,Margin=new Thickness(0,0,12,14)};grid.Children.Add(item);var
 button=Button(p.Name,delegate{Detail(p);},White,Ink);button.Content=card;button.Padding=new
 Thickness(0);button.Margin=new
 Thickness(0);button.HorizontalContentAlignment=HorizontalAlignment.Stretch;AutomationProperties.SetName(button,p.Name+" "+state);item.Children.Add(button);if(library&&exe!=null)item.Children.Add(Button("打开独立版",new StandaloneLaunch{owner=this,exe=exe}.Open,Ink,Accent));}}}
 /// <summary>
 /// Multi-line box with a minimum height of 64, shared by both support pages.
 /// </summary>
 TextBox Draft(string value){return new
 TextBox{Text=value,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,MinHeight=64,Padding=new
 Thickness(10),Margin=new Thickness(0,6,0,14)};}
 /// <summary>
 /// support is set before Reset so the navigation highlights this page. Every edit is copied into
 /// supportQuestion, so the text survives leaving and returning.
 /// </summary>
 void ShowSupport(){accountPage=false;support=true;Reset();page.Children.Add(Text("售后支持",30,Ink,true));page.Children.Add(Text("问题仍未解决？把问题和复现步骤提交给 MIREVIA 工程师。",15,Muted));page.Children.Add(Text("遇到的问题",16,Ink,true));var
 description=Draft(supportQuestion);page.Children.Add(description);description.TextChanged+=delegate{supportQuestion=description.Text;};var
 send=Button("提交给工程师",PreviewTicket,Accent,Ink);send.HorizontalAlignment=HorizontalAlignment.Left;page.Children.Add(send);}
 /// <summary>
 /// The flags are left unchanged, so support stays highlighted. Both boxes write back to the shared
 /// fields, which lets the back button rebuild ShowSupport with the edits intact. The submit button
 /// is disabled and has an empty handler.
 /// </summary>
 void PreviewTicket(){Reset();page.Children.Add(Text("预览工程工单",30,Ink,true));page.Children.Add(Text("问题摘要",16,Ink,true));var
 summary=Draft(supportQuestion);page.Children.Add(summary);summary.TextChanged+=delegate{supportQuestion=summary.Text;};page.Children.Add(Text("补充描述（选填）",16,Ink,true));var
 details=Draft(supportDetails);page.Children.Add(details);details.TextChanged+=delegate{supportDetails=details.Text;};page.Children.Add(Text("本地预览 · 工单服务待接入，内容仅保留在本次会话。",13,Muted));var
 actions=new StackPanel{Orientation=Orientation.Horizontal,Margin=new
 Thickness(0,12,0,0)};actions.Children.Add(Button("返回",ShowSupport,Paper,Ink));var
 submit=Button("提交工单",delegate{},Accent,Ink);submit.IsEnabled=false;actions.Children.Add(submit);page.Children.Add(actions);}
 /// <summary>
 /// Does nothing while a paid install is running. For example, the second product maps to the slug
 /// "jelly" and then to EntitlementProductId("jelly"). If the catalog has no matching item, a
 /// placeholder is built whose category code is derived from the local category.
 /// </summary>
 void Detail(Product p){if(installingPaid)return;string
 slug=Slugs[Array.IndexOf<Product>(products,p)];var item=storeCatalog.Find(EntitlementProductId(slug))??new HubStoreCatalog.Item{Id=EntitlementProductId(slug),Name=p.Name,Summary="商品信息待官网同步。",Category=p.Category=="乐器"?"instruments":"effects",FormatText="",ProductUrl="https://mirevia.example/"+slug,SaleStatus="unknown"};EnterStoreDetail(item);}
 /// <summary>
 /// The detail item is looked up again by Id so refreshed catalog data replaces the stale copy. If
 /// the item has vanished from the catalog, the old copy is still shown.
 /// </summary>
 void RenderCatalogIfVisible(){if(!storeCatalogVisible||installingPaid)return;if(storeDetail==null)ShowPublicCatalog();else RenderStoreDetail(storeCatalog.Find(storeDetail.Id)??storeDetail);}
 /// <summary>
 /// The button label and enabled state reflect Refreshing at draw time, so they change only when
 /// the page is redrawn. Refresh exceptions are swallowed here as well.
 /// </summary>
 void CatalogNotice(){var status=new
 DockPanel{Margin=new Thickness(0,16,0,16)};var refresh=Button(storeCatalog.Refreshing?"正在同步…":"刷新商店",async
 delegate{try{await RefreshStoreCatalog();}catch{}},Light,Ink);refresh.IsEnabled=!storeCatalog.Refreshing;DockPanel.SetDock(refresh,Dock.Right);status.Children.Add(refresh);var
 notice=new
 StackPanel();notice.Children.Add(Text(storeCatalog.Notice,13,Muted));notice.Children.Add(Text(storeCatalog.TimeLabel(),12,Muted));status.Children.Add(notice);page.Children.Add(status);}
 /// <summary>
 /// Any code other than the two known ones falls into a third, general label. The category filter
 /// can then match only through the all-categories option.
 /// </summary>
 static string CatalogCategory(HubStoreCatalog.Item item){return item.Category=="instruments"?"乐器":item.Category=="effects"?"效果器":"声音工具";}
 Product TrustedCatalogProduct(HubStoreCatalog.Item item){return CatalogProduct(item.Id);}
 /// <summary>
 /// The bundled photo is used only when CatalogProduct resolves the item's Id to a local product.
 /// Otherwise a plain text placeholder fills the space.
 /// </summary>
 FrameworkElement CatalogPicture(HubStoreCatalog.Item item){var owned=TrustedCatalogProduct(item);return owned==null?(FrameworkElement)new Border{Background=B("#E7EDE8"),Child=new
 TextBlock{Text="MIREVIA",FontSize=22,Foreground=B(Ink),VerticalAlignment=VerticalAlignment.Center,HorizontalAlignment=HorizontalAlignment.Center}}:Photo(owned);}
 /// <summary>
 /// Layers the picture, then a horizontal gradient from nearly opaque (alpha 242) on the left to
 /// nearly clear (alpha 18) on the right, then the text at the bottom-left where the gradient is
 /// darkest. Only the featured variant adds an explore button, and it is 246 high instead of 270.
 /// </summary>
 Grid CatalogArtwork(HubStoreCatalog.Item item,bool featured){var
 host=new
 Grid{Height=featured?246:270,ClipToBounds=true,Background=B(Ink)};host.Children.Add(CatalogPicture(item));host.Children.Add(new
 Border{Background=new LinearGradientBrush(Color.FromArgb(242,14,20,28),Color.FromArgb(18,14,20,28),0)});var
 copy=new
 StackPanel{HorizontalAlignment=HorizontalAlignment.Left,VerticalAlignment=VerticalAlignment.Bottom,MaxWidth=480,Margin=new Thickness(26)};host.Children.Add(copy);copy.Children.Add(Text(CatalogCategory(item),13,Accent,true));var
 title=Text(item.Name,40,White);title.FontFamily=new FontFamily("Georgia");copy.Children.Add(title);copy.Children.Add(Text(item.Summary,14,White));if(featured){var
 shop=Button("探索 "+item.Name+"   →",delegate{EnterStoreDetail(item);},Accent,Ink);shop.HorizontalAlignment=HorizontalAlignment.Left;shop.Margin=new
 Thickness(0,12,0,0);copy.Children.Add(shop);}return host;}
 /// <summary>
 /// storeCatalogVisible must be set after Reset, which clears it. The first catalog item becomes
 /// the hero banner. The category buttons redraw through RenderCatalogIfVisible, and each tile is
 /// filtered by comparing CatalogCategory with the selected label.
 /// </summary>
 void ShowPublicCatalog(){Reset();storeCatalogVisible=true;storeDetail=null;if(storeCatalog.Items.Length>0)page.Children.Add(CatalogArtwork(storeCatalog.Items[0],true));else
 page.Children.Add(Text("MIREVIA 商店",30,Ink,true));CatalogNotice();var
 toolbar=new WrapPanel{Margin=new Thickness(0,4,0,14)};foreach(var name in
 new[]{"全部","乐器","效果器"}){var
 chosen=name;toolbar.Children.Add(Button(name,delegate{category=chosen;RenderCatalogIfVisible();},category==name?Ink:"#E6E7E1",category==name?Light:Ink));}page.Children.Add(toolbar);var grid=new
 WrapPanel();page.Children.Add(grid);foreach(var item in storeCatalog.Items){if(category!="全部"&&category!=CatalogCategory(item))continue;var
 card=new StackPanel{Background=B(White)};var image=CatalogPicture(item);image.Height=112;card.Children.Add(image);var body=new
 StackPanel{Margin=new Thickness(12,7,12,10)};card.Children.Add(body);body.Children.Add(Text(CatalogCategory(item),12,Muted));body.Children.Add(Text(item.Name,17,Ink,true));body.Children.Add(Text(storeCatalog.Price(item),13,Muted));body.Children.Add(Text(storeCatalog.Status(item),12,Muted));var
 tile=Button(item.Name,delegate{EnterStoreDetail(item);},White,Ink);tile.Content=card;tile.Padding=new
 Thickness(0);tile.Margin=new
 Thickness(0,0,12,14);tile.Width=198;tile.VerticalContentAlignment=VerticalAlignment.Top;AutomationProperties.SetName(tile,item.Name+" "+storeCatalog.Price(item)+" "+storeCatalog.Status(item));grid.Children.Add(tile);}
 // With an empty catalog, the page offers only a button that opens the external product listing
 // through OpenTarget.
 if(storeCatalog.Items.Length==0){var
 shop=Button("访问官网商品目录 ↗",delegate{OpenTarget("https://mirevia.example/product",true);},Accent,Ink);shop.HorizontalAlignment=HorizontalAlignment.Left;page.Children.Add(shop);}}
}
