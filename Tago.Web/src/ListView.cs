namespace Tago.Web;

using Tago.Core;

/// <summary>What the page shows of a print list: its rows, the layout and start position, the
/// sheet on show and its SVG (empty when not drawn), the render problem if drawing failed, the
/// printer choice (null without printers), and whether the page starts its preview over.</summary>
public sealed record ListView(IReadOnlyList<Row> Rows, Layout Layout, int Skip, int Page, JobResult Result, string Svg,
    string Problem, PrintView? Print, bool Restart)
{
    /// <summary>The sheet is drawn, so the PDF can open and the list can print.</summary>
    public bool Ready => Result.Ok && Svg.Length > 0;

    /// <summary>What the pager says: the sheet on show of how many.</summary>
    public string Count => Result.Ok ? $"Sheet {Page} of {Result.Pages}" : "";

    /// <summary>Why there is no sheet to show: the render problem, else the job's message.</summary>
    public string Message => Problem.Length > 0 ? Problem : Result.Message;
}
