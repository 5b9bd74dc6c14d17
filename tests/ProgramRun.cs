namespace SpaceEngineers.HighFPSFix.Tests;

using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Xunit;

// Starts the program as a user does, `mono bin/SpaceEngineers.exe <ini>`, with an ini and a world
// of the test's own, and reads what it writes: the plugin's log (echoed on standard output) and
// its traces. Runs one at a time, since the frame rates are measured.
internal sealed class ProgramRun
{
    public const string Ship = "character\ngrid Ship 40 0 0 -60\n";

    private static readonly object s_oneAtATime = new object();
    private static readonly string s_root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", ".."));

    private ProgramRun(string folder) => Folder = folder;

    public string Folder { get; }

    public string Log { get; private set; } = "";

    public int? ExitCode { get; private set; }

    // Hooking needs x86-64; elsewhere the plugin must refuse and leave the game unmodified.
    public bool Hooked
    {
        get
        {
            if (RuntimeInformation.ProcessArchitecture == Architecture.X64)
            {
                return true;
            }

            Assert.Contains("Plugin.Start returned HookingUnavailable", Log);
            return false;
        }
    }

    // $WORLD and $TRACE in the ini stand for the run's world folder and trace folder. The run
    // is ended once `until` is logged, or after the timeout when the program does not quit.
    public static ProgramRun Start(string ini, string world = Ship, string until = null, int timeoutSeconds = 40)
    {
        string folder = Path.Combine(Path.GetTempPath(), "highfpsfix-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "world.txt"), world);
        string iniPath = Path.Combine(folder, "test.ini");
        if (ini != null)
        {
            File.WriteAllText(iniPath, ini.Replace("$WORLD", folder).Replace("$TRACE", Path.Combine(folder, "trace")));
        }

        var run = new ProgramRun(folder);
        var info = new ProcessStartInfo("mono", "bin/SpaceEngineers.exe" + (ini != null ? $" \"{iniPath}\"" : ""))
        {
            WorkingDirectory = s_root,
            UseShellExecute = false,
            RedirectStandardOutput = true,
        };
        info.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(s_root, "stubs");
        lock (s_oneAtATime)
        {
            using Process process = Process.Start(info);
            var output = new StringBuilder();
            process.OutputDataReceived += (sender, line) =>
            {
                lock (output)
                {
                    output.AppendLine(line.Data);
                }
            };
            process.BeginOutputReadLine();
            DateTime deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            while (!process.HasExited && DateTime.UtcNow < deadline && (until == null || !Contains(output, until)))
            {
                Thread.Sleep(100);
            }

            if (!process.HasExited)
            {
                process.Kill();
            }

            process.WaitForExit();
            run.ExitCode = until == null && DateTime.UtcNow < deadline ? process.ExitCode : (int?)null;
            lock (output)
            {
                run.Log = output.ToString();
            }
        }

        return run;
    }

    // A column of a trace, by its header name.
    public double[] Column(string trace, string name)
    {
        string[] lines = File.ReadAllLines(Path.Combine(Folder, "trace", trace));
        int index = Array.IndexOf(lines[0].Split(','), name);
        Assert.True(index >= 0, name + " is not a column of " + trace);
        return lines.Skip(1).Select(line => double.Parse(line.Split(',')[index], CultureInfo.InvariantCulture)).ToArray();
    }

    // The numbers of each log line that holds the text, e.g. the report lines.
    public double[][] Numbers(string text) =>
        Log.Split('\n').Where(line => line.Contains(text)).Select(line => System.Text.RegularExpressions.Regex
            .Matches(line.Substring(line.IndexOf(text, StringComparison.Ordinal)), @"-?\d+(\.\d+)?(E[-+]?\d+)?")
            .Cast<System.Text.RegularExpressions.Match>()
            .Select(match => double.Parse(match.Value, CultureInfo.InvariantCulture)).ToArray()).ToArray();

    private static bool Contains(StringBuilder output, string text)
    {
        lock (output)
        {
            return output.ToString().Contains(text);
        }
    }
}
