/*
 * Describes papers and tag designs in millimetres and works out how a design tiles a paper: the
 * whole number of tags that fit each way, and from that the page count.
 */
namespace Tago.Core;

/// <summary>A paper the tags print on, its size in millimetres.</summary>
public sealed record Paper(string Key, string Name, double Width, double Height)
{
    public static Paper A4 { get; } = new("a4", "A4", 210, 297);
    public static Paper A3Sideways { get; } = new("a3-sideways", "A3 sideways", 420, 297);

    public static IReadOnlyList<Paper> All { get; } = new[] { A4, A3Sideways };

    /// <summary>The paper the stored key names, or null if none does.</summary>
    public static Paper? Find(string key) => All.FirstOrDefault(paper => paper.Key == key);
}

/// <summary>A design the shop prints, with the file it comes from.</summary>
public sealed record Design(string Key, string Name, string File, double Width, double Height)
{
    public static Design ShelfTalker { get; } = new("shelf-talker", "Special shelf talkers", "shelf-talker.typ", 105, 99);
}

/// <summary>A design printed on a paper, as many tags a sheet as fit.</summary>
public sealed record Layout(Design Design, Paper Paper)
{
    /// <summary>
    /// Shelf talkers on A4 fit 210/105 = 2 across and 297/99 = 3 down, 6 a sheet; on A3 sideways
    /// they fit 4 by 3, 12 a sheet.
    /// </summary>
    public int Columns => Whole(Paper.Width / Design.Width);
    public int Rows => Whole(Paper.Height / Design.Height);
    /// <summary>
    /// Pages rounds the skipped cells plus the tags up to whole sheets: 7 tags after 2 skips at 6 a
    /// sheet need (7+2+5)/6 = 2 pages.
    /// </summary>
    public int PerSheet => Columns * Rows;

    /// <summary>How many pages printing <paramref name="tagCount"/> tags after <paramref name="skip"/> skipped cells takes.</summary>
    public int Pages(int tagCount, int skip) => (tagCount + skip + PerSheet - 1) / PerSheet;

    /// <summary>Whole tags only; the small slack keeps an exact fit from rounding down.</summary>
    static int Whole(double tags) => (int)Math.Floor(tags + 1e-6);
}
