/*
 * Immutable records for printing price tags: a Job holds a Layout, a skip count and tags, while
 * RowResult and JobResult report per-row field errors and job outcomes.
 */
namespace Tago.Core
{
    public sealed record Tag(
        string Name,
        int Cents,
        string Unit,
        string WasText,
        string SaveText,
        string UnitPriceText,
        string Origin,
        string Code,
        string CodeLine,
        string Dates,
        string Loc,
        string Dept);

    public sealed record Job(Layout Layout, int Skip, IReadOnlyList<Tag> Tags);

    public sealed record FieldError(string Field, string Message);

    /// <summary>
    /// Ok checks only that Tag is non-null, so a row with a Tag and errors still counts as Ok.
    /// </summary>
    public sealed record RowResult(Tag Tag, int Copies, IReadOnlyList<FieldError> Errors)
    { public bool Ok => Tag is not null; }

    /// <summary>
    /// Ok is true whenever Job is non-null, whatever Message, TagCount or Pages hold.
    /// </summary>
    public sealed record JobResult(
        Job Job,
        string Message,
        IReadOnlyList<RowResult> Rows,
        int TagCount,
        int Pages)
    { public bool Ok => Job is not null; }
}
