/*
 * Handles the store window's pages: catalog refreshes, the store detail page, support forms and
 * the two sign-in flows. The catalog refresh loads data on a pool thread and renders again only
 * for the refresh that is still current. The small nested classes each pair a Store instance with
 * captured values and serve as button or text-box handlers, writing edits into Store fields or
 * calling back into Store. The test sign-in sends and verifies codes through the otp object. The
 * email sign-in requests a challenge over HTTP, keeps its cookies, and then trades the code and
 * those cookies for a bearer token before reading owned products.
 */
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

internal sealed partial class Store : Window {
  private async Task RefreshStoreCatalog ()
  {
    // Begin returns a generation that is later passed to Complete or Failed. The page is rendered
    // again only when they return true, and never once the catalog is marked closed. The first
    // render shows the page before the load starts.
    int generation = storeCatalog.Begin ();
    RenderCatalogIfVisible ();
    try {
      // The await resumes on the calling UI thread, which is where the render calls are made.
      string json = await Task.Run (() => LoadStoreCatalog ());
      if (!storeCatalogClosed && storeCatalog.Complete (generation, json))
        RenderCatalogIfVisible ();
    } catch (Exception) {
      if (!storeCatalogClosed && storeCatalog.Failed (generation))
        RenderCatalogIfVisible ();
    }
  }

  /// <summary>
  /// Lets callers start a refresh without awaiting it. RefreshStoreCatalog already catches load
  /// errors.
  /// </summary>
  private async void BeginStoreCatalogRefresh ()
  {
    await RefreshStoreCatalog ();
  }

  private async void EnterStoreDetail (HubStoreCatalog.Item item)
  {
    // Does nothing while a paid install is running. Otherwise the detail page is drawn first from
    // the item in hand, and the catalog is reloaded after.
    if (installingPaid)
      return;
    RenderStoreDetail (item);
    await RefreshStoreCatalog ();
  }

  private sealed class StandaloneLaunch {
    public Store owner;

    public string exe;

    public void Open ()
    {
      // Passes false to OpenTarget, as InstalledAppScope does for installed paths. Product pages
      // pass true.
      Store.OpenTarget (exe, false);
    }
  }

  private sealed class SupportQuestionBinding {
    public TextBox question;

    public Store owner;

    public void OnQuestionChanged (object s, TextChangedEventArgs e)
    {
      // Every edit copies the whole box text into supportQuestion.
      owner.supportQuestion = question.Text;
    }
  }

  private sealed class SupportTicketBinding {
    public TextBox summary;

    public TextBox details;

    public Store owner;

    public void OnSummaryChanged (object s, TextChangedEventArgs e)
    {
      // The summary feeds the same supportQuestion field that SupportQuestionBinding uses.
      owner.supportQuestion = summary.Text;
    }

    public void OnDetailsChanged (object s, TextChangedEventArgs e)
    {
      owner.supportDetails = details.Text;
    }
  }

  private sealed class FeaturedItemOpen {
    public Store owner;

    public HubStoreCatalog.Item item;

    public void Open ()
    {
      owner.EnterStoreDetail (item);
    }
  }

  private sealed class CategorySelection {
    public string selected;

    public Store owner;

    public void Apply ()
    {
      owner.category = selected;
      owner.ShowPublicCatalog ();
    }
  }

  private sealed class CatalogItemOpen {
    public HubStoreCatalog.Item item;

    public Store owner;

    public void Open ()
    {
      owner.EnterStoreDetail (item);
    }
  }

  private sealed class StoreDetailScope {
    public Store.Product trusted;

    public Store owner;

    public HubStoreCatalog.Item item;

    public void OpenProductPage ()
    {
      Store.OpenTarget (item.ProductUrl, true);
    }

    public void OpenProductPageIfAvailable ()
    {
      // Unlike OpenProductPage, this opens the page only if the catalog still reports the item
      // available and its URL passes ProductUrlAllowed.
      if (owner.storeCatalog.Available (item) && HubStoreCatalog.ProductUrlAllowed (item.ProductUrl))
        Store.OpenTarget (item.ProductUrl, true);
    }
  }

  private sealed class InstalledAppScope {
    public StoreDetailScope detail;

    public Store.PaidProfile frozen;

    public string installed;

    public Button open;

    public async void OpenInstalled ()
    {
      try {
        // With a frozen paid profile, the open goes through its package on a pool thread. Without
        // one, the installed path is opened directly. Any failure shows its message in a dialog.
        if (frozen != null)
          await Task.Run (() => OpenStandalone ());
        else
          Store.OpenTarget (installed, false);
      } catch (Exception ex) {
        MessageBox.Show (ex.Message, "无法打开独立版");
      }
    }

    public void RefreshInstalled ()
    {
      // With a frozen profile, the trusted product's position in owner.products selects the entry
      // in Store.Programs; for example, products[2] pairs with Programs[2]. The two arrays must
      // therefore share order, and trusted must be in products, because IndexOf gives -1
      // otherwise. A null path hides the open button.
      installed = frozen == null ? detail.owner.AppPath (detail.trusted) : frozen.Package.Standalone (Store.Programs [Array.IndexOf<Store.Product> (detail.owner.products, detail.trusted)]);
      open.Visibility = installed == null ? Visibility.Collapsed : Visibility.Visible;
    }

    public void OpenStandalone ()
    {
      frozen.Package.OpenStandalone (installed);
    }
  }

  private sealed class TestSignInForm {
    public TextBlock title;

    public TextBlock hint;

    public TextBox box;

    public Label label;

    public TextBlock error;

    public bool verifying;

    public Button submit;

    public WrapPanel options;

    public Action<Exception> showError;

    public Store owner;

    public void FocusBox (object s, RoutedEventArgs e)
    {
      box.Focus ();
    }

    public void OnBoxChanged (object s, TextChangedEventArgs e)
    {
      // In the code step the box holds the code, so it must not overwrite the email draft.
      if (!verifying)
        owner.accountDraft = box.Text;
    }

    public void DisplayError (Exception ex)
    {
      error.Text = ex.Message;
      error.Visibility = Visibility.Visible;
    }

    public void ResendCode ()
    {
      try {
        // Resends to the stored draft address. Only ArgumentException goes to showError; other
        // exceptions propagate.
        owner.otp.Send (owner.accountDraft, DateTime.UtcNow);
        error.Visibility = Visibility.Collapsed;
        hint.Text = "新码已生成。点击「查看测试验证码」即可读取。";
      } catch (ArgumentException ex) {
        showError (ex);
      }
    }

    public void OnSubmit (object s, RoutedEventArgs e)
    {
      try {
        // The first submit sends a code to the address and turns the form into a six-character
        // code form with its options shown. The second submit verifies the code against the draft
        // address, marks the session as signed in and not demo, and leaves the account page.
        if (!verifying) {
          string email = box.Text.Trim ();
          owner.otp.Send (email, DateTime.UtcNow);
          // Replaces the untrimmed text that OnBoxChanged copied in with the trimmed address, and
          // only after Send accepted it.
          owner.accountDraft = email;
          verifying = true;
          title.Text = "输入测试验证码";
          hint.Text = "点击下方「查看测试验证码」，将模拟收件箱中的 6 位数字填入此处。有效期为 10 分钟。";
          label.Content = "邮箱验证码";
          box.Clear ();
          box.MaxLength = 6;
          submit.Content = "验证并登录   →";
          options.Visibility = Visibility.Visible;
          error.Visibility = Visibility.Collapsed;
          box.Focus ();
        } else {
          owner.otp.Verify (owner.accountDraft, box.Text.Trim (), DateTime.UtcNow);
          owner.signedEmail = owner.accountDraft;
          owner.demo = false;
          owner.library = true;
          owner.LeaveAccount ();
        }
      } catch (ArgumentException ex) {
        showError (ex);
      }
    }
  }

  private sealed class EmailSignInForm {
    public bool verify;

    public TextBox field;

    public Button go;

    public Func<bool, Task> submit;

    public Store owner;

    public async Task SubmitAsync (bool sending)
    {
      // accountBusy blocks overlapping submissions. The finally clears it and, if the account page
      // is showing, renders the owned list when a token exists, or the read-only account view
      // otherwise.
      if (owner.accountBusy)
        return;
      owner.accountBusy = true;
      go.IsEnabled = false;
      try {
        try {
          if (sending) {
            // In the code step the field holds the code, so a resend goes to the saved loginEmail.
            string email = verify ? owner.loginEmail : field.Text.Trim ();
            if (!Regex.IsMatch (email, "^[^\\s@]+@[^\\s@]+\\.[^\\s@]+$"))
              throw new ArgumentException ("请输入有效的邮箱地址。");
            // A resend to the same address is refused until resendAfter, which comes from the
            // server's retryAfter.
            if (email == owner.loginEmail && DateTime.UtcNow < owner.resendAfter)
              throw new ArgumentException ("请稍后重新发送。");
            // Each request gets a new cookie jar. The code step sends this same jar back, so it
            // must hold the challenge cookie.
            CookieContainer jar = new CookieContainer ();
            Store.Challenge issued = await Task.Run (() => Store.PostJson<Store.Challenge> ("request-code", new { email, locale = "zh" }, HttpStatusCode.Accepted, jar, null));
            // Rejects a reply with no id, a non-positive expiry or a negative retry delay. A
            // retryAfter of 30 allows a resend 30 seconds from now.
            if (issued == null || string.IsNullOrWhiteSpace (issued.challengeId) || issued.expiresIn <= 0 || issued.retryAfter < 0)
              throw new InvalidDataException ("验证码请求尚未确认。");
            if (!Store.HasChallengeCookie (jar))
              throw new InvalidDataException ("未收到登录挑战，请重新获取验证码。");
            owner.loginCookies = jar;
            owner.loginEmail = email;
            owner.challengeId = issued.challengeId;
            owner.resendAfter = DateTime.UtcNow.AddSeconds (issued.retryAfter);
            owner.accountNotice = "请查看邮箱，也可以检查垃圾邮件。";
          } else {
            string code = field.Text.Trim ();
            string challenge = owner.challengeId;
            if (!Regex.IsMatch (code, "^[0-9]{6}$"))
              throw new ArgumentException ("请输入 6 位数字验证码。");
            if (!Store.HasChallengeCookie (owner.loginCookies))
              throw new InvalidDataException ("登录挑战已失效，请重新发送验证码。");
            DesktopGrant.Token grant = await Task.Run (() => owner.VerifyWithDevice (challenge, code, owner.loginCookies));
            // The grant must be a Bearer token with a positive lifetime, a non-blank access token
            // and the library:read scope.
            if (grant == null || !ControlledDelivery.HasScope (grant.scope, "library:read") || !string.Equals (grant.token_type, "Bearer", StringComparison.OrdinalIgnoreCase) || grant.expires_in <= 0 || string.IsNullOrWhiteSpace (grant.access_token))
              throw new InvalidDataException ("账号会话无效。");
            owner.accountToken = grant.access_token;
            owner.accountScopes = grant.scope;
            // Cookies and challenge id are cleared after the grant, so any new code needs a fresh
            // request.
            owner.loginCookies = null;
            owner.challengeId = null;
            owner.demo = false;
            owner.signedEmail = null;
            string token = owner.accountToken;
            owner.accountNotice = "登录成功，正在读取产品库。";
            owner.ownedIds = await Task.Run (() => owner.FetchOwned (token));
            if (owner.requestPaidRenewal != null)
              owner.requestPaidRenewal ();
            owner.accountNotice = owner.ownedIds.Length == 0 ? "该账号目前没有已购产品。" : "已读取已购产品。";
          }
        } catch (WebException ex) {
          using (HttpWebResponse response = ex.Response as HttpWebResponse) {
            // No response counts as status 0 and falls through to the generic connection message.
            // A 401 means the service is unavailable when sending, but a bad or expired code when
            // verifying.
            int status = response == null ? 0 : (int) response.StatusCode;
            string notice;
            if (status == 404 || (sending && status == 401))
              notice = "Hub 邮箱登录服务尚未开放。";
            else if (status == 429)
              notice = "请求过于频繁，请稍后再试。";
            else if (!sending && (status == 400 || status == 401))
              notice = "验证码无效或已过期，请检查后重试。";
            else
              notice = "连接登录服务失败，请稍后再试。";
            owner.accountNotice = notice;
          }
        } catch (Exception ex) {
          // Validation and data errors show their own message as the account notice.
          owner.accountNotice = ex.Message;
        }
      } finally {
        owner.accountBusy = false;
        if (owner.accountPage) {
          if (owner.accountToken != null)
            owner.ShowOwnedList ();
          else
            owner.ReadOnlyAccount ();
        }
      }
    }

    public async void OnSubmitClick (object s, RoutedEventArgs e)
    {
      // In the code step the main button verifies (false); otherwise it sends (true). Resend
      // always sends.
      await submit (!verify);
    }

    public async void OnResendClick (object s, RoutedEventArgs e)
    {
      await submit (true);
    }

    public void FocusField (object s, RoutedEventArgs e)
    {
      field.Focus ();
    }
  }

  private sealed class ProductMatch {
    public Store owner;

    public Store.Product product;

    public bool Matches (string id)
    {
      // Compares with == against the Product that CatalogProduct returns for the id.
      return owner.CatalogProduct (id) == product;
    }
  }

  private sealed partial class LibraryPanel {
    public DockPanel header;

    public bool fetching;

    public Func<bool, Task> refreshLibrary;

    public DispatcherTimer timer;

    public EventHandler onFocus;

    public Store owner;
  }
}
