// Starts the example as a player would (its own process and folder) and reads what it prints.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GolfCart.Tests;

internal sealed class Peer : IDisposable
{
    private readonly Process _process;
    private readonly List<string> _lines = new();
    private int _read;
    public readonly string Dir;
    public const string Config = "BepInEx/config/zenlebex.lethalcompany.golfcart.cfg";

    public Peer(string dir, params string[] args)
    {
        Dir = dir;
        Directory.CreateDirectory(dir);
        var start = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = dir, UseShellExecute = false,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "example.dll"));
        foreach (string a in args) start.ArgumentList.Add(a);
        _process = Process.Start(start)!;
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
        _process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_lines) _lines.Add("ERR " + e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        WaitFor("READY");
        // What came before READY (a joining player's first settings, say) is still there to wait for.
        _read = 0;
    }

    public static string NewDir() => Path.Combine(Path.GetTempPath(), "golfcart-tests", Guid.NewGuid().ToString("N"));

    public static Peer Host(string dir = null, params string[] more) =>
        new(dir ?? NewDir(), new[] { "host", "0" }.Concat(more).ToArray());

    public Peer Join(params string[] more) =>
        new(NewDir(), new[] { "join", "localhost", Port }.Concat(more).ToArray());

    public string Port => All.First(l => l.Contains("listening on port")).Split(' ').Last();

    public List<string> All { get { lock (_lines) return _lines.ToList(); } }

    /// <summary>The lines go in one write, so the game reads them in the same frame.</summary>
    public void Send(params string[] lines) => _process.StandardInput.Write(string.Concat(lines.Select(l => l + "\n")));

    /// <summary>The next line from here on that holds the text; fails after the time.</summary>
    public string WaitFor(string text, double seconds = 30)
    {
        DateTime end = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < end)
        {
            lock (_lines)
                for (; _read < _lines.Count; _read++)
                    if (_lines[_read].Contains(text)) return _lines[_read++];
            Thread.Sleep(20);
        }
        throw new Xunit.Sdk.XunitException($"no '{text}' in:\n" + string.Join("\n", All.TakeLast(60)));
    }

    /// <summary>Every line printed from here on until the text.</summary>
    public List<string> Until(string text, params string[] send)
    {
        int from;
        lock (_lines) from = _read = _lines.Count;
        Send(send);
        WaitFor(text);
        lock (_lines) return _lines.Skip(from).Take(_read - from).ToList();
    }

    public List<string> Show() => Until("END", "show");

    /// <summary>The first line of the show that starts with the text; the commands before it go in the same batch.</summary>
    public string Line(string start, params string[] first) =>
        Until("END", first.Append("show").ToArray()).First(l => l.TrimStart().StartsWith(start));

    /// <summary>The word after the key in a show line; a position comes back as "(x, y, z)".</summary>
    public static string Value(string line, string key)
    {
        string rest = line.Substring(line.IndexOf(" " + key + " ") + key.Length + 2);
        return rest.StartsWith("(") ? rest.Substring(0, rest.IndexOf(')') + 1) : rest.Split(' ')[0];
    }

    public static float Number(string line, string key) =>
        float.Parse(Value(line, key), System.Globalization.CultureInfo.InvariantCulture);

    public static float[] Position(string line, string key = "pos") =>
        Value(line, key).Trim('(', ')').Split(", ").Select(v => float.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray();

    public void Dispose()
    {
        try { Send("quit"); if (!_process.WaitForExit(5000)) _process.Kill(true); }
        catch (Exception) { }
    }
}
