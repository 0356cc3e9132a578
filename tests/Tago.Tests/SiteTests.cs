/*
 * Drives the whole site through Shop, as the page would: starting a shop, building and paging the
 * print list, searching, editing and removing products, making PDFs, and refusing stale tokens.
 * Each test starts its own site on a new shop file, which the start fills with sample products
 * such as 1001, 1002 and 1003. Most checks look for text in the HTML that comes back.
 */
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Tago.Core;

namespace Tago.Tests;

/// <summary>The jobs of the web program, as the page does them.</summary>
public class SiteTests
{
    [Fact]
    public async Task Start_FillsANewShopFromTheSamples_ThenOpensItAsItIs_ForgettingIdleLists()
    {
        await using var shop = await Shop.Start();
        Assert.Contains("Royal Gala Apples", await shop.Page("/products?q=1001"));
        // Disposing stops the site, so the test can change the shop file directly before starting
        // it again.
        await shop.DisposeAsync();

        var store = new Store(shop.Database);
        store.RemoveProduct("1001");
        store.SaveList("idle", new ListState([Shop.Row()], 0, 1));
        // With Pooling=False the file is really closed when this connection is disposed, before
        // the site opens it again.
        using (var db = new SqliteConnection($"Data Source={shop.Database};Pooling=False"))
        {
            db.Open();
            using var age = db.CreateCommand();
            // Every saved list, the idle one included, is marked as last touched 91 days ago.
            age.CommandText = "UPDATE print_list SET touched_at = $then";
            age.Parameters.AddWithValue("$then", DateTimeOffset.UtcNow.AddDays(-91).ToUnixTimeSeconds());
            age.ExecuteNonQuery();
        }

        // Open reuses the same folder and shop file, so this is a second start of a shop that
        // already exists.
        await shop.Open();
        // The removed sample is not put back, so an existing shop is not filled from the samples
        // again.
        Assert.Contains("No product matches", await shop.Page("/products?q=1001"));
        // The list untouched for 91 days has been forgotten by the start.
        Assert.Null(store.FindList("idle"));
    }

    [Fact]
    public async Task CreateTags_ListsProductsByCategory_AndFillsTheListFromCodes()
    {
        await using var shop = await Shop.Start();

        // 9999 matches no product, yet the page still shows the other two.
        var page = await shop.Page("/?codes=1001,9999,1002");
        Assert.Contains("<h3>Fruit</h3>", page);
        Assert.Contains("value=\"Royal Gala Apples\"", page);
        Assert.Contains("value=\"Cavendish Bananas\"", page);
        Assert.Contains("<svg", page);
        Assert.Contains("Sheet 1 of 1", page);
        Assert.Contains("<option value=\"a3-sideways\">A3 sideways, 12 to a sheet</option>", page);
        Assert.Contains(">Open PDF</button>", page);

        // The codes fill the page's list without saving it.
        Assert.Contains("The print list is empty", await shop.Page("/"));
    }

    [Fact]
    public async Task Products_AreSearched()
    {
        await using var shop = await Shop.Start();

        // The lower-case query finds Cavendish Bananas and offers to add code 1002 to the list.
        var found = await shop.Page("/products?q=banana");
        Assert.Contains("data-post=\"/list/add?code=1002\"", found);
        Assert.DoesNotContain("Royal Gala", found);
        Assert.Contains("No product matches that search", await shop.Page("/products?q=zzz"));
    }

    [Fact]
    public async Task ListAdd_AddsAProduct_CountsUpItsCopies_AndSaysWhatItCannotDo()
    {
        await using var shop = await Shop.Start();

        var reply = await shop.PostText("/list/add?code=1002", Shop.List([]));
        Assert.Contains("Added Cavendish Bananas.", reply);
        // The new row's key is read from the reply so that later posts name the same row.
        var key = Regex.Match(reply, "name=\"Key\" value=\"([^\"]+)\"").Groups[1].Value;
        var bananas = Shop.Row("Cavendish Bananas", "3.50", "1", "1002", key);

        // Adding the same product again, this time by search, raises the copies of the existing
        // row from 1 to 2 instead of adding a row.
        Assert.Contains("name=\"Copies\" value=\"2\"", await shop.PostText("/list/add?q=Cavendish", Shop.List([bananas])));
        Assert.Contains("No product matches &quot;zzz&quot;.", await shop.PostText("/list/add?q=zzz", Shop.List([bananas])));
        // Copies that are not a number stop another copy from being added to that row.
        Assert.Contains("is on the list already. Fix its copies first.",
            await shop.PostText("/list/add?code=1002", Shop.List([bananas with { Copies = "two" }])));
        // 400 rows, each with its own key, fill the list to its limit.
        var full = Enumerable.Range(0, 400).Select(at => Shop.Row(key: $"k{at}"));
        Assert.Contains("The list is full: 400 rows is the most.", await shop.PostText("/list/add?code=1002", Shop.List(full)));
    }

    [Fact]
    public async Task List_RedrawsTheEditedList_PagesThroughSheets_AndStartsOverOnAnotherPaper()
    {
        await using var shop = await Shop.Start();
        Row[] seven = [Shop.Row(copies: "7")];

        // Seven tags at six to a sheet make two sheets, and step moves the preview from one sheet
        // to the next.
        Assert.Contains("Sheet 1 of 2", await shop.PostText("/list", Shop.List(seven)));
        Assert.Contains("Sheet 2 of 2", await shop.PostText("/list?step=1", Shop.List(seven)));
        // From sheet 2, a step of 5 stops at the last sheet.
        Assert.Contains("Sheet 2 of 2", await shop.PostText("/list?step=5", Shop.List(seven, page: 2)));
        // A new start position moves the tags, so the preview goes back to the first sheet.
        Assert.Contains("Sheet 1 of 2", await shop.PostText("/list", Shop.List(seven, skip: 3, page: 2)));
        Assert.Contains("Row 1 (Apples): Enter a price like 2.99", await shop.PostText("/list", Shop.List([Shop.Row(price: "abc")])));

        // A3 sideways holds 12 tags to a sheet, so a skip of 3 plus 7 tags fits on one sheet, and
        // the reply sends a new frame for the new paper.
        var turned = await shop.PostText("/list", Shop.List(seven, skip: 3, page: 2, paper: "a3-sideways"));
        Assert.Contains("id=\"frame\"", turned);
        Assert.Contains("name=\"Frame\" value=\"a3-sideways\"", turned);
        Assert.Contains("Sheet 1 of 1", turned);
        // The paper chosen is remembered on the next page load.
        Assert.Contains("value=\"a3-sideways\" selected", await shop.Page("/"));
    }

    [Fact]
    public async Task ListRemoveAndClear_TakeRowsOff()
    {
        await using var shop = await Shop.Start();
        Row[] two = [Shop.Row("Apples", key: "k1"), Shop.Row("Pears", key: "k2")];

        // Only the row whose key is k2 is taken off.
        var reply = await shop.PostText("/list/remove?key=k2", Shop.List(two));
        Assert.Contains("value=\"Apples\"", reply);
        Assert.DoesNotContain("value=\"Pears\"", reply);

        // Clearing empties the list but keeps the paper choice, as the page load below shows.
        reply = await shop.PostText("/list/clear", Shop.List(two, paper: "a3-sideways", frame: "a3-sideways"));
        Assert.Contains("Nothing to print yet", reply);
        Assert.Contains("id=\"frame\"", reply);
        var page = await shop.Page("/");
        Assert.DoesNotContain("value=\"Apples\"", page);
        Assert.Contains("value=\"a3-sideways\" selected", page);
    }

    [Fact]
    public async Task SheetPdf_IsTheWholeList_OrSaysWhyNot()
    {
        await using var shop = await Shop.Start();

        var response = await shop.Post("/sheet.pdf", Shop.List([Shop.Row(copies: "7", code: "1001")]));
        Assert.Equal("application/pdf", response.Content.Headers.ContentType!.MediaType);
        // Seven copies make 2 sheets, and the count comes back in the x-pages header.
        Assert.Equal("2", response.Headers.GetValues("x-pages").Single());
        Assert.StartsWith("%PDF-", await response.Content.ReadAsStringAsync());

        response = await shop.Post("/sheet.pdf", Shop.List([]));
        // An empty list gets 422 and a plain message instead of a PDF.
        Assert.Equal(HttpStatusCode.UnprocessableEntity, response.StatusCode);
        Assert.EndsWith(". Close this tab and go back to the list.", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task PrintCheckPdf_IsAPdf()
    {
        await using var shop = await Shop.Start();

        // A GET carries no form, so no token is needed.
        var response = await shop.Client.GetAsync("/print-check.pdf");
        Assert.Equal("application/pdf", response.Content.Headers.ContentType!.MediaType);
        Assert.StartsWith("%PDF-", await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Of is the code of the product being edited and Code is its new code; any extra fields go at
    /// the end.
    /// </summary>
    private static (string, string)[] Product(string of, string code, string price, params (string, string)[] more) =>
    [
        ("Of", of), ("Code", code), ("Name", "Royal Gala Apples"), ("Unit", "kg"), ("Price", price), ("Was", ""),
        ("Origin", ""), ("Loc", ""), ("Dept", ""), ("Category", "Fruit"), .. more,
    ];

    [Fact]
    public async Task Product_IsEditedAndSaved_WithItsProblemsBesideTheFields()
    {
        await using var shop = await Shop.Start();
        Assert.Contains("New product", await shop.Page("/product"));
        Assert.Contains("value=\"Royal Gala Apples\"", await shop.Page("/product?code=1001"));

        var response = await shop.Post("/product", Product("1001", "1001", "abc"));
        // A bad price gets 422, with the message beside the price field.
        Assert.Equal(HttpStatusCode.UnprocessableEntity, response.StatusCode);
        Assert.Contains("id=\"err-price\">Enter a price like 2.99</span>", await response.Content.ReadAsStringAsync());

        response = await shop.Post("/product", Product("1001", "1002", "5.99"));
        // Moving 1001 onto 1002's code is refused, and the product that holds that code is named.
        Assert.Contains("id=\"err-code\">Cavendish Bananas has this code already</span>", await response.Content.ReadAsStringAsync());

        // A good save answers with a redirect, and ToList also puts the product on the print list,
        // which the home page then shows.
        response = await shop.Post("/product", Product("1001", "1009", "5.99", ("ToList", "true")));
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        var page = await shop.Page("/");
        Assert.Contains("Saved Royal Gala Apples. It is on the print list.", page);
        Assert.Contains("name=\"Code\" value=\"1009\"", page);
        // The code moved from 1001 to 1009, so the old code now finds nothing.
        Assert.Contains("No product matches", await shop.Page("/products?q=1001"));
    }

    [Fact]
    public async Task ProductRemove_TakesTheProductOff()
    {
        await using var shop = await Shop.Start();
        // Loading the product page fetches a token for the post that follows.
        await shop.Page("/product?code=1003");

        var response = await shop.Post("/product/remove", [("Of", "1003")]);
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.Contains("Removed Navel Oranges.", await shop.Page("/"));
        Assert.Contains("No product matches", await shop.Page("/products?q=1003"));
    }

    [Fact]
    public async Task AStaleToken_IsRefused()
    {
        await using var shop = await Shop.Start();
        // A token that the site never issued.
        shop.Token = "stale";

        var response = await shop.Post("/list/add?code=1002", Shop.List([]));
        // The list post is refused with 400, and HX-Refresh asks the page to reload.
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal("true", response.Headers.GetValues("HX-Refresh").Single());

        response = await shop.Post("/product", Product("1001", "1001", "5.99"));
        // The product form instead redirects back to its page with a note; the price stays 4.99,
        // so the 5.99 was not saved.
        Assert.Equal("/product?code=1001", response.Headers.Location!.OriginalString);
        Assert.Contains("That page was out of date, so nothing was changed.", await shop.Page("/product?code=1001"));
        Assert.Contains("Royal Gala Apples<span class=\"price\">$4.99", await shop.Page("/products?q=1001"));
    }
}
