/*
 * Renders one labelled text input with an error span after it. Errors are matched on the
 * lowercased Name, and aria-describedby links the input to its span. Optional Class, Keys and List
 * values become attributes only when set.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Tago.Core;

namespace Tago.Web.Views;

public class Field : ComponentBase
{
    [Parameter] public required string Name { get; set; }

    [Parameter] public required string Label { get; set; }

    [Parameter] public required string Value { get; set; }

    [Parameter] public required IReadOnlyList<FieldError> Problems { get; set; }

    [Parameter] public string? Class { get; set; }

    [Parameter] public string? Keys { get; set; }

    [Parameter] public string? List { get; set; }

    [Parameter] public bool Focus { get; set; }

    /// <summary>
    /// For example, Name "Price" gives Id "price", which selects Problems whose Field is "price"
    /// and gives the span the id "err-price".
    /// </summary>
    private string Id => Name.ToLowerInvariant();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var errorId = "err-" + Id;
        var messages = string.Join(" · ", Problems.Where(problem => problem.Field == Id).Select(problem => problem.Message));

        builder.OpenElement(0, "label");
        // A null Class leaves the class attribute out of the rendered label.
        builder.AddAttribute(1, "class", Class);
        builder.AddContent(2, Label);
        builder.AddMarkupContent(3, "\n  ");

        builder.OpenElement(4, "input");
        builder.AddAttribute(5, "name", Name);
        builder.AddAttribute(6, "value", Value);
        builder.AddAttribute(7, "inputmode", Keys);
        builder.AddAttribute(8, "autocomplete", "off");
        builder.AddAttribute(9, "aria-describedby", errorId);
        builder.AddAttribute(10, "autofocus", Focus);
        // The existing text is selected on focus only for the autofocused field and only when it
        // is non-empty, so typing replaces it. Otherwise no handler is rendered.
        builder.AddAttribute(11, "onfocus", Focus && Value.Length > 0 ? "this.select()" : null);
        builder.AddAttribute(12, "list", List);
        builder.CloseElement();
        builder.AddMarkupContent(13, "\n  ");

        builder.OpenElement(14, "span");
        builder.AddAttribute(15, "class", "err");
        builder.AddAttribute(16, "id", errorId);
        builder.AddContent(17, messages);
        builder.CloseElement();

        builder.CloseElement();
    }
}
