using Microsoft.Extensions.Hosting;
using DravoLix.Core.Platform;

namespace DravoLix.Shell.Service;

/// <summary>
/// Finalises the service's run record: when the host is told to stop, the end is written at once,
/// before the service control manager's stop timeout can end the process with nothing recorded.
/// The entry point began the record; a crash recorded first stays, as the journal keeps the first end.
/// </summary>
internal sealed class ServiceRunRecorder : IHostedService
{
    private readonly RunJournal _journal;

    public ServiceRunRecorder(RunJournal journal)
    {
        _journal = journal ?? throw new ArgumentNullException(nameof(journal));
    }

    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _journal.MarkEnded("service_stopped", DateTimeOffset.UtcNow);
        return Task.CompletedTask;
    }
}
