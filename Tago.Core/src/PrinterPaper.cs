/*
 * Matches a page size against a printer's list of paper sizes, within a tolerance on each side,
 * and reports which entry matched and whether the page is that paper turned.
 */
namespace Tago.Core;

/// <summary>Telling which of a printer's papers a page size is.</summary>
public static class PrinterPaper
{
    /// <summary>The paper a (width, height) size is: its index in <paramref name="papers"/> and
    /// whether it is turned sideways, or none if no paper matches within <paramref name="slack"/>.
    /// The way round the page's shape suggests is tried first, then the other.</summary>
    public static (int Paper, bool Sideways)? For(IReadOnlyList<(double Width, double Height)> papers, double width, double height, double slack)
    {
        // A page wider than tall is tried sideways first, a square or tall page upright first. For
        // papers [(210, 297)], a 297 by 210 page swaps to 210 by 297 and gives (0, true).
        bool wide = width > height;
        var straight = At(wide, width, height, papers, slack);
        return straight ?? At(!wide, width, height, papers, slack);

        static (int Paper, bool Sideways)? At(bool sideways, double width, double height, IReadOnlyList<(double Width, double Height)> papers, double slack)
        {
            (double wide, double tall) = sideways ? (height, width) : (width, height);
            // The first index within slack wins.
            for (int index = 0; index < papers.Count; index++)
                if (Math.Abs(papers[index].Width - wide) <= slack && Math.Abs(papers[index].Height - tall) <= slack)
                    return (index, sideways);
            return null;
        }
    }
}
