namespace DravoLix.Core.Resolution;

/// <summary>One display path the broker's report resolved.</summary>
public sealed record ResolvedPathResult;
