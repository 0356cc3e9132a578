namespace Tago.Core;

/// <summary>The printers of the computer the program runs on: the Windows program hands them to
/// the site, and without them printing and reports are off.</summary>
public interface IPrinters
{
    /// <summary>The printers that can be printed on, by the names the computer gives them.</summary>
    IReadOnlyList<string> Names();

    /// <summary>A few lines on the computer, for the problem report.</summary>
    string About();

    /// <summary>A few lines on one printer, for the problem report.</summary>
    string About(string printer);

    /// <summary>Prints a PDF on the named printer; a print that cannot happen throws <see cref="PrintException"/>.</summary>
    void Print(byte[] pdf, string printer);
}
