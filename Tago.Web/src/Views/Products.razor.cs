/*
 * Renders the product listing that the search box replaces: the products under their category
 * headings, or the matches of a search under none. Each product is a button whose data-post the
 * click handler of the Create Tags page posts, adding it to the list, and a link to edit it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Tago.Core;

namespace Tago.Web.Views;

public class Products : ComponentBase
{
    [Parameter] public required ProductList List { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", "products");
        builder.AddAttribute(2, "class", "scroll");
        if (List.Searched && List.Shown.Count == 0)
        {
            builder.AddMarkupContent(3, "<p class=\"hint\">No product matches that search.</p>");
        }
        // The listing comes grouped by category already; a search is shown as one group, in its
        // own order, without headings.
        foreach (var group in List.Shown.GroupBy(product => List.Searched ? "" : product.Category, StringComparer.OrdinalIgnoreCase))
        {
            if (!List.Searched)
            {
                builder.OpenElement(4, "h3");
                builder.AddContent(5, group.Key.Length > 0 ? group.Key : "Other");
                builder.CloseElement();
            }
            builder.OpenElement(6, "ul");
            foreach (var product in group)
            {
                var code = Uri.EscapeDataString(product.Code);
                var price = Money.Parse(product.Price);
                builder.OpenElement(7, "li");
                builder.OpenElement(8, "button");
                builder.AddAttribute(9, "type", "button");
                builder.AddAttribute(10, "data-post", "/list/add?code=" + code);
                builder.AddAttribute(11, "title", "Add to the print list");
                builder.AddContent(12, product.Name);
                builder.OpenElement(13, "span");
                builder.AddAttribute(14, "class", "price");
                builder.AddContent(15, price.Ok ? Money.Format(price.Cents) + " " + (Tags.UnitLabel(product.Unit) ?? product.Unit) : product.Price);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(16, "a");
                builder.AddAttribute(17, "class", "quiet");
                builder.AddAttribute(18, "href", "/product?code=" + code);
                builder.AddAttribute(19, "aria-label", "Edit " + product.Name);
                builder.AddContent(20, "Edit");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        if (List.Total > List.Shown.Count)
        {
            builder.OpenElement(21, "p");
            builder.AddAttribute(22, "class", "hint");
            builder.AddContent(23, $"Showing {List.Shown.Count} of {List.Total}: search to find the others.");
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
