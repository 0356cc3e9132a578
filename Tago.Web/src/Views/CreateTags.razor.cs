/*
 * Renders the tag-making page: a product search beside a form holding the print list, a sheet
 * preview with paging, a paper choice and the print or PDF controls. Nearly every action posts to
 * the server through htmx with no swap. The list form is both the htmx target for edits and, on
 * native submit, the request that opens /sheet.pdf in a new tab. Script attributes tie the parts
 * together: a busy class, a stale or ready preview, a shared error banner, and a Ctrl/Cmd+P
 * shortcut that clicks whichever #print button is rendered.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Http.HttpResults;
using Tago.Core;

namespace Tago.Web.Views;
public class CreateTags : ComponentBase {
	[Parameter]
	public required ListView View { get; set; }

	[Parameter]
	public required ProductList Products { get; set; }

	[Parameter]
	public required Microsoft.AspNetCore.Antiforgery.AntiforgeryTokenSet Token { get; set; }

	[Parameter]
	public string Found { get; set; } = "";
	/// <summary>
	/// Element order and the sequence numbers fixed to each call must stay stable across renders;
	/// numbers inside the branches and the paper loop repeat, and the diff relies on that.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder __builder)
	{
		__builder.AddMarkupContent(0, "<!doctype html>\n");
		__builder.OpenElement(1, "html");
		__builder.AddAttribute(2, "lang", "en");
		__builder.OpenComponent<Head>(3);
		__builder.AddComponentParameter(4, "Title", "Create Tags");
		__builder.CloseComponent();
		__builder.AddMarkupContent(5, "\n");
		__builder.OpenElement(6, "body");
		// Ctrl+P or Cmd+P without Alt is taken from the browser and clicks #print, which exists in
		// both branches below; held-key repeats are ignored so one press prints once.
		__builder.AddAttribute(7, "hx-on:keydown", "if ((event.ctrlKey || event.metaKey) && !event.altKey && event.key.toLowerCase() === 'p') { event.preventDefault(); if (!event.repeat) htmx.find('#print').click() }");
		// Both a failed response and a failed send unhide the shared #trouble alert, whose OK
		// button hides it again.
		__builder.AddAttribute(8, "hx-on::response-error", "htmx.find('#trouble').hidden = false");
		__builder.AddAttribute(9, "hx-on::send-error", "htmx.find('#trouble').hidden = false");
		__builder.AddMarkupContent(10, "<p id=\"trouble\" role=\"alert\" hidden>\n  Something did not get through just now. If what you did is not on the page, do it again.\n  <button type=\"button\" class=\"quiet\" hx-on:click=\"this.parentElement.hidden = true\">OK</button></p>\n");
		__builder.OpenComponent<TopBar>(11);
		__builder.AddComponentParameter(12, "On", "Create Tags");
		// The antiforgery token is handed to the top bar only when printing is available.
		__builder.AddComponentParameter(13, "Report", View.Print == null ? null : Token);
		__builder.CloseComponent();
		__builder.AddMarkupContent(14, "\n");
		__builder.OpenElement(15, "main");
		// Any click inside main on an element with data-post posts its URL, sending its enclosing
		// form. event.detail is zero for keyboard activation, so only real clicks blur the button,
		// and only mouse clicks move focus back to the search box.
		__builder.AddAttribute(16, "hx-on:click", "const pressed = event.target.closest('[data-post]'); if (!pressed) return;\n                   htmx.ajax('POST', pressed.dataset.post, { source: pressed.closest('form'), swap: 'none' });\n                   if (event.detail) { pressed.blur(); if (event.pointerType === 'mouse') htmx.find('#search').focus({ preventScroll: true }) }");
		__builder.OpenElement(17, "section");
		__builder.AddAttribute(18, "class", "panel");
		__builder.AddAttribute(19, "id", "find");
		__builder.AddMarkupContent(20, "<div class=\"title\"><h2>Products</h2><a class=\"button quiet\" href=\"/product\">New product</a></div>\n    ");
		__builder.OpenElement(21, "form");
		__builder.AddAttribute(22, "id", "finder");
		__builder.AddAttribute(23, "novalidate");
		// Sends the list form's fields along with every request from the finder.
		__builder.AddAttribute(24, "hx-include", "#list");
		// Queues finder requests behind the list form's own, so adds and list edits reach the
		// server in order.
		__builder.AddAttribute(25, "hx-sync", "#list:queue all");
		__builder.AddAttribute(26, "hx-disinherit", "*");
		// Enter clears the box and fires input so the product list refreshes, then posts the typed
		// words to /list/add; an empty or blank entry posts nothing.
		__builder.AddAttribute(27, "hx-on:submit", "event.preventDefault(); const words = this.q.value.trim(); this.q.value = ''; htmx.trigger(this.q, 'input');\n                        if (words) htmx.ajax('POST', '/list/add?q=' + encodeURIComponent(words), { source: this, swap: 'none' })");
		// Searches 150 ms after the text changes and replaces #products; a newer search cancels
		// one still in flight.
		__builder.AddMarkupContent(28, "<input type=\"search\" name=\"q\" id=\"search\" placeholder=\"Search by name or code\" aria-label=\"Search products\" autofocus autocomplete=\"off\" hx-get=\"/products\" hx-trigger=\"input changed delay:150ms\" hx-target=\"#products\" hx-swap=\"outerHTML\" hx-sync=\"this:replace\">\n      ");
		__builder.OpenComponent<Said>(29);
		__builder.AddComponentParameter(30, "Id", "found");
		__builder.AddComponentParameter(31, "Class", "hint");
		__builder.AddComponentParameter(32, "Role", "status");
		__builder.AddComponentParameter(33, "Text", Found);
		__builder.CloseComponent();
		__builder.AddMarkupContent(34, "\n      ");
		__builder.OpenComponent<Products>(35);
		__builder.AddComponentParameter(36, "List", Products);
		__builder.CloseComponent();
		__builder.CloseElement();
		__builder.CloseElement();
		__builder.AddMarkupContent(37, "\n\n  ");
		__builder.OpenElement(38, "form");
		__builder.AddAttribute(39, "id", "list");
		__builder.AddAttribute(40, "method", "post");
		__builder.AddAttribute(41, "action", "/sheet.pdf");
		__builder.AddAttribute(42, "target", "_blank");
		__builder.AddAttribute(43, "novalidate");
		__builder.AddAttribute(44, "hx-post", "/list");
		// Each edit is posted to /list 100 ms after input, with every request queued rather than
		// dropped, and nothing is swapped from the reply.
		__builder.AddAttribute(45, "hx-trigger", "input delay:100ms");
		__builder.AddAttribute(46, "hx-swap", "none");
		__builder.AddAttribute(47, "hx-sync", "this:queue all");
		// Marks the preview stale at once, before the server has answered.
		__builder.AddAttribute(48, "hx-on:input", "htmx.find('#picture').classList.add('stale')");
		// A native submit, which opens the PDF in a new tab, goes through only while #picture
		// carries the ready class.
		__builder.AddAttribute(49, "hx-on:submit", "if (!htmx.find('#picture.ready')) event.preventDefault()");
		// A disabled first submit button stops Enter in a field from submitting the form natively.
		__builder.AddMarkupContent(50, "<button type=\"submit\" disabled hidden></button>\n    ");
		__builder.OpenElement(51, "input");
		__builder.AddAttribute(52, "type", "hidden");
		// The token field travels with both the htmx posts and the native PDF submit.
		__builder.AddAttribute(53, "name", Token.FormFieldName);
		__builder.AddAttribute(54, "value", Token.RequestToken);
		__builder.CloseElement();
		__builder.AddMarkupContent(55, "\n    ");
		__builder.OpenComponent<PrintList>(56);
		__builder.AddComponentParameter(57, "View", View);
		__builder.CloseComponent();
		__builder.AddMarkupContent(58, "\n\n    ");
		__builder.OpenElement(59, "section");
		__builder.AddAttribute(60, "class", "panel");
		__builder.AddAttribute(61, "id", "preview");
		__builder.OpenElement(62, "div");
		__builder.AddAttribute(63, "class", "title");
		__builder.OpenElement(64, "div");
		__builder.AddAttribute(65, "class", "pager");
		// Inside the list form, so paging posts the current list along with step -1 or, for the
		// next button, 1.
		__builder.AddMarkupContent(66, "<button type=\"button\" class=\"quiet\" id=\"prev\" aria-label=\"Previous sheet\" hx-post=\"/list?step=-1\">&lsaquo;</button>\n          ");
		__builder.OpenComponent<Said>(67);
		__builder.AddComponentParameter(68, "Id", "count");
		__builder.AddComponentParameter(69, "Text", View.Count);
		__builder.CloseComponent();
		__builder.AddMarkupContent(70, "\n          ");
		__builder.AddMarkupContent(71, "<button type=\"button\" class=\"quiet\" id=\"next\" aria-label=\"Next sheet\" hx-post=\"/list?step=1\">&rsaquo;</button>");
		__builder.CloseElement();
		// With printing available this is the only submit button that opens the PDF; otherwise the
		// bar's #print button does that job.
		if (View.Print != null)
		{
			__builder.AddMarkupContent(72, "<button type=\"submit\" class=\"quiet\" id=\"open\">Open PDF</button>");
		}
		__builder.CloseElement();
		__builder.AddMarkupContent(73, "\n      ");
		__builder.OpenComponent<Frame>(74);
		__builder.AddComponentParameter(75, "View", View);
		__builder.CloseComponent();
		__builder.AddMarkupContent(76, "\n      ");
		__builder.AddMarkupContent(77, "<p class=\"hint\">Sheet part used? Click the first free place on the sheet.</p>");
		__builder.CloseElement();
		__builder.AddMarkupContent(78, "\n\n    ");
		__builder.OpenElement(79, "div");
		__builder.AddAttribute(80, "class", "bar");
		// The request-issuing element is marked busy until its request ends; the print buttons'
		// trigger filter ignores clicks while it is set.
		__builder.AddAttribute(81, "hx-on::confirm", "event.target.classList.add('busy')");
		__builder.AddAttribute(82, "hx-on::after-request", "event.target.classList.remove('busy')");
		__builder.OpenElement(83, "label");
		__builder.AddAttribute(84, "class", "what");
		__builder.OpenElement(85, "strong");
		__builder.AddContent(86, View.Layout.Design.Name);
		__builder.CloseElement();
		__builder.AddMarkupContent(87, "\n        ");
		__builder.OpenElement(88, "select");
		__builder.AddAttribute(89, "name", "Paper");
		__builder.AddAttribute(90, "id", "paper");
		__builder.AddAttribute(91, "aria-label", "Paper");
		// Each option shows how many tags fit that paper, worked out from a fresh layout of the
		// current design on it; only the paper in use is selected.
		foreach (var paper in Paper.All)
		{
			__builder.OpenElement(92, "option");
			__builder.AddAttribute(93, "value", paper.Key);
			__builder.AddAttribute(94, "selected", paper == View.Layout.Paper);
			__builder.AddContent(95, paper.Name);
			__builder.AddContent(96, ", ");
			__builder.AddContent(97, new Layout(View.Layout.Design, paper).PerSheet);
			__builder.AddContent(98, " to a sheet");
			__builder.CloseElement();
		}
		__builder.CloseElement();
		__builder.CloseElement();
		if (View.Print == null)
		{
			__builder.AddMarkupContent(99, "<p class=\"hint\">This opens the print-ready PDF. One-click printing to the shop printer comes with the Windows app.</p>\n        ");
			__builder.AddMarkupContent(100, "<button type=\"submit\" id=\"print\">Open PDF</button>");
		}
		else
		{
			// With no printers found, both print buttons start disabled.
			var offline = View.Print.Printers.Count == 0;
			__builder.OpenComponent<PrinterList>(101);
			__builder.AddComponentParameter(102, "Print", View.Print);
			__builder.CloseComponent();
			__builder.AddMarkupContent(103, "\n        ");
			__builder.OpenElement(104, "button");
			__builder.AddAttribute(105, "type", "button");
			__builder.AddAttribute(106, "class", "quiet");
			__builder.AddAttribute(107, "id", "print-check");
			__builder.AddAttribute(108, "hx-post", "/print?check=true");
			// The busy check, the one-second throttle and disabling the button during the request
			// together keep repeated clicks from sending extra print jobs.
			__builder.AddAttribute(109, "hx-trigger", "click[!this.classList.contains('busy')] throttle:1s");
			__builder.AddAttribute(110, "hx-disabled-elt", "this");
			__builder.AddAttribute(111, "disabled", offline);
			__builder.AddAttribute(112, "title", "On a new printer, print the check sheet once and measure it with a ruler");
			__builder.AddContent(113, "Print the check sheet");
			__builder.CloseElement();
			__builder.AddMarkupContent(114, "\n        ");
			__builder.OpenComponent<Said>(115);
			__builder.AddComponentParameter(116, "Id", "printed");
			__builder.AddComponentParameter(117, "Class", "hint");
			__builder.AddComponentParameter(118, "Role", "status");
			__builder.AddComponentParameter(119, "Text", "");
			__builder.CloseComponent();
			__builder.AddMarkupContent(120, "\n        ");
			__builder.OpenElement(121, "button");
			__builder.AddAttribute(122, "type", "button");
			__builder.AddAttribute(123, "id", "print");
			__builder.AddAttribute(124, "hx-post", "/print");
			__builder.AddAttribute(125, "hx-trigger", "click[!this.classList.contains('busy')] throttle:1s");
			__builder.AddAttribute(126, "hx-disabled-elt", "this");
			__builder.AddAttribute(127, "disabled", offline);
			__builder.AddContent(128, "Print");
			__builder.CloseElement();
		}
		__builder.CloseElement();
		__builder.CloseElement();
		__builder.CloseElement();
		__builder.CloseElement();
		__builder.CloseElement();
	}
}
