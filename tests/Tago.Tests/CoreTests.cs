/*
 * Checks the pure rules of Tago.Core without a server: how rows become a print job, how products
 * are checked and tidied, how catalogue CSV is read, searched and grouped, and how money, sheet
 * layouts and printer paper are worked out. Inputs are built in memory, except that Load reads a
 * temporary file.
 */
using Tago.Core;

namespace Tago.Tests;

public class TagsTests
{
    /// <summary>
    /// Two columns by three rows, six tags to a sheet, as RulesTests asserts; the page counts below
    /// rest on that.
    /// </summary>
    private static readonly Layout A4 = new(Design.ShelfTalker, Paper.A4);

    private static Row Row(string name = "Apples", string price = "2.99", string copies = "1", string was = "",
        string unit = "kg", string code = "") =>
        new() { Name = name, Price = price, Copies = copies, Was = was, Unit = unit, Code = code };

    [Fact]
    public void BuildJob_RepeatsEachTagForItsCopies_AndCountsPagesAfterTheSkip()
    {
        // Four apples and three pears make 7 tags, and the 2 skipped places bring that to 9
        // places, which round up to 2 sheets of 6.
        var result = Tags.BuildJob([Row(copies: "4"), Row("Pears", "3.50", "3", was: "4.20")], A4, 2, "5 Mar");

        Assert.True(result.Ok);
        Assert.Equal(7, result.TagCount);
        Assert.Equal(2, result.Pages);
        Assert.Equal(7, result.Job.Tags.Count);
        Assert.Equal(2, result.Job.Skip);
        var pears = result.Job.Tags[^1];
        // A price of 3.50 is 350 cents, and the saving is 4.20 minus 3.50, which is $0.70.
        Assert.Equal((350, "per kg", "Was $4.20", "Save $0.70", "5 Mar"), (pears.Cents, pears.Unit, pears.WasText, pears.SaveText, pears.Dates));
    }

    [Fact]
    public void BuildJob_WithoutATagToPrint_HasNoJob_AndNamesTheRowToFix()
    {
        var empty = Tags.BuildJob([], A4, 0, "5 Mar");
        Assert.False(empty.Ok);
        Assert.StartsWith("The print list is empty", empty.Message);

        // Row 3 also fails, but the message names only row 2, the first bad row; rows count from 1
        // in the message and from 0 in Rows.
        var result = Tags.BuildJob([Row(), Row("Pears", "free"), Row("Plums", copies: "0")], A4, 0, "5 Mar");
        Assert.False(result.Ok);
        Assert.Equal("Row 2 (Pears): Enter a price like 2.99", result.Message);
        Assert.False(result.Message.EndsWith('.'));
        Assert.Equal(["price"], result.Rows[1].Errors.Select(error => error.Field));
        Assert.Equal(["copies"], result.Rows[2].Errors.Select(error => error.Field));
    }

    [Fact]
    public void BuildJob_LeavesOffAWasPriceOrCodeThatWillNotDo_AndSaysSoBesideTheTag()
    {
        // The was price of 2.50 is below the price of 2.99, and 12a is refused as a code, so both
        // are left off the tag while the row and the job stay printable.
        var result = Tags.BuildJob([Row(was: "2.50", code: "12a")], A4, 0, "5 Mar");

        Assert.True(result.Ok);
        var row = result.Rows[0];
        Assert.True(row.Ok);
        Assert.Equal(["was", "code"], row.Errors.Select(error => error.Field));
        Assert.Equal(("", "", ""), (row.Tag.WasText, row.Tag.Code, row.Tag.CodeLine));
    }

    [Fact]
    public void BuildJob_DrawsTheCode128BarsOfTheCode_AndAComparisonPricePerKg()
    {
        var tag = Tags.BuildJob([Row(code: "12345", unit: "250g", price: "3.00")], A4, 0, "5 Mar").Job.Tags[0];

        // Start C, 12, 34, code B, "5", check value 54, stop.
        Assert.Equal("211232" + "112232" + "131123" + "114131" + "213212" + "311123" + "2331112", tag.Code);
        Assert.Equal("12345", tag.CodeLine);
        // A price of 3.00 for 250g is scaled by 1000/250 = 4, which gives $12.00 per kg; a row
        // sold by the kg gets no comparison text.
        Assert.Equal(("per 250g", "$12.00 per kg"), (tag.Unit, tag.UnitPriceText));
        Assert.Equal("", Tags.BuildJob([Row()], A4, 0, "").Job.Tags[0].UnitPriceText);
    }

    [Fact]
    public void Units_StartWithTheRowDefault_AndAnUnknownUnitHasNoLabel()
    {
        Assert.Equal(new Row().Unit, Tags.Units[0].Name);
        Assert.Equal("per kg", Tags.UnitLabel("kg"));
        Assert.Null(Tags.UnitLabel("crate"));
    }
}

public class ProductTests
{
    private static Product Product(string code = "1001", string price = "2.99", string was = "", string unit = "kg") =>
        new(code, "", unit, price, was, "", "", "", "");

    [Fact]
    public void Problems_AreKeyedByTheLowerCasedField_AndAllowAnEmptyName()
    {
        Assert.Empty(Product().Problems());
        Assert.Equal(["code"], Product(code: "").Problems().Select(problem => problem.Field));
        Assert.Equal(["code"], Product(code: "10 01").Problems().Select(problem => problem.Field));
        // Both problems come back, keyed in lower case, with price before unit.
        Assert.Equal(["price", "unit"], Product(price: "abc", unit: "crate").Problems().Select(problem => problem.Field));
        // A was price equal to the price is refused, so it must be strictly above.
        Assert.Equal("The was price must be above the price", Assert.Single(Product(was: "2.99").Problems()).Message);
    }

    [Fact]
    public void Tidied_DropsTheSpacesAroundEachField_AndToRowMakesOneCopy()
    {
        var product = new Product(" 1001 ", " Apples ", "kg", " 2.99", "", " AU ", "", "", " Fruit ").Tidied();
        Assert.Equal(new Product("1001", "Apples", "kg", "2.99", "", "AU", "", "", "Fruit"), product);
        var row = product.ToRow();
        Assert.Equal(("1001", "Apples", "1", ""), (row.Code, row.Name, row.Copies, row.Key));
    }
}

public class CatalogueTests
{
    [Fact]
    public void ParseCsv_KeepsQuotedCommasQuotesAndLineBreaks_AndDropsEmptyLines()
    {
        // The blank CRLF line is dropped, and so is the line holding only a comma, whose fields
        // are all empty; the quoted x and y stay one field across the line break, and the trailing
        // comma adds an empty last field.
        var rows = Catalogue.ParseCsv("a,\"b \"\"c\"\", d\"\r\n\r\n,\n\"x\ny\",\n");
        Assert.Equal(2, rows.Count);
        Assert.Equal(["a", "b \"c\", d"], rows[0]);
        Assert.Equal(["x\ny", ""], rows[1]);
    }

    [Fact]
    public void Load_ReadsColumnsByHeaderName()
    {
        var file = Path.GetTempFileName();
        // The columns are found despite the spaces around Name and the different letter case; with
        // no unit column, Unit is empty.
        File.WriteAllText(file, " Name ,CODE,price\nApples,1001,2.99\n");
        var product = Assert.Single(Catalogue.Load(file));
        Assert.Equal(("1001", "Apples", "2.99", ""), (product.Code, product.Name, product.Price, product.Unit));
    }

    private static readonly Product[] Products =
    [
        new("1", "Fruit cake", "each", "9", "", "", "", "", "Bakery"),
        new("12", "Apples", "kg", "3", "", "", "", "", "fruit"),
        new("2", "Pears", "kg", "3", "", "", "", "", "Fruit"),
        new("3", "Bread", "each", "4", "", "", "", "", ""),
    ];

    [Fact]
    public void Search_PutsAnExactCodeFirst_ThenNameOrCode_ThenCategory()
    {
        // Pears, whose code is exactly 2, comes first, and 12 follows because its code contains 2.
        Assert.Equal(["2", "12"], Catalogue.Search(Products, "2").Select(product => product.Code));
        // Fruit cake matches by name, while Apples and Pears match only by category, in either
        // letter case.
        Assert.Equal(["1", "12", "2"], Catalogue.Search(Products, "fruit").Select(product => product.Code));
        Assert.Equal(4, Catalogue.Search(Products, "  ").Count());
    }

    [Fact]
    public void ByCategory_GroupsInNameOrderWithoutCase_TheUncategorisedLast()
    {
        // fruit and Fruit form one group, Bakery sorts before it, and Bread, with no category,
        // comes last.
        Assert.Equal(["1", "12", "2", "3"], Catalogue.ByCategory(Products).Select(product => product.Code));
        Assert.Equal(["Bakery", "fruit"], Catalogue.Categories(Products));
    }
}

public class RulesTests
{
    /// <summary>
    /// The cases show that spaces and a dollar sign are allowed, that one decimal place counts as
    /// tens of cents, and that a missing whole part reads as zero dollars.
    /// </summary>
    [Theory]
    [InlineData("2.99", 299)]
    [InlineData(" $2.5 ", 250)]
    [InlineData(".05", 5)]
    public void MoneyParse_ReadsDollarsAndCents(string text, int cents)
    {
        Assert.Equal(new Money.Read(cents, null), Money.Parse(text));
    }

    [Theory]
    [InlineData("0.00", "Price cannot be zero")]
    [InlineData("2.999", "Enter a price like 2.99")]
    [InlineData(null, "Enter a price like 2.99")]
    public void MoneyParse_RefusesWhatWillNotDo(string? text, string error)
    {
        Assert.Equal(error, Money.Parse(text).Error);
    }

    [Fact]
    public void LayoutPages_RoundsTheSkipAndTagsUpToWholeSheets()
    {
        var a4 = new Layout(Design.ShelfTalker, Paper.A4);
        Assert.Equal((2, 3, 6), (a4.Columns, a4.Rows, a4.PerSheet));
        Assert.Equal(2, a4.Pages(7, 2));
        Assert.Equal(12, new Layout(Design.ShelfTalker, Paper.A3Sideways).PerSheet);
    }

    [Fact]
    public void PrinterPaperFor_FindsThePaperEitherWayRound_WithinTheSlack()
    {
        (double, double)[] papers = [(215.9, 279.4), (210, 297)];
        // 210.4 by 296.6 is within the slack of 1 of the second size on both sides, so index 1
        // comes back unturned.
        Assert.Equal((1, false), PrinterPaper.For(papers, 210.4, 296.6, 1));
        // Given the other way round, the same size matches with the turned flag set; 420 by 297
        // fits neither size in either direction.
        Assert.Equal((1, true), PrinterPaper.For(papers, 297, 210, 1));
        Assert.Null(PrinterPaper.For(papers, 420, 297, 1));
    }
}
