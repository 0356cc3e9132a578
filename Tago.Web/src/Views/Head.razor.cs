/*
 * Renders the shared head: charset, viewport, a title of the form "<Title> · tago", the
 * stylesheet, and the htmx script loaded with defer.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Tago.Web.Views;

public class Head : ComponentBase
{
    [Parameter] public required string Title { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "head");
        builder.AddMarkupContent(1, "<meta charset=\"utf-8\">\n<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n");
        builder.OpenElement(2, "title");
        builder.AddContent(3, Title);
        builder.AddMarkupContent(4, " · tago");
        builder.CloseElement();
        builder.AddMarkupContent(5, "\n<link rel=\"stylesheet\" href=\"/style.css\">\n<script src=\"/htmx.min.js\" defer></script>");
        builder.CloseElement();
    }
}
