/*
 * Loads a small product catalog as JSON, either from a local cache file at construction or from a
 * fixed HTTPS endpoint on demand, validates it strictly, and exposes the items with status, price
 * and time labels for display. A refresh runs Begin, then Load (which may run off the UI thread),
 * then Complete or Failed with the number Begin returned, and a later Begin makes earlier results
 * be ignored. Read replaces Items only after every product passes, so a bad payload keeps the
 * previous list. Live turns true only after a fresh network read succeeds; until then the labels
 * use unconfirmed wording.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

internal sealed class HubStoreCatalog {
    /// <summary>
    /// Validated product for display; Category, SaleStatus and TaxMode only ever hold the fixed
    /// values Read maps them to.
    /// </summary>
    internal sealed class Item {
        internal string Id,Name,Summary,Category,FormatText,ProductUrl,SaleStatus;
        /// <summary>
        /// Price in minor units: with FractionDigits 2, a value of 1999 means 19.99. It is null
        /// when the product carried no price.
        /// </summary>
        internal long? AmountMinor;
        internal string Currency,TaxMode;
        internal int FractionDigits;
        internal DateTime? ObservedAt;
    }
    /// <summary>
    /// JavaScriptSerializer binds these by property name, so the lowercase names must match the
    /// JSON keys exactly.
    /// </summary>
    private sealed class CatalogDto {
        public int schemaVersion {get;set;}
        public string language {get;set;}
        public string generatedAt {get;set;}
        public ItemDto[] products {get;set;}
    }
    private sealed class ItemDto {
        public string id {get;set;}
        public string name {get;set;}
        public string summary {get;set;}
        public string category {get;set;}
        public string formatText {get;set;}
        public string productUrl {get;set;}
        public string saleStatus {get;set;}
        public string observedAt {get;set;}
        public PriceDto price {get;set;}
    }
    private sealed class PriceDto {
        public long? amountMinor {get;set;}
        public string currency {get;set;}
        public int? fractionDigits {get;set;}
        public string taxMode {get;set;}
    }
    private readonly Func<string> fetch;
    private readonly string cachePath;
    internal bool Live;
    internal bool Refreshing;
    internal DateTime? GeneratedAt;
    /// <summary>
    /// Bumped by Begin; Complete and Failed act only for the most recent number.
    /// </summary>
    private int generation;
    internal Item[] Items=new Item[0];
    internal string Notice="正在读取官网商品信息…";
    internal HubStoreCatalog() : this(Fetch,Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"MIREVIA","Hub","StoreCatalog","v1-zh.json")) {}
    internal HubStoreCatalog(Func<string> fetcher,string path) {
        fetch=fetcher; cachePath=path;
        // Cached text goes through Read with fresh=false, so an old generatedAt is accepted; files
        // over 262144 bytes are skipped.
        try { if (File.Exists(path) && new FileInfo(path).Length<=262144) Read(File.ReadAllText(path,Encoding.UTF8),false); }
        catch (Exception) { Items=new Item[0];GeneratedAt=null; }
        Live=false;
        if (Items.Length>0) Notice="显示上次同步的商品信息；当前价格和销售状态待确认。";
    }
    /// <summary>
    /// Accepts only an absolute https URL on one fixed host with the default port, no user info,
    /// query or fragment, written exactly in canonical form, whose path is a single slug,
    /// optionally under /en/, such as /en/some-item.
    /// </summary>
    internal static bool ProductUrlAllowed(string value) {
        Uri uri;
        return Uri.TryCreate(value,UriKind.Absolute,out uri) && uri.Scheme=="https" && uri.Host=="mirevia.com" && uri.IsDefaultPort && uri.UserInfo.Length==0 && uri.Query.Length==0 && uri.Fragment.Length==0 && value==uri.AbsoluteUri && Regex.IsMatch(uri.AbsolutePath,"^/(en/)?[a-z0-9][a-z0-9-]{0,79}$");
    }
    private static string Fetch() {
        var req=(HttpWebRequest)WebRequest.Create("https://mirevia.com/hub/v1/store-catalog?lang=zh");
        // Redirects are not followed, so the response must come straight from this endpoint; each
        // timeout is 12 seconds.
        req.Method="GET"; req.Accept="application/json"; req.AllowAutoRedirect=false; req.Timeout=12000; req.ReadWriteTimeout=12000;
        req.Credentials=null; req.CookieContainer=null;
        using (var response=(HttpWebResponse)req.GetResponse()) {
            if (response.StatusCode!=HttpStatusCode.OK || !response.ContentType.StartsWith("application/json",StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Catalog response unavailable");
            using (var stream=response.GetResponseStream()) using (var memory=new MemoryStream()) {
                var buffer=new byte[4096]; int read;
                // Reading stops with an error as soon as the body would pass 262144 bytes.
                while ((read=stream.Read(buffer,0,buffer.Length))!=0) { if (memory.Length+read>262144) throw new InvalidDataException("Catalog too large"); memory.Write(buffer,0,read); }
                // This decoder throws on invalid UTF-8 bytes instead of substituting characters.
                return new UTF8Encoding(false,true).GetString(memory.ToArray());
            }
        }
    }
    private static DateTime Stamp(string value) {
        DateTime parsed;
        // Text without an offset is taken as UTC; a time more than five minutes ahead of the local
        // clock rejects the catalog.
        if (!DateTime.TryParse(value,CultureInfo.InvariantCulture,DateTimeStyles.AdjustToUniversal|DateTimeStyles.AssumeUniversal,out parsed) || parsed>DateTime.UtcNow.AddMinutes(5)) throw new InvalidDataException("Catalog time invalid");
        return parsed.ToUniversalTime();
    }
    /// <summary>
    /// Null or over-long text rejects the whole catalog; an empty string passes.
    /// </summary>
    private static string Field(string value,int max) { if (value==null || value.Length>max) throw new InvalidDataException("Catalog text invalid"); return value; }
    private void Read(string raw,bool fresh) {
        if (raw==null || Encoding.UTF8.GetByteCount(raw)>262144) throw new InvalidDataException("Catalog too large");
        var json=new JavaScriptSerializer {MaxJsonLength=262144,RecursionLimit=12};
        var dto=json.Deserialize<CatalogDto>(raw);
        if (dto==null || dto.schemaVersion!=1 || dto.language!="zh" || dto.products==null || dto.products.Length==0 || dto.products.Length>64) throw new InvalidDataException("Catalog schema invalid");
        DateTime generated=Stamp(dto.generatedAt);
        // Network data must be generated within the last ten minutes; cached data skips this
        // check.
        if (fresh && generated<DateTime.UtcNow.AddMinutes(-10)) throw new InvalidDataException("Catalog response stale");
        var next=new List<Item>(); var seen=new HashSet<string>(StringComparer.Ordinal);
        foreach (var dtoItem in dto.products) {
            // A null entry, a malformed or repeated id (seen.Add returns false), a disallowed URL
            // or a blank name rejects the whole catalog.
            if (dtoItem==null || !Regex.IsMatch(dtoItem.id??"","^[a-z0-9][a-z0-9-]{0,79}$") || !seen.Add(dtoItem.id) || !ProductUrlAllowed(dtoItem.productUrl) || string.IsNullOrWhiteSpace(dtoItem.name)) throw new InvalidDataException("Catalog item invalid");
            var item=new Item {Id=dtoItem.id,Name=Field(dtoItem.name,240),Summary=Field(dtoItem.summary,1200),FormatText=Field(dtoItem.formatText,240),Category=dtoItem.category=="instruments" || dtoItem.category=="effects" ? dtoItem.category : "other",ProductUrl=dtoItem.productUrl,SaleStatus=dtoItem.saleStatus=="available" || dtoItem.saleStatus=="paused" ? dtoItem.saleStatus : "unknown"};
            if (dtoItem.observedAt!=null) item.ObservedAt=Stamp(dtoItem.observedAt);
            // With no observation time, a claimed sale status is not trusted and becomes unknown.
            if (!item.ObservedAt.HasValue) item.SaleStatus="unknown";
            if (dtoItem.price!=null) {
                // Amounts run from 0 to 1000000000 minor units with 0 to 4 fraction digits and a
                // three-letter uppercase currency code.
                if (dtoItem.price.amountMinor==null || dtoItem.price.amountMinor<0 || dtoItem.price.amountMinor>1000000000 || dtoItem.price.fractionDigits==null || dtoItem.price.fractionDigits<0 || dtoItem.price.fractionDigits>4 || !Regex.IsMatch(dtoItem.price.currency??"","^[A-Z]{3}$")) throw new InvalidDataException("Catalog price invalid");
                item.AmountMinor=dtoItem.price.amountMinor; item.Currency=dtoItem.price.currency; item.FractionDigits=dtoItem.price.fractionDigits.Value; item.TaxMode=dtoItem.price.taxMode=="exclusive" || dtoItem.price.taxMode=="inclusive" ? dtoItem.price.taxMode : "see-website";
            }
            next.Add(item);
        }
        // The only assignment of Items in Read: any throw above leaves the previous list and
        // timestamp unchanged.
        Items=next.ToArray(); GeneratedAt=generated;
    }
    internal int Begin() {
        Refreshing=true; Live=false; Notice="正在向官网确认价格与销售状态…";
        return ++generation;
    }
    internal string Load() { return fetch(); }
    /// <summary>
    /// Returns false only for a superseded request; a parse failure is routed to Failed and still
    /// returns true.
    /// </summary>
    internal bool Complete(int request,string raw) {
        if (request!=generation) return false;
        try {
            Read(raw,true); Refreshing=false; Live=true; Notice="商品信息已与官网同步。";
            // The raw text is written to a uniquely named temp file and then swapped in with
            // File.Replace or File.Move; the finally removes a leftover temp file. Any cache error
            // is swallowed, so the sync still counts as successful.
            try { Directory.CreateDirectory(Path.GetDirectoryName(cachePath)); var partial=cachePath+"."+Guid.NewGuid().ToString("N")+".tmp"; File.WriteAllText(partial,raw,new UTF8Encoding(false)); try { if (File.Exists(cachePath)) File.Replace(partial,cachePath,null); else File.Move(partial,cachePath); } finally { if (File.Exists(partial)) File.Delete(partial); } }
            catch (Exception) { }
        } catch (Exception) { Failed(request); }
        return true;
    }
    internal bool Failed(int request) {
        if (request!=generation) return false;
        // The message depends on whether an earlier list is still shown.
        Refreshing=false; Live=false; Notice=Items.Length==0 ? "暂时无法读取官网商品信息，请联网后刷新。" : "刷新失败，显示上次同步信息；当前价格和销售状态待确认。";
        return true;
    }
    internal Item Find(string id) { foreach (var item in Items) if (item.Id==id) return item; return null; }
    /// <summary>
    /// Find(item.Id)==item compares references, so an Item held from before a later Read no longer
    /// counts as current even with the same id.
    /// </summary>
    internal bool Available(Item item) { return Live && !Refreshing && Find(item.Id)==item && item.SaleStatus=="available"; }
    internal string Status(Item item) { return !(Live && !Refreshing && Find(item.Id)==item) ? "销售状态待确认" : item.SaleStatus=="available" ? "现可购买" : item.SaleStatus=="paused" ? "暂停售卖" : "销售状态待确认"; }
    internal string Price(Item item) {
        if (!item.AmountMinor.HasValue) return "价格待确认";
        // Example: AmountMinor 12345, FractionDigits 2 gives scale 100 and text "123.45"; while
        // not live, the last-price prefix is added.
        var scale=(decimal)Math.Pow(10,item.FractionDigits);
        return (Live && !Refreshing && Find(item.Id)==item ? "" : "上次价格 · ")+item.Currency+" "+((decimal)item.AmountMinor.Value/scale).ToString("F"+item.FractionDigits,CultureInfo.InvariantCulture)+(item.TaxMode=="exclusive" ? " · 税费另计" : item.TaxMode=="inclusive" ? " · 含税" : "");
    }
    internal string TimeLabel() { return GeneratedAt.HasValue ? "上次同步："+GeneratedAt.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") : "尚未取得官网商品信息"; }
}
