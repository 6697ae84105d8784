using System.Diagnostics;

namespace Zendetec.Connectivitizer.Tests;

/// <summary>Runs the built cz as a user does, with its own state directory.</summary>
internal sealed class Cz(string? home = null)
{
    public string Home { get; } = home ?? Directory.CreateTempSubdirectory("cz-").FullName;

    public sealed record Result(int Exit, string Out, string Error);

    public async Task<Result> RunAsync(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "cz.dll"));
        foreach (var arg in args)
            start.ArgumentList.Add(arg);
        start.Environment["CONNECTIVITIZER_HOME"] = Home;
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        await process.WaitForExitAsync(timeout.Token);
        return new Result(process.ExitCode, await output, await error);
    }

    /// <summary>Runs a command that has to succeed and returns what it printed.</summary>
    public async Task<string> OkAsync(params string[] args)
    {
        var result = await RunAsync(args);
        Assert.True(result.Exit == 0, $"cz {string.Join(' ', args)} exited {result.Exit}: {result.Error}");
        return result.Out;
    }
}
