/*
 * Shows the tweak engine's transaction history as a bindable list and lets the user revert one
 * transaction or all of them. Each navigation rebuilds the list from the engine's History. Each
 * revert awaits the engine, shows its Detail text, then rebuilds the list.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DravoLix.Core.TweakEngine;

namespace DravoLix.Shell.ViewModels;

public sealed partial class HistoryViewModel : ObservableObject, INavigationAware
{
    private readonly ITweakEngine _engine;

    public ObservableCollection<TransactionViewModel> Transactions { get; } = new();

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    public HistoryViewModel(ITweakEngine engine)
    {
        _engine = engine;
    }

    public void OnNavigatedTo() => Refresh();

    private void Refresh()
    {
        Transactions.Clear();
        foreach (var tx in _engine.History)
            Transactions.Add(new TransactionViewModel(tx));
        // Revert-all's enabled state is read from the rebuilt list, so it must be re-queried after
        // every rebuild.
        RevertAllCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private async Task RevertOneAsync(TransactionViewModel? item)
    {
        // A null parameter does nothing.
        if (item is null) return;
        item.IsReverting = true;
        IsBusy = true;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the status and collection
            // updates after the await run there.
            var result = await _engine.RevertTransactionAsync(item.Id).ConfigureAwait(true);
            StatusMessage = result.Detail;
            Refresh();
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanRevertAll))]
    private async Task RevertAllAsync()
    {
        IsBusy = true;
        try
        {
            var result = await _engine.RevertAllAsync().ConfigureAwait(true);
            StatusMessage = result.Detail;
            Refresh();
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// An empty history, or one with no committed transaction, disables revert-all.
    /// </summary>
    private bool CanRevertAll() => Transactions.Any(t => t.IsCommitted);
}
