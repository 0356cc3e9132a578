/*
 * Draws tags with the Typst compiler. Typst reads no standard input, so each drawing gets a fresh
 * temporary folder holding a copy of its template and, for a job, the job as JSON in job.json,
 * which the template reads. The compiler writes its result there; it is read back and the folder
 * deleted. A single page is drawn from a job of that sheet's tags alone.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using Tago.Core;

namespace Tago.Web;

/// <summary>What a drawing is made as: the whole job as PDF, or one sheet as SVG.</summary>
public enum SheetFormat { Pdf, Svg }

/// <summary>A drawing that could not be made, said plainly enough to show the shop.</summary>
public sealed class RenderException(string message) : Exception(message);

/// <summary>The Typst compiler <paramref name="typst"/>, drawing with the templates in
/// <paramref name="templates"/>, or in templates beside the program when that is not given.</summary>
public sealed class Typst(string typst, string? templates)
{
    private readonly string folder = templates ?? Path.Combine(AppContext.BaseDirectory, "templates");

    /// <summary>The job as a PDF when <paramref name="page"/> is null, else that sheet (from 1) as SVG.</summary>
    public Task<byte[]> RenderAsync(Job job, SheetFormat format, int? page, CancellationToken cancel)
    {
        if (page is { } sheet)
        {
            // The first sheet holds the places after the skipped ones, each later sheet a whole
            // sheet: with 6 a sheet and 2 skipped, sheet 2 holds tags 4 to 9.
            var per = job.Layout.PerSheet;
            var first = sheet == 1 ? 0 : (sheet - 1) * per - job.Skip;
            job = job with
            {
                Skip = sheet == 1 ? job.Skip : 0,
                Tags = job.Tags.Skip(first).Take(sheet == 1 ? per - job.Skip : per).ToList(),
            };
        }
        return Compile(job.Layout.Design.File, job, format == SheetFormat.Pdf ? "tags.pdf" : "tags.svg", cancel);
    }

    /// <summary>The printer check sheet, as a PDF.</summary>
    public Task<byte[]> PrintCheckAsync() => Compile("print-check.typ", null, "print-check.pdf", CancellationToken.None);

    private async Task<byte[]> Compile(string template, Job? job, string output, CancellationToken cancel)
    {
        var work = Directory.CreateTempSubdirectory("tago-").FullName;
        try
        {
            File.Copy(Path.Combine(folder, template), Path.Combine(work, template));
            if (job is not null) await File.WriteAllTextAsync(Path.Combine(work, "job.json"), JsonSerializer.Serialize(job), cancel);
            var start = new ProcessStartInfo(typst) { WorkingDirectory = work, RedirectStandardError = true, UseShellExecute = false };
            foreach (var argument in new[] { "compile", template, output }) start.ArgumentList.Add(argument);
            using var compiler = Process.Start(start)!;
            var said = compiler.StandardError.ReadToEndAsync(CancellationToken.None);
            try { await compiler.WaitForExitAsync(cancel); }
            catch (OperationCanceledException)
            {
                compiler.Kill(entireProcessTree: true);
                throw new RenderException("Drawing the tags was stopped before it was done.");
            }
            if (compiler.ExitCode != 0) throw new RenderException("The tags could not be drawn: " + (await said).Trim());
            return await File.ReadAllBytesAsync(Path.Combine(work, output), CancellationToken.None);
        }
        catch (Win32Exception)
        {
            throw new RenderException($"The program that draws the tags, {typst}, could not be started. Put Typst beside tago, or name it with the Typst setting.");
        }
        finally
        {
            Directory.Delete(work, recursive: true);
        }
    }
}
