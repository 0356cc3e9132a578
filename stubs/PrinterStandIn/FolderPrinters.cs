/*
 * A stand-in for Windows printers, not a printer driver: each sub-folder of one folder is a
 * printer, and a print is the PDF written into that folder as the next numbered file.
 */
using System.Runtime.InteropServices;
using Tago.Core;

namespace Tago.PrinterStandIn;

/// <summary>The printers that the sub-folders of <paramref name="folder"/> stand for.</summary>
public sealed class FolderPrinters(string folder) : IPrinters
{
    private readonly string folder = Path.GetFullPath(folder);

    /// <summary>The sub-folders' names in name order, or none when the folder is missing.</summary>
    public IReadOnlyList<string> Names() => Directory.Exists(folder)
        ? [.. Directory.GetDirectories(folder).Select(Path.GetFileName).OfType<string>().Order(StringComparer.Ordinal)]
        : [];

    public string About() =>
        $"Computer: {RuntimeInformation.OSDescription}, {RuntimeInformation.OSArchitecture}\n" +
        $".NET: {RuntimeInformation.FrameworkDescription}\n" +
        $"Printers: the stand-in, a folder for each printer in {folder}";

    public string About(string printer)
    {
        var place = Path.Combine(folder, printer);
        return Directory.Exists(place)
            ? $"Printer {printer}: the folder {place}, holding {Directory.GetFiles(place, "*.pdf").Length} jobs"
            : $"Printer {printer}: its folder {place} is gone";
    }

    /// <summary>Writes the PDF into the printer's folder as job-1.pdf, job-2.pdf and so on.</summary>
    public void Print(byte[] pdf, string printer)
    {
        var place = Path.Combine(folder, printer);
        if (!Directory.Exists(place)) throw new PrintException($"{printer} is not there any more, so nothing was printed.");
        if (!pdf.AsSpan().StartsWith("%PDF-"u8)) throw new PrintException($"That was not a PDF, so nothing was printed on {printer}.");
        for (var number = Directory.GetFiles(place, "*.pdf").Length + 1; ; number++)
        {
            try
            {
                using var job = new FileStream(Path.Combine(place, $"job-{number}.pdf"), FileMode.CreateNew);
                job.Write(pdf);
                return;
            }
            catch (IOException) when (File.Exists(Path.Combine(place, $"job-{number}.pdf")))
            {
                // Taken by a job printed at the same moment: the next number is tried.
            }
        }
    }
}
