/*
 * Points the app's environment variables at the stubbed build-corpus and wezterm, then runs the
 * built exe and returns its exit code and captured standard output.
 */
using System.Diagnostics;

namespace BuildCorpusEditor.Tests;

// Points the app's own settings at the stand-ins in stubs/ and runs the built exe as its users do.
internal static class StandIns
{
    public static void Use()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "build-corpus", "bin", "build-corpus.js"))) root = Path.GetDirectoryName(root)!;
        Environment.SetEnvironmentVariable("BUILD_CORPUS_ROOT", Path.Combine(root, "stubs", "build-corpus"));
        Environment.SetEnvironmentVariable("WEZTERM_EXECUTABLE", Path.Combine(root, "stubs", "wezterm"));
    }

    public static (int ExitCode, string Output) RunExe(params string[] args)
    {
        var exe = Path.Combine(AppContext.BaseDirectory, "BuildCorpusEditor.exe");
        // Each argument is wrapped in double quotes so one containing spaces stays a single
        // argument.
        var quoted = string.Join(" ", args.Select(arg => "\"" + arg + "\""));
        var onWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;
        // Off Windows the exe runs under mono, with the exe path as mono's first argument.
        using var process = Process.Start(new ProcessStartInfo(onWindows ? exe : "mono", onWindows ? quoted : $"\"{exe}\" {quoted}")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        })!;
        // Reading all output before waiting keeps a full pipe buffer from stalling the child
        // process.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }
}
