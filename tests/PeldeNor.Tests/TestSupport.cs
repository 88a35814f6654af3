using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Xunit;

namespace PeldeNor.Tests;

internal static class TestEnvironment
{
    /// <summary>Everything the program writes goes under a temporary data folder.</summary>
    [ModuleInitializer]
    internal static void Init()
    {
        var root = Path.Combine(Path.GetTempPath(), "peldenor-tests-" + Environment.ProcessId);
        Directory.CreateDirectory(root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
    }

    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "peldenor-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static string NewPhone() => "139" + Random.Shared.Next(10_000_000, 99_999_999);
}

/// <summary>The backend stand-in of stubs/Backend, started on a free 127.0.0.1 port.</summary>
public sealed class BackendFixture : IDisposable
{
    private readonly Process _process;
    private readonly List<string> _output = new();

    public string BaseUrl { get; }
    public HttpClient Http { get; } = new();

    public BackendFixture()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        BaseUrl = $"http://127.0.0.1:{port}";

        var dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir)!;
        var dll = Path.Combine(dir, "stubs", "Backend", "bin", "Debug", "net10.0", "Backend.dll");
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var arg in new[] { dll, "--urls", BaseUrl, "--min-version", "0.0.1", "--latest-version", "0.0.2" }) start.ArgumentList.Add(arg);
        _process = Process.Start(start)!;
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_output) _output.Add(e.Data); };
        _process.BeginOutputReadLine();
        for (var i = 0; i < 100; i++)
        {
            try
            {
                if (Http.GetAsync(BaseUrl + "/v1/app-version-check").Result.IsSuccessStatusCode) return;
            }
            catch (AggregateException) { }
            Thread.Sleep(100);
        }
        throw new InvalidOperationException("backend stand-in did not start");
    }

    /// <summary>The last verification code the stand-in printed for the phone and purpose.</summary>
    public string CodeFor(string phone, string purpose)
    {
        lock (_output)
        {
            var line = _output.Last(l => l.StartsWith($"verification code for {phone} ({purpose}):"));
            return Regex.Match(line, @"(\d{6})$").Value;
        }
    }

    public void Dispose()
    {
        _process.Kill(true);
        _process.Dispose();
    }
}

[CollectionDefinition("backend")]
public sealed class BackendCollection : ICollectionFixture<BackendFixture>;
