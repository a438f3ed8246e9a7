using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using SmartTerminal;
using SmartTerminal.Models;

[assembly: AvaloniaTestApplication(typeof(SmartTerminal.Tests.TestEnvironment))]
// The tests share one SSH server and pick free ports, so they run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SmartTerminal.Tests;

/// <summary>
/// The program's own App on Avalonia's headless platform, and the local services that
/// scripts/services.sh starts (SSH server, docker and LLM stand-ins), read from the same settings.
/// </summary>
public static class TestEnvironment
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    private static string Setting(string name, string fallback) =>
        Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value : fallback;

    public static string SshHost => Setting("SMARTTERM_SSH_HOST", "127.0.0.1");

    public static string LlmAddress => $"http://{SshHost}:{Setting("SMARTTERM_LLM_PORT", "11435")}";

    public static ConnectionProfile SshProfile(string? password = null) => new()
    {
        Id = 1,
        Name = "test server",
        Host = SshHost,
        Port = int.Parse(Setting("SMARTTERM_SSH_PORT", "2222")),
        Username = Setting("SMARTTERM_SSH_USER", "smartterm"),
        Password = password ?? Setting("SMARTTERM_SSH_PASSWORD", "smartterm-pass")
    };

    /// <summary>
    /// A new database file with the tables that the program's start creates.
    /// </summary>
    public static string NewDatabase()
    {
        var path = Path.Combine(Path.GetTempPath(), $"smartterminal-test-{Guid.NewGuid():N}.db");
        App.InitializeDatabase(path);
        return path;
    }

    /// <summary>
    /// Runs the UI dispatcher until the condition holds, failing after the timeout.
    /// </summary>
    public static async Task WaitUntilAsync(Func<bool> condition, int seconds = 15)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
            {
                throw new TimeoutException("The condition did not hold in time.");
            }

            Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }
    }

    public static int FreePort()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
