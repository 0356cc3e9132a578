/*
 * Renders the tag sheet preview area. Paper and tag sizes and the grid are set as CSS custom
 * properties, a hidden Frame field carries the paper key, and the Picture component is placed
 * inside. Below it comes a radio group with one start position per slot on a sheet. When Swap is
 * set, hx-swap-oob lets htmx replace the existing #frame element from a response.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Tago.Web.Views;

public class Frame : ComponentBase
{
    [Parameter] public required ListView View { get; set; }

    [Parameter] public bool Swap { get; set; }

    /// <summary>
    /// Invariant formatting keeps a decimal point regardless of server culture, so a width of 7.5
    /// is written as "7.5", never "7,5", which CSS could not read.
    /// </summary>
    private string Shape => FormattableString.Invariant(
        $"--w: {View.Layout.Paper.Width}; --h: {View.Layout.Paper.Height}; --tw: {View.Layout.Design.Width}; --th: {View.Layout.Design.Height}; --columns: {View.Layout.Columns}; --rows: {View.Layout.Rows}");

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", "frame");
        builder.AddAttribute(2, "style", Shape);
        builder.AddAttribute(3, "hx-swap-oob", Swap ? "true" : null);

        builder.OpenElement(4, "input");
        builder.AddAttribute(5, "type", "hidden");
        builder.AddAttribute(6, "name", "Frame");
        builder.AddAttribute(7, "value", View.Layout.Paper.Key);
        builder.CloseElement();
        builder.AddMarkupContent(8, "\n  ");

        builder.OpenComponent<Picture>(9);
        builder.AddComponentParameter(10, "View", View);
        builder.CloseComponent();
        builder.AddMarkupContent(11, "\n  ");

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "id", "positions");
        builder.AddAttribute(14, "role", "radiogroup");
        builder.AddAttribute(15, "aria-label", "Start position");
        // Slots run from 0 to PerSheet minus 1. The posted Skip value is the zero-based slot,
        // while the label shows it plus one, so slot 0 reads "Start at 1". Only the slot equal to
        // View.Skip is checked, and if Skip is outside that range no radio is. A PerSheet of 0
        // leaves the group empty.
        for (var place = 0; place < View.Layout.PerSheet; place++)
        {
            var number = place + 1;
            builder.OpenElement(16, "label");
            builder.OpenElement(17, "input");
            builder.AddAttribute(18, "type", "radio");
            builder.AddAttribute(19, "name", "Skip");
            builder.AddAttribute(20, "id", "place-" + place);
            builder.AddAttribute(21, "value", place);
            builder.AddAttribute(22, "checked", place == View.Skip);
            builder.AddAttribute(23, "aria-label", "Start at position " + number);
            builder.CloseElement();
            builder.AddMarkupContent(24, "\n        ");
            builder.OpenElement(25, "span");
            builder.AddContent(26, "Start at ");
            builder.AddContent(27, number);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }
}
