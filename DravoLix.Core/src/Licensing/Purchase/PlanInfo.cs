namespace DravoLix.Core.Licensing.Purchase;

/// One buyable plan. Price is kept as text.
public sealed record PlanInfo(string Id, string Name, string Price, string Currency, string Unit, bool Renews)
{
    /// "Community: $6.00/mo" on the rows the window draws. The $ is this client's own sign, and only for USD.
    public string RowText => $"{Name}: {(Currency == "USD" ? "$" : Currency + " ")}{Price}{Unit}";
}

/// The offered plans and the checkout the buyer picks one on, as one record.
public sealed record PlansDocument(IReadOnlyList<PlanInfo> Plans, string BuyUrl);

/// The catalog handed to the window, plus where it came from.
public sealed record PlansLoadResult(PlansDocument Document, PlansSource Source);
