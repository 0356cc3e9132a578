/*
 * Builds the problem report as one text of labelled sections, in this order: a header with the
 * local time, the program version and the chosen printer, then the caller's computer text, then
 * the notes on what went wrong.
 */
namespace Tago.Web;

using System.Globalization;
using System.Reflection;
using Tago.Core;

/// <summary>A plain-text report on what went wrong, for somebody to copy and
/// send.</summary>
internal static class Report
{
    public const string FileName = "tago-report.txt";

    /// <summary>The report from its three parts - the chosen printer's name
    /// (empty when nobody has chosen yet), the text on the computer and its
    /// printers, and the notes on what went wrong.</summary>
    public static string Text(string chosen, string computer, string wentWrong)
    {
        // Empty strings become blank lines. The last one makes the text end with a line break.
        // ReplaceLineEndings then turns every break into "\r\n", including breaks inside computer
        // and wentWrong. Only an empty wentWrong gets the fallback sentence, because
        // whitespace-only notes are trimmed into a blank line.
        return string.Join('\n',
        [
            "tago problem report",
            "Made " + DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm zzz", CultureInfo.InvariantCulture),
            "Nothing about the shop's products or prices is in this file.",
            "",
            "PROGRAM",
            "tago " + typeof(Report).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion,
            "Printer chosen in tago: " + (chosen.Length > 0 ? chosen : "none yet"),
            "",
            "COMPUTER AND PRINTERS",
            computer,
            "",
            "WHAT WENT WRONG LAST (the newest at the end)",
            wentWrong.Length > 0 ? wentWrong.Trim() : "Nothing has gone wrong that tago kept a note of.",
            "",
        ]).ReplaceLineEndings("\r\n"); // the file keeps Windows line endings whatever this computer writes
    }

    /// <summary>The computer and each of its printers, as the printers tell them; what has not
    /// come within <paramref name="wait"/> is left out, and the text says so.</summary>
    public static string Computer(IPrinters printers, TimeSpan wait)
    {
        var told = new List<string>();
        // The printers are asked on their own thread, so a spooler that hangs holds up only
        // itself; what it told before the wait ran out is kept.
        var asking = Task.Run(() =>
        {
            lock (told) told.Add(printers.About());
            foreach (var name in printers.Names())
            {
                var about = printers.About(name);
                lock (told) told.Add(about);
            }
        });
        var done = asking.Wait(wait);
        lock (told)
        {
            if (!done) told.Add($"(No more came in {wait.TotalSeconds:0.#} seconds, so the rest is missing.)");
            return string.Join("\n\n", told);
        }
    }
}
