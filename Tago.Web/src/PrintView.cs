namespace Tago.Web;

/// <summary>What the page shows of the program's printer choice: the printers
/// known for the pick list, the chosen one ("" means none chosen), what the last
/// test print said, and whether it failed.</summary>
public sealed record PrintView(IReadOnlyList<string> Printers, string Chosen, string Said = "", bool Failed = false);
