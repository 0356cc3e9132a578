namespace Tago.Web;

using Tago.Core;

/// <summary>What the page shows of the product listing: the products shown,
/// the listing's total size, and whether a search was made.</summary>
public sealed record ProductList(IReadOnlyList<Product> Shown, int Total, bool Searched);
