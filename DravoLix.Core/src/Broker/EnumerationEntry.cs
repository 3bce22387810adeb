namespace DravoLix.Core.Resolution;

/// <summary>One display mode the broker's report lists among the enumerated resolutions or HDR modes.</summary>
public sealed record EnumerationEntry;
