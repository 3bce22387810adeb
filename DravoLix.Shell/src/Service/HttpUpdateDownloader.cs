using DravoLix.Core.Updates;

namespace DravoLix.Shell.Service;

/// <summary>
/// Downloads the update package for <see cref="UpdateStager"/>, streaming it to disk and stopping as
/// soon as it passes the size cap. Returns null when the file was written, else the failure code.
/// </summary>
internal sealed class HttpUpdateDownloader : IUpdateDownloader
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    public async Task<string> DownloadAsync(string url, string destinationPath, long maxBytes, CancellationToken ct)
    {
        try
        {
            using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return UpdateFailureCodes.DownloadFailed;
            if (response.Content.Headers.ContentLength > maxBytes)
                return UpdateFailureCodes.TooLarge;

            await using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using var target = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None);
            var buffer = new byte[81920];
            long total = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                // A missing or false length header is caught here, while the bytes arrive.
                total += read;
                if (total > maxBytes)
                    return UpdateFailureCodes.TooLarge;
                await target.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            }
            return null!;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            return UpdateFailureCodes.DownloadFailed;
        }
    }
}
