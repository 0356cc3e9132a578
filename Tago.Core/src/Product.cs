/*
 * A product the shop sells, its fields kept as text as they were typed or read from the
 * catalogue, in the order Catalogue.Load and Store read them. The tag rules in Tags say what each
 * field must hold; Problems applies them to a product being saved.
 */
namespace Tago.Core;

/// <summary>A product of the shop's list, as written.</summary>
public sealed record Product(string Code, string Name, string Unit, string Price, string Was, string Origin,
    string Loc, string Dept, string Category)
{
    /// <summary>The product as typed, without the spaces around each field.</summary>
    public Product Tidied() => new(Code.Trim(), Name.Trim(), Unit.Trim(), Price.Trim(), Was.Trim(), Origin.Trim(),
        Loc.Trim(), Dept.Trim(), Category.Trim());

    /// <summary>What keeps the product from being saved, keyed by the lower-cased field name. A
    /// code is needed, as the product is found by it; an empty name is not a problem.</summary>
    public IReadOnlyList<FieldError> Problems()
    {
        var problems = Tags.Problems(Code, Unit, Price, Was);
        if (Code.Length == 0) problems.Insert(0, new FieldError("code", "Enter a code"));
        return problems;
    }

    /// <summary>The product as a new row of a print list: one copy, no key yet.</summary>
    public Row ToRow() => new()
    {
        Code = Code, Name = Name, Unit = Unit, Price = Price, Was = Was, Origin = Origin, Loc = Loc, Dept = Dept,
    };
}
