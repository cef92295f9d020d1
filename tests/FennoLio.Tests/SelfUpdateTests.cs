/*
 * Checks UpdateService's self-update steps against a TestServer: reading version.json with its
 * ETag, downloading each manifest file into UpdateDir with a SHA-256 check, and writing
 * manifest.json for the updater. It then runs PsychoUpdater in mirror mode on the result. It also
 * checks how ShouldOfferUpdate decides from a manifest or from a date alone. RepoBaseUrl is
 * static, so each test points it at its own server before downloading.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FennoLio.Services;
using Xunit;
using RemoteFile = FennoLio.Services.UpdateService.RemoteFile;

namespace FennoLio.Tests;

/// <summary>
/// UpdateWindow's job: UpdateService downloads the launcher's update, then PsychoUpdater mirrors
/// it. UpdateService's folders follow the running program, which here is the dotnet host, so each
/// test deletes UpdateDir when it ends.
/// </summary>
public class SelfUpdateTests : IDisposable
{
    /// <summary>
    /// Uppercase hex SHA-256, the form the manifests in these tests carry.
    /// </summary>
    private static string Sha(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    /// <summary>
    /// This helper hides System.IO.File inside the class, which is why file access below is written
    /// out in full.
    /// </summary>
    private static RemoteFile File(string name, byte[] bytes) => new() { Name = name, Sha256 = Sha(bytes), Size = bytes.Length };

    public void Dispose()
    {
        if (Directory.Exists(UpdateService.UpdateDir)) Directory.Delete(UpdateService.UpdateDir, true);
    }

    [Fact]
    public async Task DownloadsTheUpdateAndTheUpdaterMirrorsItIntoMain()
    {
        using var tmp = new TempDir();
        var marker = Path.Combine(tmp.Path, "started.txt");
        var files = new Dictionary<string, byte[]>
        {
            ["FennoLio.exe"] = Encoding.UTF8.GetBytes($"#!/bin/sh\necho started > '{marker}'\n"),
            ["lib/core.dll"] = Encoding.UTF8.GetBytes("core v2"),
            ["PsychoUpdater.exe"] = Encoding.UTF8.GetBytes("updater v2")
        };
        var version = JsonSerializer.SerializeToUtf8Bytes(new
        {
            version = "2.0.0",
            manifest = files.Select(kv => File(kv.Key, kv.Value))
        });
        // version.json is sent with the quoted ETag "\"v2\"", and the test expects "v2", so the
        // quotes are stripped. Any other path is looked up without its leading slash, so
        // "/lib/core.dll" finds "lib/core.dll".
        using var server = new TestServer(r => r.Path == "/version.json"
            ? new TestServer.Response(200, version, "\"v2\"")
            : new TestServer.Response(200, files[r.Path.TrimStart('/')]));
        UpdateService.RepoBaseUrl = server.BaseUrl;

        var (meta, etag) = await UpdateService.GetRemoteMetaWithEtagAsync();

        Assert.Equal("2.0.0", meta!.Version);
        Assert.Equal("v2", etag);
        // UpdateDir is emptied before the download so files from earlier runs cannot mix in.
        UpdateService.CleanUpdateDir();
        foreach (var f in meta.Manifest!)
            await UpdateService.DownloadAndVerifyAsync(f, null, CancellationToken.None);
        Assert.Equal(files["lib/core.dll"], System.IO.File.ReadAllBytes(Path.Combine(UpdateService.UpdateDir, "lib", "core.dll")));

        UpdateService.WriteManifestForUpdater(meta.Manifest);
        var manifest = System.IO.File.ReadAllText(Path.Combine(UpdateService.UpdateDir, "manifest.json"));
        Assert.Contains("lib/core.dll", manifest);
        // The updater's own file is left out of manifest.json, so the mirror does not overwrite
        // it.
        Assert.DoesNotContain("PsychoUpdater", manifest);

        // The launcher ships a Windows program; here the entry is a script, which must be executable.
        Updater.WriteEntryScript(Path.Combine(UpdateService.UpdateDir, "FennoLio.exe"), marker);
        var main = Directory.CreateDirectory(Path.Combine(tmp.Path, "Main")).FullName;
        // TMPDIR points the updater's temp folder, where its error file goes, at tmp; --exe names
        // the entry it starts after mirroring.
        var code = Updater.Run(tmp.Path, "--mode", "mirror", "--root", tmp.Path, "--main", main,
            "--update", UpdateService.UpdateDir, "--exe", "FennoLio.exe");

        Assert.Equal(0, code);
        Assert.Equal(files["lib/core.dll"], System.IO.File.ReadAllBytes(Path.Combine(main, "lib", "core.dll")));
        Assert.False(System.IO.File.Exists(Path.Combine(main, "PsychoUpdater.exe")));
        // The marker appears only if the updater started the mirrored entry script; WaitForFile
        // polls for up to about 10 s.
        Assert.True(Updater.WaitForFile(marker), "the launcher was not started again");
    }

    [Fact]
    public void OffersAnUpdateWhenAFileBesideTheProgramIsMissingOrDiffers()
    {
        // The running host's own file and real hash, so a manifest naming only it matches what is
        // on disk.
        var self = Environment.ProcessPath!;
        var current = File(Path.GetFileName(self), System.IO.File.ReadAllBytes(self));
        UpdateService.RemoteMeta Meta(params RemoteFile[] manifest) => new() { Version = "2.0.0", Manifest = manifest };

        // A matching file gives no offer; an extra file that is absent, or the same name with a
        // different hash, gives an offer.
        Assert.False(UpdateService.ShouldOfferUpdate(Meta(current)));
        Assert.True(UpdateService.ShouldOfferUpdate(Meta(current, File("no-such-file.dll", new byte[] { 1 }))));
        Assert.True(UpdateService.ShouldOfferUpdate(Meta(File(current.Name, new byte[] { 1 }))));
    }

    [Fact]
    public void WithoutManifestOrVersionADateInTheMetadataFormatOffersAnUpdate()
    {
        // No version.json stands beside the test host, so there is no local date to compare.
        Assert.True(UpdateService.ShouldOfferUpdate(new() { Date = "2025-09-05_14-22-01" }));
    }

    [Fact]
    public async Task ADownloadWithTheWrongSha256IsRefusedAndLeavesNoFile()
    {
        using var server = TestServer.ForFiles(new Dictionary<string, byte[]> { ["/lib/x.dll"] = new byte[] { 1, 2, 3 } });
        UpdateService.RepoBaseUrl = server.BaseUrl;
        var target = Path.Combine(UpdateService.UpdateDir, "lib", "x.dll");

        // The served bytes {1, 2, 3} differ from the expected hash of {9}; ThrowsAsync requires a
        // plain Exception.
        await Assert.ThrowsAsync<Exception>(() =>
            UpdateService.DownloadAndVerifyAsync(File("lib/x.dll", new byte[] { 9 }), null, CancellationToken.None));

        Assert.False(System.IO.File.Exists(target));
        // Neither the target nor its ".part" file may remain after the refusal.
        Assert.False(System.IO.File.Exists(target + ".part"));
    }
}
