/*
 * Renders the printer choice: a select of the found printers, or a hint when the list is empty.
 * When Swap is set, hx-swap-oob lets htmx replace #printers from a response.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Tago.Web.Views;

public class PrinterList : ComponentBase
{
    [Parameter] public required PrintView Print { get; set; }

    [Parameter] public bool Swap { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "printers");
        builder.AddAttribute(2, "id", "printers");
        builder.AddAttribute(3, "hx-swap-oob", Swap ? "true" : null);

        if (Print.Printers.Count > 0)
        {
            builder.OpenElement(4, "label");
            builder.AddMarkupContent(5, "Printer\n      ");
            builder.OpenElement(6, "select");
            builder.AddAttribute(7, "name", "Printer");
            builder.AddAttribute(8, "id", "printer");
            foreach (var printer in Print.Printers)
            {
                builder.OpenElement(9, "option");
                builder.AddAttribute(10, "value", printer);
                // Only the printer equal to Print.Chosen is marked as selected. If Chosen is not
                // in the list, none is marked and the browser shows the first one.
                builder.AddAttribute(11, "selected", printer == Print.Chosen);
                builder.AddContent(12, printer);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            // This hint reuses id "printer", so that id is present whether or not a printer was
            // found.
            builder.AddMarkupContent(13, "<p class=\"hint\" id=\"printer\">No printer was found on this computer. Add one to this computer, then open tago again.</p>");
        }

        builder.CloseElement();
    }
}
