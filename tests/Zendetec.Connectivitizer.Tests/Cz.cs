using System.Diagnostics;

namespace Zendetec.Connectivitizer.Tests;

/// <summary>Runs the built cz as a user does, with its own state directory.</summary>
public sealed class Cz(string? home = null)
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

    /// <summary>Starts a command that keeps running (an agent, a connection); killed on dispose.</summary>
    public Running Start(params string[] args) => StartProgram("cz.dll", args, []);

    /// <summary>Starts this device's agent and waits until it has registered with the platform.</summary>
    public async Task<Running> AgentAsync(params string[] options)
    {
        var agent = Start(["agent", "run", .. options]);
        await agent.WaitForAsync("registered with the platform");
        return agent;
    }

    /// <summary>Starts another program of the build with this state directory and more environment.</summary>
    public Running StartProgram(string program, string[] args, Dictionary<string, string> environment)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program));
        foreach (var arg in args)
            start.ArgumentList.Add(arg);
        start.Environment["CONNECTIVITIZER_HOME"] = Home;
        foreach (var (name, value) in environment)
            start.Environment[name] = value;
        return new Running(Process.Start(start)!);
    }

    public sealed class Running : IDisposable
    {
        private readonly Process _process;
        private readonly List<string> _lines = [];
        private readonly SemaphoreSlim _printed = new(0);

        public Running(Process process)
        {
            _process = process;
            process.OutputDataReceived += (_, e) => Add(e.Data);
            process.ErrorDataReceived += (_, e) => Add(e.Data);
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public string Output
        {
            get { lock (_lines) return string.Join('\n', _lines); }
        }

        /// <summary>Waits until a printed line contains the text (the given number of times), and returns that line.</summary>
        public async Task<string> WaitForAsync(string text, int seconds = 30, int times = 1)
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
            while (true)
            {
                lock (_lines)
                {
                    if (_lines.Where(line => line.Contains(text, StringComparison.Ordinal)).Skip(times - 1).FirstOrDefault() is { } line)
                        return line;
                }
                try
                {
                    // A program that ended prints nothing more; its last lines are in by then.
                    if (!_process.HasExited)
                        await _printed.WaitAsync(timeout.Token);
                    else if (!await _printed.WaitAsync(TimeSpan.FromSeconds(1), timeout.Token))
                        throw new OperationCanceledException();
                }
                catch (OperationCanceledException)
                {
                    throw new TimeoutException($"'{text}' was not printed within {seconds} s. Printed:\n{Output}");
                }
            }
        }

        public async Task<int> ExitAsync(int seconds = 30)
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
            await _process.WaitForExitAsync(timeout.Token);
            return _process.ExitCode;
        }

        private void Add(string? line)
        {
            if (line is null)
                return;
            lock (_lines) _lines.Add(line);
            _printed.Release();
        }

        public void Dispose()
        {
            if (!_process.HasExited)
                _process.Kill(entireProcessTree: true);
            _process.Dispose();
        }
    }

    /// <summary>Runs a command that has to succeed and returns what it printed.</summary>
    public async Task<string> OkAsync(params string[] args)
    {
        var result = await RunAsync(args);
        Assert.True(result.Exit == 0, $"cz {string.Join(' ', args)} exited {result.Exit}: {result.Error}");
        return result.Out;
    }
}
