/*
 * Renders the bar over each page: the program's name, a link to each page with the current one
 * marked, and, when Report carries an antiforgery token, a button that posts to /report and shows
 * the line that comes back beside it.
 */
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Tago.Web.Views;

public class TopBar : ComponentBase
{
    [Parameter] public required string On { get; set; }

    /// <summary>The token the report post carries; null leaves the report button out.</summary>
    [Parameter] public AntiforgeryTokenSet? Report { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "header");
        builder.AddAttribute(1, "class", "top");
        builder.AddMarkupContent(2, "<strong>tago</strong>\n  ");
        AddLink(builder, 3, "/", "Create Tags");
        AddLink(builder, 4, "/product", "Products");
        if (Report is not null)
        {
            // The reply is one line of text, put into the span after the button.
            builder.OpenElement(5, "form");
            builder.AddAttribute(6, "id", "report");
            builder.AddAttribute(7, "hx-post", "/report");
            builder.AddAttribute(8, "hx-target", "#reported");
            builder.OpenElement(9, "input");
            builder.AddAttribute(10, "type", "hidden");
            builder.AddAttribute(11, "name", Report.FormFieldName);
            builder.AddAttribute(12, "value", Report.RequestToken);
            builder.CloseElement();
            builder.AddMarkupContent(13, "<button type=\"submit\" class=\"quiet\" title=\"Saves what tago knows of this computer, its printers and what went wrong, to send to whoever helps you\">Save a problem report</button>\n    ");
            builder.AddMarkupContent(14, "<span class=\"hint\" id=\"reported\" role=\"status\"></span>");
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>A link to a page, marked as the current one when it is <see cref="On"/>.</summary>
    private void AddLink(RenderTreeBuilder builder, int sequence, string href, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "a");
        builder.AddAttribute(1, "href", href);
        builder.AddAttribute(2, "aria-current", text == On ? "page" : null);
        builder.AddContent(3, text);
        builder.CloseElement();
        builder.CloseRegion();
    }
}
