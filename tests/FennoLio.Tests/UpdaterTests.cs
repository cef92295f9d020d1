/*
 * These tests cover Updater.Run, which takes a manifest.json from an update folder, copies the
 * listed files into the main folder and starts the named program. Files named in the old manifest
 * but missing from the new one are removed, along with any folders they leave empty. The update
 * folder is then deleted. On a failure Run returns exit code 2 and writes the reason to
 * PsychoUpdater.err.txt in the directory passed as its first argument.
 */
using System.Text.Json;
using Xunit;

namespace FennoLio.Tests;

public class UpdaterTests
{
    /// <summary>
    /// Builds a JSON array with one object per name, so Manifest("a.txt") gives [{"Name":"a.txt"}].
    /// </summary>
    private static string Manifest(params string[] names) =>
        JsonSerializer.Serialize(names.Select(n => new { Name = n }));

    [Fact]
    public void MirrorsUpdateIntoMainAndStartsTheLauncher()
    {
        using var tmp = new TempDir();
        var main = Path.Combine(tmp.Path, "Main");
        var update = Path.Combine(tmp.Path, "Update");
        var marker = Path.Combine(tmp.Path, "started.txt");

        tmp.File("Main/a.txt", "old a");
        tmp.File("Main/sub/b.txt", "old b");
        // Only the old manifest lists this file, so the test expects both the file and its emptied
        // folder to be gone afterwards.
        tmp.File("Main/gone/old.txt", "stale");
        tmp.File("Main/manifest.json", Manifest("a.txt", "sub/b.txt", "gone/old.txt", "FennoLio.exe"));
        // The launched program is expected to create the marker file, and the final assertion
        // waits for that file.
        Updater.WriteEntryScript(tmp.File("Main/FennoLio.exe"), marker);

        tmp.File("Update/a.txt", "new a");
        tmp.File("Update/sub/b.txt", "new b");
        Updater.WriteEntryScript(tmp.File("Update/FennoLio.exe"), marker);
        var newManifest = tmp.File("Update/manifest.json", Manifest("a.txt", "sub/b.txt", "FennoLio.exe"));
        // Read before Run, because Run deletes the update folder.
        var newManifestText = File.ReadAllText(newManifest);

        var code = Updater.Run(tmp.Path, "--main", main, "--update", update, "--exe", "FennoLio.exe");

        Assert.Equal(0, code);
        Assert.Equal("new a", File.ReadAllText(Path.Combine(main, "a.txt")));
        Assert.Equal("new b", File.ReadAllText(Path.Combine(main, "sub", "b.txt")));
        Assert.False(File.Exists(Path.Combine(main, "gone", "old.txt")));
        Assert.False(Directory.Exists(Path.Combine(main, "gone")));
        Assert.Equal(newManifestText, File.ReadAllText(Path.Combine(main, "manifest.json")));
        Assert.False(Directory.Exists(update));
        Assert.True(Updater.WaitForFile(marker), "the entry program was not started");
    }

    [Theory]
    [InlineData("no-args", "Missing --main/--update.")]
    [InlineData("no-manifest", "Update manifest not found")]
    [InlineData("climbs-out", "Invalid manifest entry: ../x")]
    [InlineData("missing-file", "Missing update file")]
    public void FailsWithExitCodeTwoAndItsReason(string fault, string reason)
    {
        using var tmp = new TempDir();
        var main = Path.Combine(tmp.Path, "Main");
        var update = Path.Combine(tmp.Path, "Update");
        Directory.CreateDirectory(main);
        Directory.CreateDirectory(update);
        // "../x" leads out of the update folder, so it must be rejected by name.
        if (fault == "climbs-out") tmp.File("Update/manifest.json", Manifest("../x"));
        if (fault == "missing-file") tmp.File("Update/manifest.json", Manifest("absent.dll"));

        // Only the no-args case leaves out --main/--update; the no-manifest case relies on the
        // Update folder being empty.
        var code = fault == "no-args"
            ? Updater.Run(tmp.Path, "--exe", "FennoLio.exe")
            : Updater.Run(tmp.Path, "--main", main, "--update", update);

        Assert.Equal(2, code);
        // The reason must appear somewhere in the error file, not match it exactly.
        Assert.Contains(reason, File.ReadAllText(Path.Combine(tmp.Path, "PsychoUpdater.err.txt")));
    }
}
