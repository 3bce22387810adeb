using DravoLix.Core.TweakEngine;

namespace DravoLix.Modules.Tune.Tweaks.Windows;

/// <summary>Base for the detect-only Windows tweaks; fixes the category to <see cref="TweakCategory.Windows"/>.</summary>
public abstract class WindowsDetectOnlyTweakBase : DetectOnlyTweakBase
{
    /// <summary>Creates a detect-only tweak in the Windows category.</summary>
    protected WindowsDetectOnlyTweakBase(string id, string name, TweakRisk risk, string explanation, string articleUrl)
        : base(id, name, TweakCategory.Windows, risk, explanation, articleUrl)
    {
    }
}
