/*
 * One row of a visitor's print list, saved with the rest of the list as JSON in
 * print_list.rows_json and read back by Store.FindList; a new row starts with unit kg and one
 * copy.
 */
namespace Tago.Core;

// One row of a print list, as the visitor wrote it. Every field is kept as text, as typed.
public sealed record Row
{
    public string Key { get; init; } = "";
    public string Code { get; init; } = "";
    public string Name { get; init; } = "";
    public string Unit { get; init; } = "kg";
    public string Price { get; init; } = "";
    public string Was { get; init; } = "";

    // How many copies of the tag to print. Kept as text to match every other field here.
    public string Copies { get; init; } = "1";

    public string Origin { get; init; } = "";
    public string Loc { get; init; } = "";
    public string Dept { get; init; } = "";
}
