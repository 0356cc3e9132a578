/*
 * Turns typed prices into whole cents and back; Parse returns a message rather than throwing when
 * the text will not do.
 */
using System.Globalization;

namespace Tago.Core;

/// <summary>A price the shop types, as the tags carry it: dollars and cents.</summary>
public static class Money
{
    /// <summary>A price read as cents, or why it could not be read.</summary>
    public readonly record struct Read(int Cents, string? Error)
    {
        public bool Ok => Error is null;
    }

    /// <summary>Read a price the shop typed: an optional $, up to four figures of dollars and up to
    /// two of cents; a zero price is refused.</summary>
    public static Read Parse(string? text)
    {
        const string Message = "Enter a price like 2.99";

        // Group 1 is the dollars, group 2 the cents after dollars, and group 3 the cents in a form
        // like .5 with no dollars; null and surrounding spaces are accepted.
        var match = System.Text.RegularExpressions.Regex.Match((text ?? "").Trim(), @"^\$?(?:([0-9]{1,4})(?:\.([0-9]{1,2}))?|\.([0-9]{1,2}))\z");
        if (match.Success is false) return new Read(0, Message);
        int dollars = match.Groups[1].Success ? int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
        string centFigures = match.Groups[2].Success ? match.Groups[2].Value : match.Groups[3].Value;
        // One figure of cents counts as tenths: $2.5 pads to 50 and gives 250, and .05 gives 5.
        // The largest price, 9999.99, is 999999 cents.
        int cents = dollars * 100 + (centFigures.Length == 0 ? 0 : int.Parse(centFigures.PadRight(2, '0'), CultureInfo.InvariantCulture));
        return cents == 0 ? new Read(0, "Price cannot be zero") : new Read(cents, null);
    }

    /// <summary>A price the way the tags print it: a dollar sign, dollars and two figures of cents.</summary>
    public static string Format(int cents) => $"${cents / 100}.{cents % 100:00}";
}
