namespace DravoLix.Core.TweakEngine
{
    /// <summary>
    /// Immutable definition of a system tweak expressed purely as one registry value
    /// (<c>{Key, ValueName, ValueData}</c>), generalized to any registry value kind.
    ///
    /// The only class that applies a definition is <see cref="RegistryTweakBase"/>, which rejects
    /// <see cref="TweakCategory.DetectOnly"/> definitions on construction.
    /// </summary>
    public sealed record RegistryTweakDefinition(
        string Id,
        string Name,
        TweakCategory Category,
        TweakRisk Risk,
        string Explanation,
        string ArticleUrl,
        TweakRegistryHive Hive,
        string SubKeyPath,
        string ValueName,
        object DesiredValue,
        TweakRegistryValueKind DesiredKind);
}
