using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Xunit;

namespace FennoLio.Tests;

/// <summary>A fresh folder under the temp path, deleted with everything in it on Dispose.</summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateDirectory(
        System.IO.Path.Combine(System.IO.Path.GetTempPath(), "FennoLioTests", Guid.NewGuid().ToString("N"))).FullName;

    public string File(string rel, string? text = null)
    {
        var full = System.IO.Path.Combine(Path, rel);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        if (text != null) System.IO.File.WriteAllText(full, text);
        return full;
    }

    public void Dispose()
    {
        try { Directory.Delete(Path, true); } catch { }
    }
}

/// <summary>Records every report as it is made, on the reporting thread.</summary>
public sealed class RecordingProgress<T> : IProgress<T>
{
    public ConcurrentQueue<T> Reports { get; } = new();

    public void Report(T value) => Reports.Enqueue(value);
}

public static class Updater
{
    /// <summary>
    /// Runs the built PsychoUpdater as a separate process, as the launcher does, with its temp
    /// folder (where it writes PsychoUpdater.err.txt) pointed at tempDir.
    /// </summary>
    public static int Run(string tempDir, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { UseShellExecute = false };
        psi.ArgumentList.Add(System.IO.Path.Combine(AppContext.BaseDirectory, "PsychoUpdater.dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["TMPDIR"] = tempDir;
        using var p = Process.Start(psi)!;
        if (!p.WaitForExit(60_000)) throw new TimeoutException("PsychoUpdater did not exit.");
        return p.ExitCode;
    }

    /// <summary>An executable script standing in for the launcher; it writes marker when started.</summary>
    public static void WriteEntryScript(string path, string marker)
    {
        File.WriteAllText(path, $"#!/bin/sh\necho started > '{marker}'\n");
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    public static bool WaitForFile(string path)
    {
        for (var i = 0; i < 100 && !File.Exists(path); i++) Thread.Sleep(100);
        return File.Exists(path);
    }
}

internal static class TestSetup
{
    /// <summary>
    /// SettingsService and the diagnostic reports write under LocalApplicationData; pointing it at
    /// a temp folder keeps the tests away from the user's own launcher settings.
    /// </summary>
    [ModuleInitializer]
    internal static void IsolateAppData() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME",
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "FennoLioTests", "appdata")).FullName);
}

/// <summary>Tests that write settings.json, config.json or PatchService's statics run one at a time.</summary>
[CollectionDefinition("Settings")]
public sealed class SettingsCollection { }
