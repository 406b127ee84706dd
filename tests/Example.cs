/*
 * Runs the example program as separate dotnet processes for the tests. Each Example starts
 * example.dll with server or client arguments, stores every stdout and stderr line with a
 * timestamp from one shared clock, and lets a test type commands on stdin. Server returns only
 * after the listening line, so clients started next can connect, and Session runs a whole join,
 * spawn and quit cycle. Seen polls the stored lines, so tests can compare times of lines from
 * different processes. Dispose kills a process still running, so a failed assertion leaves no
 * example behind.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xunit.Sdk;

namespace ReefCharacters.Tests;

// A run of the example (server or client) as its own process, with its output lines and the
// seconds at which each was seen.
sealed class Example : IDisposable
{
    /// <summary>
    /// Static, so At values from every Example share one time base and can be subtracted across
    /// processes.
    /// </summary>
    static readonly Stopwatch clock = Stopwatch.StartNew();
    readonly Process process;
    /// <summary>
    /// Written from the process's reader threads and read from the test thread, so every access
    /// locks this list.
    /// </summary>
    readonly List<(double At, string Line)> lines = new();

    Example(params string[] args)
    {
        var info = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // The example assembly is looked up next to the test assembly in the output folder.
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "example.dll"));
        foreach (string arg in args)
            info.ArgumentList.Add(arg);
        process = Process.Start(info)!;
        // Both streams feed the one list, so a wait matches text whichever stream wrote it; a null
        // Data marks the end of a stream and is dropped.
        DataReceivedEventHandler add = (_, e) =>
        {
            if (e.Data != null)
                lock (lines) lines.Add((clock.Elapsed.TotalSeconds, e.Data));
        };
        process.OutputDataReceived += add;
        process.ErrorDataReceived += add;
        // Asynchronous reading starts only after both handlers are attached, so no early line is
        // missed.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    /// <summary>
    /// CreateTempSubdirectory makes a new, uniquely named folder under the temp path with this
    /// prefix.
    /// </summary>
    public static string NewFolder() => Directory.CreateTempSubdirectory("reef").FullName;

    // A game folder with the plugin's config file.
    public static string NewFolder(string config)
    {
        string dir = NewFolder();
        Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "reef.characters.cfg"), config);
        return dir;
    }

    public static int FreePort()
    {
        // Port 0 lets the operating system pick an unused port, read once the listener has started
        // and freed again so the example can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static Example Server(string dir, int port)
    {
        var server = new Example("server", "--dir", dir, "--port", port.ToString());
        // Returning only after this line means a client started next finds the server's port open.
        server.WaitFor("server listening");
        return server;
    }

    public static Example Client(string dir, int port, string character, string steam = "765") =>
        new Example("client", "--dir", dir, "--port", port.ToString(), "--steam", steam, "--character", character);

    // A client that joins, spawns and quits, so its character is stored on the server.
    public static void Session(string dir, int port, string character, params string[] commands)
    {
        // The using block kills the client through Dispose if a wait below throws.
        using var client = Client(dir, port, character);
        client.WaitFor("spawned");
        // quit is always sent last, after any given commands.
        client.Send(commands.Append("quit").ToArray());
        client.Exit();
    }

    public string Output
    {
        get { lock (lines) return string.Join("\n", lines.Select(l => l.Line)); }
    }

    // The n-th line holding text and when it was seen, waiting for it up to the given seconds.
    public (double At, string Line) Seen(string text, int n = 1, double seconds = 30)
    {
        var waited = Stopwatch.StartNew();
        while (true)
        {
            lock (lines)
            {
                // Skip(n - 1) picks the n-th match counting from 1; found stays empty until that
                // many matching lines have arrived.
                var found = lines.Where(l => l.Line.Contains(text)).Skip(n - 1).ToList();
                if (found.Count > 0)
                    return found[0];
            }
            // The timeout is checked after a search, so a line already present is returned even
            // with seconds 0; the failure message carries all output so far.
            if (waited.Elapsed.TotalSeconds > seconds)
                throw new XunitException($"no line {n} with '{text}' in:\n{Output}");
            Thread.Sleep(20);
        }
    }

    public string WaitFor(string text, int n = 1, double seconds = 30) => Seen(text, n, seconds).Line;

    // The byte count in a line such as "pushed 45 B of ...".
    public static int Bytes(string line) => int.Parse(Regex.Match(line, @"(\d+) B\b").Groups[1].Value);

    public void Send(params string[] commands)
    {
        foreach (string command in commands)
            process.StandardInput.WriteLine(command);
    }

    public string Exit(double seconds = 30)
    {
        if (!process.WaitForExit(TimeSpan.FromSeconds(seconds)))
            throw new XunitException("still running:\n" + Output);
        // The parameterless WaitForExit also waits for the redirected streams to reach their end,
        // so Output then holds the last lines.
        process.WaitForExit();
        return Output;
    }

    public void Dispose()
    {
        // Kill(true) also ends any child processes of the example.
        if (!process.HasExited)
            process.Kill(true);
        process.Dispose();
    }
}
