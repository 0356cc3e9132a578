using Tago.PrinterStandIn;

namespace Tago.Tests;

/// <summary>Printing and reports, with the printer stand-in's folders as the printers.</summary>
public class PrintTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own empty folder of
    /// printers.
    /// </summary>
    private readonly string printers = Directory.CreateTempSubdirectory("tago-printers-").FullName;

    public PrintTests()
    {
        Directory.CreateDirectory(Path.Combine(printers, "Back"));
        Directory.CreateDirectory(Path.Combine(printers, "Front"));
    }

    [Fact]
    public async Task Print_SendsTheListToTheChosenPrinter_AndRemembersIt()
    {
        await using var shop = await Shop.Start(new FolderPrinters(printers));
        // With nothing printed yet, the first printer is the one selected.
        Assert.Contains("<option value=\"Back\" selected>", await shop.Page("/"));

        var reply = await shop.PostText("/print", [.. Shop.List([Shop.Row(copies: "7")]), ("Printer", "Front")]);
        Assert.Contains("Sent 2 sheets to Front at", reply);
        Assert.StartsWith("%PDF-", File.ReadAllText(Path.Combine(printers, "Front", "job-1.pdf")));
        Assert.Contains("<option value=\"Front\" selected>", await shop.Page("/"));

        reply = await shop.PostText("/print", [.. Shop.List([]), ("Printer", "Front")]);
        Assert.Contains("Nothing was printed. The print list is empty: add the products to print.", reply);
        // The empty list wrote nothing, so Front still holds only the first job.
        Assert.Single(Directory.GetFiles(Path.Combine(printers, "Front")));
    }

    [Fact]
    public async Task PrintCheck_SendsTheCheckSheet_WhateverTheList()
    {
        await using var shop = await Shop.Start(new FolderPrinters(printers));

        var reply = await shop.PostText("/print?check=true", [.. Shop.List([]), ("Printer", "Back")]);
        Assert.Contains("Sent the print check to Back at", reply);
        Assert.StartsWith("%PDF-", File.ReadAllText(Path.Combine(printers, "Back", "job-1.pdf")));
    }

    [Fact]
    public async Task Print_OfAGoodList_WhenTheTagsCannotBeDrawn_SaysWhy()
    {
        var missing = Path.Combine(AppContext.BaseDirectory, "no-typst-here");
        // Typst points at a program that is not there, so drawing the tags fails before any
        // printer is reached.
        await using var shop = await Shop.Start(new FolderPrinters(printers), "--Typst", missing);

        var reply = await shop.PostText("/print", [.. Shop.List([Shop.Row()]), ("Printer", "Front")]);
        Assert.Contains($"id=\"printed\" class=\"err\" role=\"status\" hx-swap-oob=\"true\">The program that draws the tags, {missing}, could not be started.", reply);
        // No printer folder received a file.
        Assert.Empty(Directory.GetFiles(printers, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task Print_OnAPrinterNotOffered_AsksForOne()
    {
        await using var shop = await Shop.Start(new FolderPrinters(printers));

        // There is no Gone folder, so Gone is not among the printers offered.
        var reply = await shop.PostText("/print", [.. Shop.List([Shop.Row()]), ("Printer", "Gone")]);
        Assert.Contains("Choose a printer, then print again.", reply);
        Assert.Contains("id=\"printers\" hx-swap-oob=\"true\"", reply);
        Assert.Empty(Directory.GetFiles(printers, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task Report_IsSavedInTheReportsFolder_ElseBesideTheShopFile_WithWhatWentWrong()
    {
        // A sibling of the printers folder that does not exist yet, so the first report cannot be
        // saved there.
        var reports = Path.Combine(printers, "..", Path.GetFileName(printers) + "-reports");
        await using var shop = await Shop.Start(new FolderPrinters(printers), "--Reports", reports);

        var said = await shop.PostText("/report", []);
        Assert.Contains("folder would not take it, so tago-report.txt is in", said);
        var text = File.ReadAllText(Path.Combine(shop.Folder, "tago-report.txt"));
        Assert.Contains("Printer Front: the folder", text);
        Assert.Contains("The report could not be saved in", text);
        // The same failure is also kept in errors.txt in the shop folder.
        Assert.Contains("The report could not be saved in", File.ReadAllText(Path.Combine(shop.Folder, "errors.txt")));

        // Once the folder exists, the report is saved there instead.
        Directory.CreateDirectory(reports);
        Assert.StartsWith("Saved tago-report.txt in the ", await shop.PostText("/report", []));
        Assert.Contains("COMPUTER AND PRINTERS", File.ReadAllText(Path.Combine(reports, "tago-report.txt")));
    }
}
