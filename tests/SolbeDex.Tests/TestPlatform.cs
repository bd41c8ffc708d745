using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Maui.Storage;
using SolbeDex.App;
using SolbeDex.Core;
using SolbeDex.ScaleSimulator;
using Xunit;

// AppState is static and shared by every test, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolbeDex.Tests;

/// <summary>
/// What the phone's platform gives the app and plain net10.0 lacks: MAUI's Preferences get an
/// in-memory store through their internal SetDefault, before AppState first reads them.
/// </summary>
internal static class TestPlatform
{
    [ModuleInitializer]
    internal static void UseMemoryPreferences()
    {
        typeof(Preferences)
            .GetMethod("SetDefault", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [new MemoryPreferences()]);
    }

    private sealed class MemoryPreferences : IPreferences
    {
        private readonly Dictionary<(string?, string), object?> _values = [];

        public bool ContainsKey(string key, string? sharedName = null) => _values.ContainsKey((sharedName, key));

        public void Remove(string key, string? sharedName = null) => _values.Remove((sharedName, key));

        public void Clear(string? sharedName = null) => _values.Clear();

        public void Set<T>(string key, T value, string? sharedName = null) => _values[(sharedName, key)] = value;

        public T Get<T>(string key, T defaultValue, string? sharedName = null) =>
            _values.TryGetValue((sharedName, key), out var value) ? (T)value! : defaultValue;
    }
}

/// <summary>
/// A simulated scale with 2.5 kg on the platform and a monitor connected to it over the transport
/// the app picks for TCP, published as the main page publishes it.
/// </summary>
public abstract class ConnectedScaleTests : IAsyncLifetime
{
    protected SimulatedScale Scale { get; } = new();

    protected PollingMonitor Monitor { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        var port = Scale.Start(0);
        Scale.ApplyInput("2.5");
        Monitor = new PollingMonitor(AppState.CreateTransport());
        await Monitor.ConnectAsync("127.0.0.1", port);
        AppState.ActiveMonitor = Monitor;
    }

    public async Task DisposeAsync()
    {
        AppState.ActiveMonitor = null;
        await Monitor.DisposeAsync();
        Scale.Dispose();
    }
}
