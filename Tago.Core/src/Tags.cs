/*
 * The tag rules: which units a price can be per, what a row of the print list must hold to make a
 * tag, and how its fields are printed. BuildJob reads every row into a Tag with its problems, then
 * repeats each tag as many times as its copies. A product code becomes Code 128 bars, written as
 * the widths of bar, space, bar and so on, in modules, for the template to draw.
 */
using System.Globalization;

namespace Tago.Core;

/// <summary>What the tags print, and what a row must hold to print.</summary>
public static class Tags
{
    /// <summary>The most copies one row prints.</summary>
    private const int MostCopies = 100;

    /// <summary>The units a price can be per, with what the tag prints beside the price. The
    /// first is the unit a new product or row starts with.</summary>
    public static IReadOnlyList<(string Name, string Label)> Units { get; } =
    [
        ("kg", "per kg"), ("each", "each"), ("100g", "per 100g"), ("250g", "per 250g"), ("500g", "per 500g"),
        ("bunch", "per bunch"), ("pack", "per pack"),
    ];

    /// <summary>The units sold by weight under a kilo, with their grams: their tags compare the price per kg.</summary>
    private static readonly Dictionary<string, int> Grams = new() { ["100g"] = 100, ["250g"] = 250, ["500g"] = 500 };

    /// <summary>What the tag prints beside the price, or null for a unit the rules do not know.</summary>
    public static string? UnitLabel(string unit) => Units.FirstOrDefault(known => known.Name == unit).Label;

    /// <summary>The date the tags print, such as 5 Mar.</summary>
    public static string DayMonth(DateTime date) => date.ToString("d MMM", CultureInfo.InvariantCulture);

    /// <summary>The problems with the fields a tag prints, keyed by the lower-cased field name. An
    /// empty code and an empty was price are no problem: the tag goes without them.</summary>
    internal static List<FieldError> Problems(string code, string unit, string price, string was)
    {
        var problems = new List<FieldError>();
        var cents = Money.Parse(price);
        if (!cents.Ok) problems.Add(new FieldError("price", cents.Error!));
        if (was.Trim().Length > 0)
        {
            var before = Money.Parse(was);
            if (!before.Ok) problems.Add(new FieldError("was", before.Error!));
            else if (cents.Ok && before.Cents <= cents.Cents) problems.Add(new FieldError("was", "The was price must be above the price"));
        }
        if (UnitLabel(unit) is null) problems.Add(new FieldError("unit", "Choose a unit"));
        if (!code.All(char.IsAsciiDigit)) problems.Add(new FieldError("code", "The code takes digits only"));
        return problems;
    }

    /// <summary>
    /// The tags the rows print on the layout, after <paramref name="skip"/> places of the first
    /// sheet. A row prints when its name, price, unit and copies will do; a was price or code that
    /// will not is left off its tag and said beside it. A list that cannot print has no job, and
    /// its message names the row to fix.
    /// </summary>
    public static JobResult BuildJob(IReadOnlyList<Row> rows, Layout layout, int skip, string dates)
    {
        // A start position past the sheet, or before it, starts at its first or last place.
        skip = Math.Clamp(skip, 0, Math.Max(layout.PerSheet - 1, 0));
        var results = rows.Select(row => Read(row, dates)).ToList();
        var tags = results.Where(result => result.Ok).SelectMany(result => Enumerable.Repeat(result.Tag, result.Copies)).ToList();
        var stuck = results.FindIndex(result => !result.Ok);
        var message = rows.Count == 0 ? "The print list is empty: add the products to print"
            : stuck >= 0 ? $"Row {stuck + 1}{(rows[stuck].Name.Trim() is { Length: > 0 } name ? $" ({name})" : "")}: "
                + string.Join("; ", results[stuck].Errors.Select(error => error.Message))
            : "";
        return new JobResult(message.Length == 0 ? new Job(layout, skip, tags) : null!, message, results, tags.Count,
            layout.Pages(tags.Count, skip));
    }

    /// <summary>One row as its tag, with its problems; no tag when it cannot print.</summary>
    private static RowResult Read(Row row, string dates)
    {
        var code = row.Code.Trim();
        var problems = Problems(code, row.Unit, row.Price, row.Was);
        if (row.Name.Trim().Length == 0) problems.Insert(0, new FieldError("name", "Enter a name"));
        if (!int.TryParse(row.Copies, NumberStyles.None, CultureInfo.InvariantCulture, out var copies) || copies < 1 || copies > MostCopies)
            problems.Add(new FieldError("copies", $"Copies must be a whole number from 1 to {MostCopies}"));
        if (problems.Any(problem => problem.Field is "name" or "price" or "unit" or "copies"))
            return new RowResult(null!, 0, problems);

        var cents = Money.Parse(row.Price).Cents;
        var was = problems.Any(problem => problem.Field == "was") || row.Was.Trim().Length == 0 ? 0 : Money.Parse(row.Was).Cents;
        var barred = code.Length > 0 && problems.All(problem => problem.Field != "code");
        var tag = new Tag(
            row.Name.Trim(),
            cents,
            UnitLabel(row.Unit)!,
            was > 0 ? "Was " + Money.Format(was) : "",
            was > 0 ? "Save " + Money.Format(was - cents) : "",
            Grams.TryGetValue(row.Unit, out var grams) ? Money.Format((int)Math.Round(cents * 1000.0 / grams)) + " per kg" : "",
            row.Origin.Trim(),
            barred ? Bars(code) : "",
            barred ? code : "",
            dates,
            row.Loc.Trim(),
            row.Dept.Trim());
        return new RowResult(tag, copies, problems);
    }

    /// <summary>
    /// The Code 128 patterns of the values 0 to 105, six widths each: bar, space, bar, space, bar,
    /// space, eleven modules in all. 104 starts code set B and 105 code set C.
    /// </summary>
    private const string Patterns =
        "212222222122222221121223121322131222122213122312132212221213" +
        "221312231212112232122132122231113222123122123221223211221132" +
        "221231213212223112312131311222321122321221312212322112322211" +
        "212123212321232121111323131123131321112313132113132311211313" +
        "231113231311112133112331132131113123113321133121313121211331" +
        "231131213113213311213131311123311321331121312113312311332111" +
        "314111221411431111111224111422121124121421141122141221112214" +
        "112412122114122411142112142211241211221114413111241112134111" +
        "111242121142121241114212124112124211411212421112421211212141" +
        "214121412121111143111341131141114113114311411113411311113141" +
        "114131311141411131211412211214211232";

    /// <summary>The stop pattern, ending on a bar of two modules.</summary>
    private const string Stop = "2331112";

    /// <summary>
    /// The bars for a code of digits: code set C takes the digits two at a time, and a last odd
    /// digit goes in code set B. The check value is the start value plus each value times its
    /// place, modulo 103. For 12345: start C (105), 12, 34, code B (100), "5" (21); check
    /// (105 + 12 + 68 + 300 + 84) % 103 = 54.
    /// </summary>
    internal static string Bars(string digits)
    {
        List<int> values = [105];
        var at = 0;
        for (; at + 1 < digits.Length; at += 2) values.Add((digits[at] - '0') * 10 + digits[at + 1] - '0');
        if (at < digits.Length) values.AddRange([100, digits[at] - ' ']);
        values.Add(values.Select((value, place) => value * Math.Max(place, 1)).Sum() % 103);
        return string.Concat(values.Select(value => Patterns.Substring(value * 6, 6))) + Stop;
    }
}
