using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Tago.Core;
using Tago.Web;

namespace Tago.Tests;

/// <summary>The site as the program starts it, on a free port with a shop file of its own, and a
/// browser that keeps its cookies and posts forms with the page's antiforgery token.</summary>
public sealed class Shop : IAsyncDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("tago-site-").FullName;
    public string Database => Path.Combine(Folder, "shop.db");
    public HttpClient Client { get; private set; } = null!;
    public string Token { get; set; } = "";
    private WebApplication app = null!;

    public static async Task<Shop> Start(IPrinters? printers = null, params string[] args)
    {
        var shop = new Shop();
        await shop.Open(printers, args);
        return shop;
    }

    public async Task Open(IPrinters? printers = null, params string[] args)
    {
        app = Site.Build(["--urls", "http://127.0.0.1:0", "--Database", Database, .. args], printers);
        await app.StartAsync();
        Client = new HttpClient(new HttpClientHandler { CookieContainer = new(), AllowAutoRedirect = false })
            { BaseAddress = new Uri(app.Urls.First()) };
        await Page();
    }

    /// <summary>A page, its token kept for the posts that follow.</summary>
    public async Task<string> Page(string url = "/")
    {
        var html = await Client.GetStringAsync(url);
        Token = Regex.Match(html, "name=\"__RequestVerificationToken\" value=\"([^\"]+)\"").Groups[1].Value;
        return html;
    }

    public Task<HttpResponseMessage> Post(string url, IEnumerable<(string, string)> fields) =>
        Client.PostAsync(url, new FormUrlEncodedContent(
            fields.Prepend(("__RequestVerificationToken", Token)).Select(field => KeyValuePair.Create(field.Item1, field.Item2))));

    public async Task<string> PostText(string url, IEnumerable<(string, string)> fields)
    {
        var response = await Post(url, fields);
        Assert.True(response.IsSuccessStatusCode, $"{url}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>The list form as the page posts it: each row's fields, then the start position, page and paper.</summary>
    public static List<(string, string)> List(IEnumerable<Row> rows, int skip = 0, int page = 1, string paper = "a4", string frame = "a4")
    {
        var fields = rows.SelectMany(row => new[]
        {
            ("Name", row.Name), ("Price", row.Price), ("Was", row.Was), ("Unit", row.Unit), ("Copies", row.Copies),
            ("Code", row.Code), ("Origin", row.Origin), ("Loc", row.Loc), ("Dept", row.Dept), ("Key", row.Key),
        }).ToList();
        fields.AddRange([("Skip", $"{skip}"), ("Page", $"{page}"), ("Paper", paper), ("Frame", frame)]);
        return fields;
    }

    public static Row Row(string name = "Apples", string price = "2.99", string copies = "1", string code = "", string key = "") =>
        new() { Name = name, Price = price, Copies = copies, Code = code, Key = key };

    public async ValueTask DisposeAsync()
    {
        Client.Dispose();
        await app.StopAsync();
        await app.DisposeAsync();
    }
}
