/*
 * Starts child processes and waits for their exit codes. Mono runs a built program from the test
 * output directory under mono, TemporaryDirectory makes a new empty folder per call, and Script
 * writes a shell script there and marks it executable through Run and chmod.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

/// <summary>Runs the built programs and small shell scripts as child processes.</summary>
internal static class ChildProcess {
    public static readonly string OutputDirectory = AppDomain.CurrentDomain.BaseDirectory;

    public static int Run(string fileName, string workingDirectory, params string[] args) {
        // Each argument is wrapped in double quotes before joining, so an argument holding spaces
        // reaches the child as one argument.
        ProcessStartInfo start = new ProcessStartInfo(fileName, string.Join(" ", args.Select(arg => "\"" + arg + "\""))) { WorkingDirectory = workingDirectory, UseShellExecute = false };
        using (Process process = Process.Start(start)) {
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    public static int Mono(string program, string workingDirectory, params string[] args) {
        return Run("mono", workingDirectory, new[] { Path.Combine(OutputDirectory, program) }.Concat(args).ToArray());
    }

    public static string TemporaryDirectory() {
        // The "N" format gives 32 hex digits with no hyphens, so each call gets its own directory
        // name.
        string path = Path.Combine(Path.GetTempPath(), "ax-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    public static string Script(string directory, string name, string body) {
        string path = Path.Combine(directory, name);
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        // The chmod exit code is not checked.
        Run("chmod", directory, "+x", path);
        return path;
    }
}
