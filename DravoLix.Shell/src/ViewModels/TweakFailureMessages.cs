using DravoLix.Core.TweakEngine;

namespace DravoLix.Shell.ViewModels
{
    /// <summary>
    /// Turns a <see cref="TweakFailureReason"/> into warm, plain-English text for the UI.
    /// </summary>
    /// <remarks>
    /// The enum says <i>what kind</i> of failure it was; this wording is what a non-technical person
    /// actually reads, so keep it free of HRESULTs, enum names and stack traces.</remarks>
    public static class TweakFailureMessages
    {
        /// <summary>The message for a failed apply or revert.</summary>
        public static string For(TweakFailureReason reason)
        {
            // Any reason without its own arm, including values added to the enum later or
            // out-of-range casts, falls to the general message, so this never throws. Each arm
            // returns fixed text, with no details of the failure.
            return reason switch
            {
                TweakFailureReason.NotElevated => "This change affects all users, so Windows needs administrator rights. Restart as administrator to apply it.",
                TweakFailureReason.Denied => "Windows refused this change. It may be managed by your organisation or blocked by security software.",
                TweakFailureReason.ProtectedByWindows => "Windows protects this setting from other apps. Change it in Windows Settings instead.",
                TweakFailureReason.ManualFixRequired => "Windows needs you to make this change yourself in Windows Settings. Nothing was changed.",
                TweakFailureReason.Canceled => "Cancelled — nothing was changed.",
                _ => "Something went wrong and nothing was changed. The details are in the DravoLix log file.",
            };
        }
    }
}
