namespace Tago.Core;

/// <summary>A list being printed: its rows, the blanks the first sheet skips, the page the preview
/// shows, and the paper it is set up for.</summary>
public sealed record ListState(List<Row> Rows, int Skip, int Page, string Paper = "a4");
