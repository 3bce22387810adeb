namespace DravoLix.Core.Resolution;

/// <summary>One stretch-scaling probe in the broker's report.</summary>
public sealed record StretchProbe;
