/*
 * Prints a PDF held in memory on a named Windows printer, one job at a time, through a
 * PrintDocument whose events draw each PDF page with PDFium. Send loads the document and keeps its
 * bytes pinned for as long as PDFium has it open. A page counter shared by the QueryPageSettings
 * and PrintPage handlers lets Paper pick paper for the page about to print and Draw render it,
 * before the counter moves on. Print turns spooler errors into PrintException, and Names lists
 * installed printers with the default one first.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using Tago.Core;

namespace Tago.Windows;

// Windows: tago draws the PDF itself. Printing draws with PDFium into the printer's own device
// context, and never fits a page without being asked to.
//
// Exact size: a page is measured in points, a point being 1/72 of an inch, so pages are converted
// to the printer's own dots first, and in whole dots because that is all there is to draw on.
//
// Named printer: PrinterSettings with PrinterName set is how .NET asks for a different printer —
// the page settings are then asked of that printer, not the default one.
public sealed class Printer : IPrinters
{
    private const int Printing = 2048;
    private const int DotsPerInchX = 88;
    private const int DotsPerInchY = 90;
    private const int OffsetX = 112;
    private const int OffsetY = 113;

    #pragma warning disable SYSLIB1054
    [DllImport("pdfium")]
    private static extern void FPDF_InitLibrary();
    [DllImport("pdfium")]
    private static extern nint FPDF_LoadMemDocument(nint data, int size, nint password);
    [DllImport("pdfium")]
    private static extern void FPDF_CloseDocument(nint document);
    [DllImport("pdfium")]
    private static extern int FPDF_GetPageCount(nint document);
    [DllImport("pdfium")]
    private static extern int FPDF_GetPageSizeByIndexF(nint document, int index, out SizeF points);
    [DllImport("pdfium")]
    private static extern nint FPDF_LoadPage(nint document, int index);
    [DllImport("pdfium")]
    private static extern void FPDF_ClosePage(nint page);
    [DllImport("pdfium")]
    private static extern void FPDF_RenderPage(nint printer, nint page, int x, int y, int width, int height, int turn, int flags);
    [DllImport("gdi32")]
    private static extern int GetDeviceCaps(nint printer, int what);
    #pragma warning restore SYSLIB1054

    // One print job at a time, whichever thread asks.
    private static readonly Lock OneAtATime = new();

    /// <summary>
    /// When set, the job is written to this file instead of reaching the printer; Program sets it
    /// from the PrintFile setting.
    /// </summary>
    public string? ToFile { get; set; }

    public IReadOnlyList<string> Names()
    {
        try
        {
            var usual = new PrinterSettings().PrinterName;
            // OrderBy sorts false before true and is stable, so the default printer comes first
            // and the rest keep the spooler's order: with usual B and installed A, B, C the list
            // is B, A, C.
            return [.. PrinterSettings.InstalledPrinters.Cast<string>().OrderBy(name => name != usual)];
        }
        catch (Exception error) when (error is Win32Exception or InvalidPrinterException)
        {
            // No spooler, or a spooler that does not answer: there is no list to print on.
            return [];
        }
    }

    public string About() => Computer.About();
    public string About(string printer) => Computer.About(printer);

    public void Print(byte[] pdf, string printer)
    {
        // A PrintException thrown inside Send passes through as it is; only spooler errors are
        // reworded here.
        try { Send(pdf, printer, ToFile); }
        catch (Exception error) when (error is Win32Exception or InvalidPrinterException)
        {
            // The spooler refused the named printer: offline, or no longer installed.
            throw new PrintException($"Windows could not print on {printer}: {error.Message}");
        }
    }

    private static void Send(byte[] pdf, string printer, string? file)
    {
        // The lock is held until Send returns, so PDFium and the print job are never used by two
        // prints at once.
        using var taking = OneAtATime.EnterScope();

        FPDF_InitLibrary();
        // PDFium reads from this buffer for as long as the document is open, so it is pinned to
        // keep the garbage collector from moving it, and it is freed only after
        // FPDF_CloseDocument.
        var pinned = GCHandle.Alloc(pdf, GCHandleType.Pinned);
        var document = FPDF_LoadMemDocument(pinned.AddrOfPinnedObject(), pdf.Length, 0);
        try
        {
            if (document == 0) throw new PrintException("The PDF could not be read, so nothing was printed.");

            // StandardPrintController prints without the progress dialog PrintDocument shows by
            // default.
            var job = new PrintDocument { DocumentName = "tago", PrintController = new StandardPrintController() };
            try
            {
                job.PrinterSettings.PrinterName = printer;
                if (file is not null) { job.PrinterSettings.PrintToFile = true; job.PrinterSettings.PrintFileName = file; }
                // Shared by both handlers: QueryPageSettings runs before each PrintPage, so both
                // see the same index, and only PrintPage moves it on.
                var page = 0;

                job.QueryPageSettings += (_, asked) => { (asked.PageSettings.PaperSize, asked.PageSettings.Landscape) = Paper(job.PrinterSettings, document, page); };
                // HasMorePages stays true until the counter reaches the page count, so a
                // three-page PDF gets three PrintPage calls, with page 0, 1 and 2.
                job.PrintPage += (_, sheet) => { Draw(document, page, sheet.Graphics!); sheet.HasMorePages = ++page < FPDF_GetPageCount(document); };
                job.Print();
                // If Print returns with the counter short of the page count, the job stopped
                // before every page was drawn, and that is reported as a cancel.
                if (page < FPDF_GetPageCount(document)) throw new PrintException($"The print on {printer} was cancelled.");
            }
            finally { job.Dispose(); }
        }
        finally
        {
            // The document is closed before the pin is freed, because PDFium may read the bytes
            // until then.
            if (document != 0) FPDF_CloseDocument(document);
            pinned.Free();
        }
    }

    // Size throws tago's error rather than FPDF_GetPageSizeByIndexF's 0, so a bad page reads as
    // "could not be read" anywhere it is asked.
    private static SizeF Size(nint document, int index) =>
        FPDF_GetPageSizeByIndexF(document, index, out var size) == 0
            ? throw new PrintException($"Page {index + 1} of the PDF could not be read.")
            : size;

    // Each page by its own size: mixed sizes are ordinary, and the first page tells the printer
    // nothing about the rest.
    private static (PaperSize Size, bool Landscape) Paper(PrinterSettings printer, nint document, int index)
    {
        // The page size is in points — 1/72 of an inch — and the paper sizes in the hundredths of an
        // inch PrintDocument reports, so the page is converted to those before offering it.
        var size = Size(document, index);
        var sizes = printer.PaperSizes.Cast<PaperSize>().ToList();
        // Example: a page of 288 by 144 points becomes 400 by 200 hundredths of an inch. For gives
        // back the index of the chosen paper in sizes and whether it is turned, or no value when
        // none is found.
        var at = PrinterPaper.For(sizes.Select(paper => (paper.Width / 1.0, paper.Height / 1.0)).ToList(), size.Width / 72d * 100d, size.Height / 72d * 100d, 1d);
        // The message is in millimetres: 288 points is 4 inches, shown as 102 mm.
        if (!at.HasValue) throw new PrintException($"{printer.PrinterName} has no paper of {size.Width / 72f * 25.4:0} by {size.Height / 72f * 25.4:0} mm.");
        var (chosen, landscape) = at.Value;
        return (sizes[chosen], landscape);
    }

    private static void Draw(nint document, int index, Graphics paper)
    {
        var size = Size(document, index);
        var page = FPDF_LoadPage(document, index);
        if (page == 0) throw new PrintException($"Page {index + 1} of the PDF could not be read.");
        // The device context must be handed back with ReleaseHdc before the Graphics can be used
        // again, so it is released even when rendering throws.
        var hdc = paper.GetHdc();
        // Width and height are in the printer's dots, rounded to whole dots: 288 points on a
        // printer reporting 300 dots per inch is 1200 dots. The origin is moved back by the
        // OffsetX and OffsetY values, so drawing starts at the paper's edge rather than at the
        // printable area's.
        try { FPDF_RenderPage(hdc, page, -GetDeviceCaps(hdc, OffsetX), -GetDeviceCaps(hdc, OffsetY), (int)Math.Round(size.Width / 72d * GetDeviceCaps(hdc, DotsPerInchX)), (int)Math.Round(size.Height / 72d * GetDeviceCaps(hdc, DotsPerInchY)), 0, Printing); }
        finally { paper.ReleaseHdc(hdc); FPDF_ClosePage(page); }
    }
}
