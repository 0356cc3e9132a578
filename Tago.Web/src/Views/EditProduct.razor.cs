/*
 * Renders a full HTML page that adds a new product or edits an existing one, as a plain POST form
 * to /product. The form carries the antiforgery token and the Of value it was rendered with. An
 * empty Of means a new product. A non-empty Of changes the heading and which field gets autofocus,
 * and adds a remove section whose button submits a separate form to /product/remove. Text inputs
 * go through AddField, which hands the whole Problems list to a Field component that picks out its
 * own messages. The unit select and its error span are built here directly.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Tago.Core;

namespace Tago.Web.Views;

public class EditProduct : ComponentBase
{
    [Parameter] public required Product Product { get; set; }

    [Parameter] public required string Of { get; set; }

    [Parameter] public required IReadOnlyList<FieldError> Problems { get; set; }

    [Parameter] public required IReadOnlyList<string> Categories { get; set; }

    [Parameter] public required string Note { get; set; }

    [Parameter] public required Microsoft.AspNetCore.Antiforgery.AntiforgeryTokenSet Token { get; set; }

    /// <summary>
    /// When true, TopBar receives the token as its Report parameter; when false it receives null.
    /// </summary>
    [Parameter] public bool Reports { get; set; }

    /// <summary>
    /// Of must be non-null, or Length throws; an empty Of is what marks a product as new.
    /// </summary>
    private bool Known => Of.Length > 0;

    private string Heading => Known ? "Edit product" : "New product";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<!doctype html>\n");
        builder.OpenElement(1, "html");
        builder.AddAttribute(2, "lang", "en");

        builder.OpenComponent<Head>(3);
        builder.AddComponentParameter(4, "Title", Heading);
        builder.CloseComponent();
        builder.AddMarkupContent(5, "\n");

        builder.OpenElement(6, "body");
        builder.OpenComponent<TopBar>(7);
        builder.AddComponentParameter(8, "On", "Products");
        builder.AddComponentParameter(9, "Report", Reports ? Token : null);
        builder.CloseComponent();
        builder.AddMarkupContent(10, "\n");

        builder.OpenElement(11, "main");
        builder.AddAttribute(12, "class", "one");

        builder.OpenElement(13, "form");
        builder.AddAttribute(14, "id", "product");
        builder.AddAttribute(15, "method", "post");
        builder.AddAttribute(16, "action", "/product");
        // novalidate stops the browser's own constraint checks from blocking a submit, so the
        // values reach the server and its Problems come back beside the fields.
        builder.AddAttribute(17, "novalidate");
        // The token goes out as a hidden field under the name the token set gives, which is where
        // antiforgery validation looks for it on the POST.
        AddHidden(builder, 18, Token.FormFieldName, Token.RequestToken);
        builder.AddMarkupContent(19, "\n    ");
        // Of is sent back unchanged, so the handler sees the same empty or non-empty value this
        // page was built with.
        AddHidden(builder, 20, "Of", Of);
        builder.AddMarkupContent(21, "\n    ");

        builder.OpenElement(22, "section");
        builder.AddAttribute(23, "class", "panel");
        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "title");
        builder.OpenElement(26, "h2");
        builder.AddContent(27, Heading);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(28, "\n      ");

        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "fields scroll");
        // Autofocus goes to Name for a new product and to Price for a known one, because Known
        // picks exactly one of the two. Fields called without focus keep Field's default of false.
        AddField(builder, 31, "Name", "Name", Product.Name, cls: "all", focus: !Known);
        builder.AddMarkupContent(32, "\n        ");
        AddField(builder, 33, "Price", "Special price", Product.Price, keys: "decimal", focus: Known);
        builder.AddMarkupContent(34, "\n        ");
        AddField(builder, 35, "Was", "Was price", Product.Was, keys: "decimal");
        builder.AddMarkupContent(36, "\n        ");

        builder.OpenElement(37, "label");
        builder.AddMarkupContent(38, "Unit\n          ");
        builder.OpenElement(39, "select");
        builder.AddAttribute(40, "name", "Unit");
        builder.AddAttribute(41, "aria-describedby", "err-unit");
        AddUnitOptions(builder, 42, Product.Unit);
        builder.CloseElement();
        builder.AddMarkupContent(50, "\n          ");
        builder.OpenElement(51, "span");
        builder.AddAttribute(52, "class", "err");
        builder.AddAttribute(53, "id", "err-unit");
        // The key "unit" is lowercase to match the way Field builds its key from Name. Several
        // messages are joined with " · ", and the result is an empty span when there are none.
        builder.AddContent(54, string.Join(" · ", Problems.Where(problem => problem.Field == "unit").Select(problem => problem.Message)));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(55, "\n        ");

        // The keys value becomes the inputmode attribute, which only hints at a keyboard and does
        // not restrict what can be typed.
        AddField(builder, 56, "Code", "Code", Product.Code, keys: "numeric");
        builder.AddMarkupContent(57, "\n        ");
        AddField(builder, 58, "Loc", "Location", Product.Loc);
        builder.AddMarkupContent(59, "\n        ");
        AddField(builder, 60, "Dept", "Department", Product.Dept);
        builder.AddMarkupContent(61, "\n        ");
        AddField(builder, 62, "Origin", "Origin", Product.Origin, cls: "wide");
        builder.AddMarkupContent(63, "\n        ");
        // The list value ties this input to the datalist with id "categories" below, which
        // suggests the given names while still accepting any text.
        AddField(builder, 64, "Category", "Category", Product.Category, list: "categories");
        builder.AddMarkupContent(65, "\n        ");

        builder.OpenElement(66, "datalist");
        builder.AddAttribute(67, "id", "categories");
        foreach (var name in Categories)
        {
            builder.OpenElement(68, "option");
            builder.AddAttribute(69, "value", name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(70, "\n        ");

        builder.AddMarkupContent(71, "<p class=\"hint all\">\n"
            + "          The code tells this product from the others, and is what the barcode on the tag says: digits only.\n"
            + "          The was price is for a product on special. Origin, location and department are printed as written, or left off when empty.\n"
            + "          A category is yours to use or leave: it puts the product list under headings such as Fruit, Vegetables and Drinks, and is not printed.\n"
            + "        </p>");
        // The remove button sits inside the product form, but its form attribute points at the
        // separate removal form rendered after this form closes, because HTML forms cannot be
        // nested.
        if (Known)
        {
            builder.OpenElement(72, "details");
            builder.AddAttribute(73, "id", "remove");
            builder.AddMarkupContent(74, "<summary>Remove this product</summary>\n            ");
            builder.AddMarkupContent(75, "<p class=\"hint\">It goes from the product list for good. Tags already printed, and a row on the print list, stay as they are.</p>\n            ");
            builder.OpenElement(76, "button");
            builder.AddAttribute(77, "type", "submit");
            builder.AddAttribute(78, "form", "removal");
            builder.AddAttribute(79, "class", "quiet");
            builder.AddContent(80, "Yes, remove ");
            builder.AddContent(81, Product.Name);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(82, "\n    ");

        builder.OpenElement(83, "div");
        builder.AddAttribute(84, "class", "bar");
        builder.AddMarkupContent(85, "<a class=\"button quiet\" id=\"cancel\" href=\"/\">Cancel</a>\n      ");
        builder.OpenElement(86, "p");
        builder.AddAttribute(87, "class", "err");
        builder.AddAttribute(88, "id", "note");
        builder.AddAttribute(89, "role", "alert");
        // Note is a page-level message in a role="alert" paragraph, so screen readers announce it.
        builder.AddContent(90, Note);
        builder.CloseElement();
        builder.AddMarkupContent(91, "\n      ");
        // Only the clicked submit button's name and value are posted, so ToList=true arrives only
        // from this button and not from Save.
        builder.AddMarkupContent(92, "<button type=\"submit\" id=\"save\" name=\"ToList\" value=\"true\">Save and add to print list</button>\n      ");
        builder.AddMarkupContent(93, "<button type=\"submit\" class=\"quiet\" id=\"save-only\">Save</button>");
        builder.CloseElement();
        builder.CloseElement();

        // The removal form is rendered only for known products and posts just the token and Of. It
        // lies outside the product form, so none of the edited fields go with it.
        if (Known)
        {
            builder.OpenElement(94, "form");
            builder.AddAttribute(95, "id", "removal");
            builder.AddAttribute(96, "method", "post");
            builder.AddAttribute(97, "action", "/product/remove");
            AddHidden(builder, 98, Token.FormFieldName, Token.RequestToken);
            builder.AddMarkupContent(99, "\n      ");
            AddHidden(builder, 100, "Of", Of);
            builder.CloseElement();
        }

        // Closes main, body and html, in that order.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The region lets the helper number its own frames from 0, while the caller's sequence places
    /// the whole block; that is why it can be called at several points. A null value drops the
    /// value attribute.
    /// </summary>
    private static void AddHidden(RenderTreeBuilder builder, int sequence, string name, string? value)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "input");
        builder.AddAttribute(1, "type", "hidden");
        builder.AddAttribute(2, "name", name);
        builder.AddAttribute(3, "value", value);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>The known units as options, with <paramref name="chosen"/> selected; the print
    /// list's rows offer the same.</summary>
    internal static void AddUnitOptions(RenderTreeBuilder builder, int sequence, string chosen)
    {
        builder.OpenRegion(sequence);
        // Each option reuses sequence numbers 0 to 3, as Blazor expects for content repeated in
        // a loop. The selected attribute is a bool, so only the option equal to chosen
        // renders it, because false bool attributes are left out.
        foreach (var unit in Tags.Units)
        {
            builder.OpenElement(0, "option");
            builder.AddAttribute(1, "value", unit.Name);
            builder.AddAttribute(2, "selected", unit.Name == chosen);
            builder.AddContent(3, unit.Name);
            builder.CloseElement();
        }
        // When Tags.UnitLabel gives null for the stored unit, this extra option shows that value
        // as selected. Otherwise the browser would select the first listed unit and submit it
        // instead.
        if (Tags.UnitLabel(chosen) is null)
        {
            builder.OpenElement(4, "option");
            builder.AddAttribute(5, "value", chosen);
            builder.AddAttribute(6, "selected");
            builder.AddContent(7, chosen);
            builder.CloseElement();
        }
        builder.CloseRegion();
    }

    /// <summary>
    /// Optional settings are passed to Field only when they are given, so otherwise Field keeps its
    /// own defaults: no class, inputmode or list, and no focus. The full Problems list is passed,
    /// and Field filters it.
    /// </summary>
    private void AddField(RenderTreeBuilder builder, int sequence, string name, string label, string value,
        string? cls = null, string? keys = null, string? list = null, bool? focus = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<Field>(0);
        builder.AddComponentParameter(1, "Name", name);
        builder.AddComponentParameter(2, "Label", label);
        builder.AddComponentParameter(3, "Value", value);
        builder.AddComponentParameter(4, "Problems", Problems);
        if (cls is not null)
        {
            builder.AddComponentParameter(5, "Class", cls);
        }
        if (keys is not null)
        {
            builder.AddComponentParameter(6, "Keys", keys);
        }
        if (list is not null)
        {
            builder.AddComponentParameter(7, "List", list);
        }
        if (focus is bool on)
        {
            builder.AddComponentParameter(8, "Focus", on);
        }
        builder.CloseComponent();
        builder.CloseRegion();
    }
}
