using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using MyStopService;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MyStop.Tests;

/// <summary>The service stand-in, started in this test run on a free loopback port.</summary>
public sealed class Service : IAsyncDisposable
{
    readonly WebApplication app;

    public Service(params string[] args)
    {
        app = ServiceHost.Create(["--urls", "http://127.0.0.1:0", .. args], Path.Combine(AppContext.BaseDirectory, "data.json"));
        app.StartAsync().GetAwaiter().GetResult();
        Url = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
    }

    public string Url { get; }

    public Store Store => app.Services.GetRequiredService<Store>();

    public async ValueTask DisposeAsync() => await app.DisposeAsync();
}

/// <summary>A phone: the app on the phone stand-in, with its own device folder.</summary>
public sealed class Phone(Service service, bool offline = false)
{
    /// <summary>The phone stand-in as its own build left it, beside this test build.</summary>
    static readonly string DeviceProgram = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..",
        "stubs", "Device", "bin", new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)).Parent!.Name, "net10.0", "MyStop.Device.dll"));

    public string Folder { get; } = Directory.CreateTempSubdirectory("mystop-phone").FullName;

    /// <summary>Starts the app, types the commands and returns all the phone printed.</summary>
    public Screen Run(params string[] commands) => Run(commands.Cast<object>());

    /// <summary>
    /// As Run, where a step may also be an action, done once every command before it has finished.
    /// </summary>
    public Screen Run(IEnumerable<object> steps)
    {
        var start = new ProcessStartInfo("dotnet", [DeviceProgram])
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.Environment["MYSTOP_DIRECTORY_URL"] = service.Url + "/api/";
        start.Environment["MYSTOP_DEVICE_DATA"] = Folder;
        start.Environment["MYSTOP_OFFLINE"] = offline ? "1" : "0";
        var output = new System.Text.StringBuilder();
        using var process = new Process { StartInfo = start };
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        var shows = 0;
        foreach (var step in steps.Append("quit"))
        {
            if (step is Action action)
            {
                // "show" starts only once the commands before it are done.
                process.StandardInput.WriteLine("show");
                shows++;
                SpinWait.SpinUntil(() => { lock (output) return Regex.Count(output.ToString(), "^> show$", RegexOptions.Multiline) >= shows || process.HasExited; }, TimeSpan.FromMinutes(2));
                action();
            }
            else
            {
                process.StandardInput.WriteLine(step);
            }
        }
        process.StandardInput.Close();
        if (!process.WaitForExit(TimeSpan.FromMinutes(3)))
        {
            process.Kill(true);
        }
        process.WaitForExit();
        lock (output) return new Screen(output.ToString().Replace("\r\n", "\n"));
    }
}

/// <summary>What the phone printed, with each command's part.</summary>
public sealed class Screen(string text)
{
    public string Text { get; } = text;

    /// <summary>What the phone printed before the first command.</summary>
    public string AtStart => Text[..Math.Max(0, Text.IndexOf("\n> ", StringComparison.Ordinal))];

    /// <summary>What the phone printed after this command (its nth use), up to the next command.</summary>
    public string After(string command, int occurrence = 1)
    {
        var start = -1;
        for (var i = 0; i < occurrence; i++)
        {
            start = Text.IndexOf("> " + command + "\n", start + 1, StringComparison.Ordinal);
            Assert.True(start >= 0, "no command " + command + " in:\n" + Text);
        }
        var end = Text.IndexOf("\n> ", start + 2, StringComparison.Ordinal);
        return end < 0 ? Text[start..] : Text[start..end];
    }

    public override string ToString() => Text;
}
