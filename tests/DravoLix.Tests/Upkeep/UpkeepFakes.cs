/*
 * Test doubles for the upkeep tests: a reflection proxy that answers any interface from a table of
 * named lambdas, a temp directory standing in for every app path, and fakes for HTTP, the machine
 * readers and the watchdog. The fakes read their settable properties on each call, so a test can
 * change one between calls and the next call sees the new value.
 */
using System.Reflection;
using DravoLix.Core.GameLayer;
using DravoLix.Core.Platform;
using DravoLix.Core.Upkeep;
using DravoLix.Core.Watchdog;

namespace DravoLix.Tests.Upkeep;

/// <summary>
/// Answers an interface by method name, defaults elsewhere: for the wide interfaces of other
/// areas (catalog, licence, tweaks, history) of which these tests use one or two members.
/// </summary>
public class Stub<T> : DispatchProxy where T : class
{
    /// <summary>
    /// Keyed by method name only, so all overloads of one name share a single answer.
    /// </summary>
    private Dictionary<string, Func<object?[]?, object?>> _answers = new();

    public static T With(params (string Method, Func<object?[]?, object?> Answer)[] answers)
    {
        // DispatchProxy builds a generated instance that implements T, and the cast through object
        // reaches its answer table; ToDictionary throws if two answers name the same method.
        var proxy = Create<T, Stub<T>>();
        ((Stub<T>)(object)proxy)._answers = answers.ToDictionary(a => a.Method, a => a.Answer);
        return proxy;
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        if (method is null) return null;
        if (_answers.TryGetValue(method.Name, out var answer)) return answer(args);
        var type = method.ReturnType;
        // A member with no answer returns a zero-filled instance for a value-type return, and null
        // for any other return type, void included.
        return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
    }
}

public sealed class TempPaths : IAppPaths, IDisposable
{
    /// <summary>
    /// Each instance makes its own uniquely named temp directory, and every path below resolves to
    /// it, so one recursive delete in Dispose removes all files written there.
    /// </summary>
    public TempPaths() => DataDirectory = Directory.CreateTempSubdirectory("dravolix-upkeep-").FullName;
    public string InstallDirectory => DataDirectory;
    public string DataDirectory { get; }
    public string MachineDataDirectory => DataDirectory;
    public string LogFilePath => Path.Combine(DataDirectory, "log.txt");
    public string RestorePointDirectory => DataDirectory;
    public string GetModuleDataDirectory(string moduleId) => DataDirectory;
    public void EnsureDataDirectories() { }
    public void Dispose() => Directory.Delete(DataDirectory, recursive: true);
}

public sealed class FakeHttp : IHttpTransport
{
    /// <summary>
    /// Called on every GetAsync, so reassigning it changes later responses; until then every
    /// request fails with status 0.
    /// </summary>
    public Func<string, HttpTransportResponse> Get { get; set; } = _ => HttpTransportResponse.Failure(0);
    public Task<HttpTransportResponse> PostJsonAsync(string url, string json, CancellationToken ct) => Task.FromResult(HttpTransportResponse.Failure(0));
    public Task<HttpTransportResponse> GetAsync(string url, CancellationToken ct) => Task.FromResult(Get(url));
    public static HttpTransportResponse Ok(string body) => new() { IsSuccess = true, StatusCode = 200, Body = body };
}

/// <summary>The three machine readers, each answering what the test sets (or throwing).</summary>
public sealed class FakeMachine : IWindowsBuildReader, IGpuDriverReader, IGameVersionReader
{
    public WindowsBuild Build { get; set; } = new("26100", 1000, "24H2");
    public IReadOnlyList<GpuDriverState> Gpus { get; set; } = new[] { new GpuDriverState("nvidia", "RTX 4070", "32.0.15.5186", "551.86") };
    public IReadOnlyList<GameVersionState> Games { get; set; } = Array.Empty<GameVersionState>();
    public bool GpuReadThrows { get; set; }

    /// <summary>
    /// The two parameterless Read methods differ only in return type, so they must be implemented
    /// explicitly and are reached through their interfaces.
    /// </summary>
    WindowsBuild IWindowsBuildReader.Read() => Build;
    IReadOnlyList<GpuDriverState> IGpuDriverReader.Read() => GpuReadThrows ? throw new IOException("wmi") : Gpus;
    /// <summary>
    /// Ignores the games and time it is given and returns whatever Games holds.
    /// </summary>
    public IReadOnlyList<GameVersionState> Read(IReadOnlyList<CatalogGame> games, DateTimeOffset now) => Games;
}

public sealed class FakeWatchdog : IUpkeepWatchdogBridge
{
    public List<WatchdogDriftRecord> Outstanding { get; } = new();
    public Task<string> RunNowAsync(CancellationToken ct) => Task.FromResult("ran");
    public Task<IReadOnlyList<WatchdogEvent>> CollectRecentAsync(CancellationToken ct) => Task.FromResult<IReadOnlyList<WatchdogEvent>>(Array.Empty<WatchdogEvent>());
    /// <summary>
    /// Hands back the Outstanding list itself, so entries a test adds are what callers receive.
    /// </summary>
    public Task<IReadOnlyList<WatchdogDriftRecord>> OutstandingAsync(CancellationToken ct) => Task.FromResult<IReadOnlyList<WatchdogDriftRecord>>(Outstanding);
}

public static class Games
{
    /// <summary>
    /// The path is the exe under a fixed games folder; the fourth argument stays at its default and
    /// both flags are false.
    /// </summary>
    public static CatalogGame Game(string exe, string name, DateTimeOffset? played, string? knownId = null) =>
        new(exe, name, knownId, default, @"C:\Games\" + exe, played, false, false);
}
