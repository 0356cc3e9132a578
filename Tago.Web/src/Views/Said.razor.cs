/*
 * Renders one line of text with an id, for the page to replace when something new is said. When
 * Swap is set, hx-swap-oob lets htmx replace the element with the same id from a response.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Tago.Web.Views;

public class Said : ComponentBase
{
    [Parameter] public required string Id { get; set; }

    [Parameter] public string? Class { get; set; }

    [Parameter] public string? Role { get; set; }

    [Parameter] public required string Text { get; set; }

    [Parameter] public bool Swap { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "p");
        builder.AddAttribute(1, "id", Id);
        // A null Class or Role leaves that attribute out.
        builder.AddAttribute(2, "class", Class);
        builder.AddAttribute(3, "role", Role);
        builder.AddAttribute(4, "hx-swap-oob", Swap ? "true" : null);
        builder.AddContent(5, Text);
        builder.CloseElement();
    }
}
