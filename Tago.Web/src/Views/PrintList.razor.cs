/*
 * Renders the rows of the print list inside the list form, one row of inputs for each Row with
 * the names the list posts read back, each row's problems under it, and the buttons that remove a
 * row or clear the list through the page's data-post click handler. When Swap is set, hx-swap-oob
 * lets htmx replace #rows from a response.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Tago.Core;

namespace Tago.Web.Views;

public class PrintList : ComponentBase
{
    [Parameter] public required ListView View { get; set; }

    [Parameter] public bool Swap { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "panel");
        builder.AddAttribute(2, "id", "rows");
        builder.AddAttribute(3, "hx-swap-oob", Swap ? "true" : null);
        builder.AddMarkupContent(4, "<div class=\"title\"><h2>Print list</h2><button type=\"button\" class=\"quiet\" data-post=\"/list/clear\">Clear the list</button></div>\n  ");
        if (View.Rows.Count == 0)
        {
            builder.AddMarkupContent(5, "<p class=\"hint\">Nothing to print yet. Click a product to add it here.</p>");
        }
        builder.OpenElement(6, "table");
        builder.AddMarkupContent(7, "<thead><tr><th>Name</th><th>Price</th><th>Was</th><th>Unit</th><th>Copies</th><th>Code</th><th>Origin</th><th>Location</th><th>Department</th><th></th></tr></thead>");
        builder.OpenElement(8, "tbody");
        for (var at = 0; at < View.Rows.Count; at++)
        {
            var row = View.Rows[at];
            // The results come in the order of the rows they were read from.
            var problems = at < View.Result.Rows.Count ? View.Result.Rows[at].Errors : [];
            builder.OpenElement(9, "tr");
            AddCell(builder, 10, "Name", row.Name, problems, "text");
            AddCell(builder, 11, "Price", row.Price, problems, "decimal");
            AddCell(builder, 12, "Was", row.Was, problems, "decimal");
            builder.OpenElement(13, "td");
            builder.OpenElement(14, "select");
            builder.AddAttribute(15, "name", "Unit");
            builder.AddAttribute(16, "aria-label", "Unit");
            // A unit the rules do not know stays chosen, as on the edit page.
            EditProduct.AddUnitOptions(builder, 17, row.Unit);
            builder.CloseElement();
            builder.CloseElement();
            AddCell(builder, 25, "Copies", row.Copies, problems, "numeric");
            AddCell(builder, 26, "Code", row.Code, problems, "numeric");
            AddCell(builder, 27, "Origin", row.Origin, problems, "text");
            AddCell(builder, 28, "Loc", row.Loc, problems, "text");
            AddCell(builder, 29, "Dept", row.Dept, problems, "text");
            builder.OpenElement(30, "td");
            builder.OpenElement(31, "input");
            builder.AddAttribute(32, "type", "hidden");
            builder.AddAttribute(33, "name", "Key");
            builder.AddAttribute(34, "value", row.Key);
            builder.CloseElement();
            builder.OpenElement(35, "button");
            builder.AddAttribute(36, "type", "button");
            builder.AddAttribute(37, "class", "quiet");
            builder.AddAttribute(38, "data-post", "/list/remove?key=" + Uri.EscapeDataString(row.Key));
            builder.AddAttribute(39, "aria-label", "Remove " + row.Name);
            builder.AddContent(40, "×");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            if (problems.Count > 0)
            {
                builder.OpenElement(41, "tr");
                builder.OpenElement(42, "td");
                builder.AddAttribute(43, "colspan", "10");
                builder.AddAttribute(44, "class", "err");
                builder.AddContent(45, string.Join(" · ", problems.Select(problem => problem.Message)));
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>One field of a row in its cell, marked invalid when the row has a problem with
    /// it; the problems are keyed by the lower-cased field name.</summary>
    private static void AddCell(RenderTreeBuilder builder, int sequence, string name, string value,
        IReadOnlyList<FieldError> problems, string keys)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "td");
        builder.OpenElement(1, "input");
        builder.AddAttribute(2, "name", name);
        builder.AddAttribute(3, "value", value);
        builder.AddAttribute(4, "inputmode", keys);
        builder.AddAttribute(5, "autocomplete", "off");
        builder.AddAttribute(6, "aria-label", name);
        builder.AddAttribute(7, "aria-invalid", problems.Any(problem => problem.Field == name.ToLowerInvariant()) ? "true" : null);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }
}
