/*
 * Describes the computer and its printers in a few lines of text each, for the problem report:
 * the Windows version, .NET, whether both are 64-bit and the culture; and for a printer, what
 * PrinterSettings says of it, its paper sizes in millimetres and its resolutions.
 */
using System.Drawing.Printing;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Tago.Windows;

// Windows only, like Printer: PrinterSettings asks the spooler.
internal static class Computer
{
    public static string About() => string.Join("\n",
        $"Windows: {Environment.OSVersion.VersionString} ({RuntimeInformation.OSDescription})",
        $".NET: {RuntimeInformation.FrameworkDescription}",
        $"64-bit Windows: {(Environment.Is64BitOperatingSystem ? "yes" : "no")}; 64-bit tago: {(Environment.Is64BitProcess ? "yes" : "no")}",
        $"Culture: {CultureInfo.CurrentCulture.Name}; language: {CultureInfo.CurrentUICulture.Name}");

    public static string About(string printer)
    {
        var settings = new PrinterSettings { PrinterName = printer };
        if (!settings.IsValid) return $"Printer {printer}: Windows does not know it now";
        // PaperSize measures in hundredths of an inch, 0.254 mm each.
        var papers = settings.PaperSizes.Cast<PaperSize>()
            .Select(paper => FormattableString.Invariant($"{paper.PaperName} {paper.Width * 0.254:0} x {paper.Height * 0.254:0} mm"));
        var resolutions = settings.PrinterResolutions.Cast<PrinterResolution>()
            .Select(resolution => resolution.X > 0 ? $"{resolution.X} x {resolution.Y} dpi" : $"{resolution.Kind}");
        return string.Join("\n",
            $"Printer {printer}: valid; {(settings.IsDefaultPrinter ? "the default printer" : "not the default")}",
            "Papers: " + string.Join("; ", papers),
            "Resolutions: " + string.Join("; ", resolutions));
    }
}
