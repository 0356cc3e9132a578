/*
 * Keeps a short text file of recent warnings and errors, serving as its own logger provider so
 * every category logs through the same instance. Notes are plain text separated by blank lines,
 * each a date line followed by the message. Each new note rewrites the whole file under one lock,
 * merges into the last note when the text repeats, and keeps only the newest notes.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace Tago.Web;

/// What caught logging hands down: the newest lines further down, as small as can be.
/// A burst of the same thing shares one note, with its count in the date line, so
/// printing again and again does not drag the rest away. Bad logging alone does not end
/// the program, since there is nothing to tell from where.
public sealed partial class Troubles(string file) : ILoggerProvider, ILogger {
    /// <summary>
    /// Full path of the notes file; a sibling with ".new" appended is used while rewriting it.
    /// </summary>
    private string path = file;

    /// How many notes are kept; the oldest go first once the file is full.
    private const int Most = 40;

    /// How long one note may be before it is cut short.
    private const int Longest = 4_000;

    /// <summary>
    /// Serialises reading and rewriting, so two notes written at once cannot drop each other.
    /// </summary>
    private readonly Lock oneAtATime = new();

    /// The notes next to the shop's own file.
    public static Troubles Beside(string shopFile)
        => new(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(shopFile))!, "errors.txt"));

    /// Its own log into here, so something throwing in it ends up here too.
    public ILogger CreateLogger(string categoryName) => this;
    public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Warning;
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) {
        ArgumentNullException.ThrowIfNull(formatter);
        // With no exception the second line is empty, and Keep drops it with the other blank
        // lines.
        if (IsEnabled(logLevel)) Keep($"{formatter(state, exception)}\n{exception}");
    }
    /// Nothing is held.
    public void Dispose() { }

    /// What the notes say, oldest first; whatever cannot be read now comes back empty.
    public string Kept() {
        using var held = oneAtATime.EnterScope();
        try { return Read(); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return ""; }
    }

    /// A trouble noted; the same one again right after counts up on the last note.
    public void Keep(string what) {
        ArgumentNullException.ThrowIfNull(what);
        // Blank lines are stripped because a blank line is what separates notes; one left inside
        // would split this note in two on the next read.
        var text = string.Join('\n', what.ReplaceLineEndings("\n").Split('\n').Where(line => line.Trim().Length > 0).Select(line => line.TrimEnd()));
        if (text.Length > Longest) text = text[..Longest].TrimEnd() + "\n(cut short)";
        using var held = oneAtATime.EnterScope();
        try {
            var notes = Read().Split("\n\n", StringSplitOptions.RemoveEmptyEntries)
                .Select(note => note.Trim('\n').Split('\n', 2))
                .Where(note => note.Length == 2)
                .ToList();
            var count = 1;
            // Compares only the text, not the date, so a repeat merges whenever it was written.
            if (notes.Count > 0 && notes[^1][1] == text) {
                var times = Times().Match(notes[^1][0]);
                // A date line ending ", 3 times in a row" gives 1 + 3 = 4; one with no count gives
                // 2.
                count += times.Success && int.TryParse(times.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 1;
                notes.RemoveAt(notes.Count - 1);
            }
            var day = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            notes.Add([count > 1 ? $"{day}, {count} times in a row" : day, text]);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The file is written whole under another name and then moved over the old one, so it
            // is never left half written; TakeLast drops all but the newest 40 notes.
            File.WriteAllText($"{path}.new", string.Join("\n\n", notes.TakeLast(Most).Select(note => note[0] + "\n" + note[1])) + "\n");
            File.Move($"{path}.new", path, overwrite: true);
        } catch { }
    }

    private string Read() => File.Exists(path) ? File.ReadAllText(path) : "";

    /// Where a burst is counted on the note's date line.
    [GeneratedRegex(@", (\d{1,9}) times in a row$")]
    private static partial Regex Times();
}
