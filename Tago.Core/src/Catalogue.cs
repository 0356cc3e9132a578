/*
 * Turns catalogue CSV text into rows of fields, maps each row after the header to a Product by
 * looking up columns by their lower-cased header name, and then filters or reorders products for
 * printing. Search and ByCategory return lazy sequences over their input, so they can be chained,
 * as Categories does with ByCategory.
 */
using System.Text;

namespace Tago.Core;

/// <summary>The downloaded CSV: parse it, and pick rows to print.</summary>
public static class Catalogue
{
    /// <summary>Plain CSV: a comma apart, a quote escaped as two, an empty field kept and an
    /// empty line dropped.</summary>
    public static List<string[]> ParseCsv(string text)
    {
        var rows = new List<string[]>();
        var row = new List<string>();
        var field = new StringBuilder();

        void EndField()
        {
            row.Add(field.ToString());
            field.Clear();
        }

        void EndRow()
        {
            EndField();
            // A line whose fields are all empty, such as a blank line or a bare comma, is dropped,
            // so trailing newlines add no rows.
            if (row.Any(value => value.Length > 0)) rows.Add(row.ToArray());
            row.Clear();
        }

        // While quoted, commas and line breaks are kept as text. A quote outside quoting opens
        // quoting even mid-field, so x"y,z" reads as one field, xy,z.
        bool quoted = false;
        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            if (quoted)
            {
                // Inside quotes a doubled quote stands for one quote and skips its partner, and a
                // lone quote closes quoting; for example a,"b ""c""" gives the fields a and b "c".
                if (ch == '"' && i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                else if (ch == '"') quoted = false;
                else field.Append(ch);
            }
            else if (ch == '"') quoted = true;
            else if (ch == ',') EndField();
            else if (ch == '\n' || ch == '\r')
            {
                // A CR LF pair ends one line, not two.
                if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                EndRow();
            }
            else field.Append(ch);
        }
        // Flushes the last line, which has no line break after it.
        EndRow();
        return rows;
    }

    /// <summary>Read a named column off a line of the CSV; a column it does not have is read as
    /// empty.</summary>
    static string Column(string[] header, string[] line, string name)
    {
        var at = Array.IndexOf(header, name);
        // A line shorter than the header, or a column the header lacks, gives an empty string; if
        // a name appears twice, the first column is used.
        return at >= 0 && at < line.Length ? line[at].Trim() : "";
    }

    /// <summary>Load a catalogue CSV <paramref name="file"/>, its first line the header, into products.</summary>
    public static IReadOnlyList<Product> Load(string file)
    {
        var rows = ParseCsv(File.ReadAllText(file));
        if (rows.Count == 0) return Array.Empty<Product>();

        // Header names are trimmed and lower-cased so that Code or " CODE " still match the
        // lookups below; the header row itself never becomes a product.
        string[] header = rows[0].Select(name => name.Trim().ToLowerInvariant()).ToArray();
        return rows.Skip(1).Select(line => new Product(
            Column(header, line, "code"),
            Column(header, line, "name"),
            Column(header, line, "unit"),
            Column(header, line, "price"),
            Column(header, line, "was"),
            Column(header, line, "origin"),
            Column(header, line, "loc"),
            Column(header, line, "dept"),
            Column(header, line, "category"))).ToList();
    }

    /// <summary>The products a search turns up, an empty search giving all of them; an exact code
    /// first, then matches by name or code, then by category.</summary>
    public static IEnumerable<Product> Search(IEnumerable<Product> products, string? words)
    {
        words = (words ?? "").Trim();
        if (words.Length == 0) return products;

        bool NameOrCode(Product product) => product.Name.Contains(words, StringComparison.OrdinalIgnoreCase)
            || product.Code.Contains(words, StringComparison.Ordinal);

        bool AnyField(Product product) => NameOrCode(product)
            || product.Category.Contains(words, StringComparison.OrdinalIgnoreCase);

        // Keeps matches on name, code or category. The sorts are stable, so an exact code comes
        // first, then name or code matches, then category-only matches, each in input order. Code
        // is matched with case, name and category without.
        return products
            .Where(AnyField)
            .OrderByDescending(product => product.Code == words)
            .ThenByDescending(product => NameOrCode(product));
    }

    /// <summary>Regroup by category, in name order (the uncategorised last), keeping their order
    /// within each category. Case is ignored, "Fruits" and "fruits" being the same.</summary>
    public static IEnumerable<Product> ByCategory(IEnumerable<Product> products) =>
        from category in products.GroupBy(product => product.Category, StringComparer.OrdinalIgnoreCase)
            .OrderBy(category => category.Key.Length == 0)  // the uncategorised, last
            .ThenBy(category => category.Key, StringComparer.OrdinalIgnoreCase)
        from product in category
        select product;

    /// <summary>The categories in name order, each spelt once.</summary>
    public static IReadOnlyList<string> Categories(IEnumerable<Product> products) =>
        ByCategory(products).Select(product => product.Category).Where(category => category.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
}
