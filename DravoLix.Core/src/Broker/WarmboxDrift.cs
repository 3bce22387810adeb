namespace DravoLix.Core.Drift;

/// <summary>The drift part of the broker's report.</summary>
public sealed record WarmboxDrift;
