/*
 * Renders one preview page: a hidden Page field, then either the page's SVG or a message. The
 * class records readiness and position, and Swap enables an htmx out-of-band replace of #picture.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Tago.Web.Views;

public class Picture : ComponentBase
{
    [Parameter] public required ListView View { get; set; }

    [Parameter] public bool Swap { get; set; }

    /// <summary>
    /// For example, page 1 of 3 gives "ready first", and page 1 of 1 gives "ready first last". When
    /// the view is not Ready, the class is null and is left out.
    /// </summary>
    private string? Says => View.Ready
        ? string.Join(' ', new[] { "ready", View.Page <= 1 ? "first" : "", View.Page >= View.Result.Pages ? "last" : "" }.Where(word => word.Length > 0))
        : null;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", "picture");
        builder.AddAttribute(2, "class", Says);
        builder.AddAttribute(3, "hx-swap-oob", Swap ? "true" : null);

        builder.OpenElement(4, "input");
        builder.AddAttribute(5, "type", "hidden");
        builder.AddAttribute(6, "name", "Page");
        builder.AddAttribute(7, "value", View.Page);
        builder.CloseElement();

        if (View.Svg.Length > 0)
        {
            // The SVG string is inserted as raw markup through MarkupString, without HTML
            // encoding.
            builder.AddContent(8, (MarkupString) View.Svg);
        }
        else
        {
            builder.OpenElement(9, "p");
            builder.AddAttribute(10, "class", "hint");
            builder.AddAttribute(11, "id", "message");
            builder.AddContent(12, View.Message);
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
