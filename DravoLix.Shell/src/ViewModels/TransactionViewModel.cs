using CommunityToolkit.Mvvm.ComponentModel;
using DravoLix.Core.TweakEngine;

namespace DravoLix.Shell.ViewModels;

/// <summary>
/// One listed transaction, with an IsReverting flag so only the transaction actually being
/// reverted shows a busy state.
/// </summary>
public sealed partial class TransactionViewModel : ObservableObject
{
    public TransactionViewModel(ITweakTransaction transaction) => Transaction = transaction;
    public ITweakTransaction Transaction { get; }
    /// <summary>
    /// These read the live transaction but raise no change notifications.
    /// </summary>
    public string Id => Transaction.Id;
    public DateTimeOffset StartedAtUtc => Transaction.StartedAtUtc;
    /// <summary>
    /// Comma-separated tweak IDs; an empty list gives an empty string.
    /// </summary>
    public string TweakList => string.Join(", ", Transaction.TweakIds);
    public bool IsCommitted => Transaction.IsCommitted;
    /// <summary>
    /// Failed and reverted transactions share one text and can't be told apart here.
    /// </summary>
    public string StatusText => IsCommitted ? "Applied" : "Not applied (failed or reverted)";

    [ObservableProperty]
    private bool _isReverting;
}
