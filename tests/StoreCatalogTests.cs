/*
 * Feeds the store catalog hand-built JSON answers and checks what it shows live and from its cache
 * file. A refresh calls Begin for a generation number, Load for the answer and Complete to apply
 * it. A good answer is written to the cache, and a bad one keeps the earlier items and sets a
 * notice.
 */
using System;
using System.IO;
using Xunit;

public class StoreCatalogTests {
  /// <summary>
  /// Each test instance uses a new folder, so no earlier cache is read.
  /// </summary>
  readonly string cache = Path.Combine(Path.GetTempPath(), "hub-catalog-" + Guid.NewGuid().ToString("N"), "v1-zh.json");

  static string Item(string id, string url = null, int digits = 2){
    return "{\"id\":\"" + id + "\",\"name\":\"" + id.ToUpperInvariant() + "\",\"summary\":\"s\",\"category\":\"instruments\",\"formatText\":\"VST3\",\"productUrl\":\"" + (url ?? "https://mirevia.com/" + id) + "\",\"saleStatus\":\"available\",\"observedAt\":\"" + DateTime.UtcNow.ToString("o") + "\",\"price\":{\"amountMinor\":12999,\"currency\":\"CNY\",\"fractionDigits\":" + digits + ",\"taxMode\":\"inclusive\"}}";
  }
  static string Answer(DateTime generated, params string[] items){
    return "{\"schemaVersion\":1,\"language\":\"zh\",\"generatedAt\":\"" + generated.ToString("o") + "\",\"products\":[" + string.Join(",", items) + "]}";
  }
  static HubStoreCatalog Refreshed(string cache, string answer){
    var catalog = new HubStoreCatalog(() => answer, cache);
    catalog.Complete(catalog.Begin(), catalog.Load());
    return catalog;
  }

  [Fact]
  public void FreshAnswerIsLiveAndTheCacheIsShownUnconfirmed(){
    var catalog = Refreshed(cache, Answer(DateTime.UtcNow, Item("jelly-loop"), Item("tokyo-1989")));
    Assert.True(catalog.Live);
    Assert.Equal(new[]{"jelly-loop", "tokyo-1989"}, Array.ConvertAll(catalog.Items, i => i.Id));
    Assert.Equal("现可购买", catalog.Status(catalog.Items[0]));
    // 12999 minor units with two fraction digits give 129.99.
    Assert.Equal("CNY 129.99 · 含税", catalog.Price(catalog.Items[0]));

    // A source that throws leaves only the cache, so prices are shown as last known and status as
    // unconfirmed.
    var cached = new HubStoreCatalog(() => { throw new IOException(); }, cache);
    Assert.False(cached.Live);
    Assert.Equal(2, cached.Items.Length);
    Assert.Equal("上次价格 · CNY 129.99 · 含税", cached.Price(cached.Items[1]));
    Assert.Equal("销售状态待确认", cached.Status(cached.Items[1]));
  }

  [Theory]
  [InlineData("https://example.com/jazz-loop", 2, 0)]
  [InlineData(null, 5, 0)]
  [InlineData(null, 2, 11)]
  public void OneBadItemFailsTheWholeAnswerAndKeepsTheEarlierItems(string url, int digits, int minutesOld){
    Refreshed(cache, Answer(DateTime.UtcNow, Item("jelly-loop")));
    string bad = Answer(DateTime.UtcNow.AddMinutes(-minutesOld), Item("tokyo-1989"), Item("jazz-loop", url, digits));
    var next = new HubStoreCatalog(() => bad, cache);
    next.Complete(next.Begin(), next.Load());
    Assert.False(next.Live);
    // The valid item in the bad answer is dropped too; only the earlier cached item remains.
    Assert.Equal(new[]{"jelly-loop"}, Array.ConvertAll(next.Items, i => i.Id));
    Assert.Equal("刷新失败，显示上次同步信息；当前价格和销售状态待确认。", next.Notice);
  }

  [Fact]
  public void AnAnswerForAnOlderGenerationIsIgnored(){
    var catalog = new HubStoreCatalog(() => null, cache);
    int older = catalog.Begin(), newer = catalog.Begin();
    // The newer Begin makes the older generation stale, so its answer is refused and changes
    // nothing.
    Assert.False(catalog.Complete(older, Answer(DateTime.UtcNow, Item("jelly-loop"))));
    Assert.Empty(catalog.Items);
    Assert.True(catalog.Complete(newer, Answer(DateTime.UtcNow, Item("tokyo-1989"))));
    Assert.Equal("tokyo-1989", catalog.Items[0].Id);
  }
}
