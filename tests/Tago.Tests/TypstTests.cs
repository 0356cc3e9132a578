/*
 * Runs the Typst renderer through a typst executable found by name. Both tests share one job built
 * from a single row of seven copies. They check the page count of the PDF and the SVG output for
 * one sheet, and that a missing executable or a broken template surfaces as a RenderException.
 */
using System.Text;
using System.Text.RegularExpressions;
using Tago.Core;
using Tago.Web;

namespace Tago.Tests;

public class TypstTests
{
    /// <summary>
    /// With seven copies on A4, the job is expected to fill two sheets.
    /// </summary>
    private static readonly Job Job = Tags.BuildJob([new Row { Name = "Apples", Price = "2.99", Copies = "7", Code = "1001" }],
        new Layout(Design.ShelfTalker, Paper.A4), 0, "5 Mar").Job;

    [Fact]
    public async Task RenderAsync_DrawsTheJobAsAPdfOfItsSheets_OrOneSheetAsSvg()
    {
        var typst = new Typst("typst", null);

        // Latin1 maps each byte to one character, so the binary PDF can be searched, and \b stops
        // "/Type /Pages" from being counted.
        var pdf = Encoding.Latin1.GetString(await typst.RenderAsync(Job, SheetFormat.Pdf, null, CancellationToken.None));
        Assert.Equal(2, Regex.Count(pdf, @"/Type /Page\b"));
        var svg = Encoding.UTF8.GetString(await typst.RenderAsync(Job, SheetFormat.Svg, 2, CancellationToken.None));
        Assert.StartsWith("<svg", svg);
    }

    [Fact]
    public async Task AMissingOrFailingCompiler_IsARenderException()
    {
        // This path in the test output folder holds no executable, so starting it fails.
        var missing = new Typst(Path.Combine(AppContext.BaseDirectory, "no-typst-here"), null);
        var problem = await Assert.ThrowsAsync<RenderException>(() => missing.PrintCheckAsync());
        Assert.Contains("could not be started", problem.Message);

        var templates = Directory.CreateTempSubdirectory("tago-templates-").FullName;
        // The second Typst argument points at this folder, whose shelf-talker template is left
        // syntactically unfinished.
        File.WriteAllText(Path.Combine(templates, "shelf-talker.typ"), "#let broken = (");
        problem = await Assert.ThrowsAsync<RenderException>(() => new Typst("typst", templates).RenderAsync(Job, SheetFormat.Pdf, null, CancellationToken.None));
        Assert.StartsWith("The tags could not be drawn: ", problem.Message);
    }
}
