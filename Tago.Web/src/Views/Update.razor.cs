/*
 * Renders the reply to every post of the list: out-of-band swaps only, which htmx puts in place
 * of the elements with the same ids, since the list posts swap nothing themselves. The whole
 * frame comes back when the page starts over, else only the picture; then the pager's line, and
 * what else the post changed.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Tago.Web.Views;

public class Update : ComponentBase
{
    [Parameter] public required ListView View { get; set; }

    /// <summary>The rows changed, so they are drawn again.</summary>
    [Parameter] public bool Rows { get; set; }

    /// <summary>What an add says beside the search box; null leaves that line as it is.</summary>
    [Parameter] public string? Found { get; set; }

    /// <summary>The add was refused, so Found is said as an error.</summary>
    [Parameter] public bool Refused { get; set; }

    /// <summary>The printer list is drawn again, as no printer it offered was chosen.</summary>
    [Parameter] public bool Printers { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (View.Restart)
        {
            builder.OpenComponent<Frame>(0);
            builder.AddComponentParameter(1, "View", View);
            builder.AddComponentParameter(2, "Swap", true);
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<Picture>(3);
            builder.AddComponentParameter(4, "View", View);
            builder.AddComponentParameter(5, "Swap", true);
            builder.CloseComponent();
        }
        AddSaid(builder, 6, "count", null, null, View.Count);
        if (Rows)
        {
            builder.OpenComponent<PrintList>(7);
            builder.AddComponentParameter(8, "View", View);
            builder.AddComponentParameter(9, "Swap", true);
            builder.CloseComponent();
        }
        if (Found is not null)
        {
            AddSaid(builder, 10, "found", Refused ? "err" : "hint", "status", Found);
        }
        if (View.Print is { } print)
        {
            // Only a print says something, so the line stays until the next print.
            if (print.Said.Length > 0)
            {
                AddSaid(builder, 11, "printed", print.Failed ? "err" : "hint", "status", print.Said);
            }
            if (Printers)
            {
                builder.OpenComponent<PrinterList>(12);
                builder.AddComponentParameter(13, "Print", print);
                builder.AddComponentParameter(14, "Swap", true);
                builder.CloseComponent();
            }
        }
    }

    /// <summary>A line that replaces the page's line with the same id.</summary>
    private static void AddSaid(RenderTreeBuilder builder, int sequence, string id, string? cls, string? role, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<Said>(0);
        builder.AddComponentParameter(1, "Id", id);
        builder.AddComponentParameter(2, "Class", cls);
        builder.AddComponentParameter(3, "Role", role);
        builder.AddComponentParameter(4, "Text", text);
        builder.AddComponentParameter(5, "Swap", true);
        builder.CloseComponent();
        builder.CloseRegion();
    }
}
