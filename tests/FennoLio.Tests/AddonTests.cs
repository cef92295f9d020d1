/*
 * Checks that AddonManager.InstallOrUpdateAsync downloads a zip from a local TestServer and
 * unpacks the add-on folder under the client's Interface/AddOns. Zip builds each archive in
 * memory, and Install always passes the folder "Interface/AddOns" and the name "DBM Core", so the
 * tests differ only in archive contents and in what they pass. Between them they cover replacing
 * an installed folder on update, lifting an add-on out of a wrapper folder, and rejecting bad
 * input before any request.
 */
using System.IO.Compression;
using System.Text;
using FennoLio.Services;
using Xunit;

namespace FennoLio.Tests;

public class AddonTests
{
    /// <summary>
    /// Each entry's content is its own name, so every file is non-empty and distinct from the
    /// others.
    /// </summary>
    private static byte[] Zip(params string[] entries)
    {
        using var ms = new MemoryStream();
        // The archive is disposed at the end of this inner block, before ToArray, because
        // ZipArchive writes the zip's central directory on dispose; reading the stream earlier
        // would give an unreadable archive.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
        {
            foreach (var name in entries)
            {
                using var w = new StreamWriter(zip.CreateEntry(name).Open(), Encoding.UTF8);
                w.Write(name);
            }
        }
        return ms.ToArray();
    }

    private static Task Install(TempDir client, TestServer server, string file) =>
        FennoLio.Services.AddonManager.InstallOrUpdateAsync(client.Path, "Interface/AddOns", "DBM Core", server.BaseUrl + file);

    [Fact]
    public async Task InstallsTheAddonFolderAndReplacesItOnUpdate()
    {
        using var client = new TempDir();
        using var server = TestServer.ForFiles(new Dictionary<string, byte[]>
        {
            ["/v1.zip"] = Zip("DBM-Core/DBM-Core.toc", "DBM-Core/old.lua"),
            ["/v2.zip"] = Zip("DBM-Core/DBM-Core.toc", "DBM-Core/new.lua")
        });
        var addon = Path.Combine(client.Path, "Interface", "AddOns", "DBM-Core");

        await Install(client, server, "v1.zip");
        Assert.True(File.Exists(Path.Combine(addon, "DBM-Core.toc")));
        Assert.True(File.Exists(Path.Combine(addon, "old.lua")));

        await Install(client, server, "v2.zip");
        Assert.True(File.Exists(Path.Combine(addon, "new.lua")));
        // old.lua exists only in v1, so its absence shows that an update replaces the folder
        // instead of unpacking over it.
        Assert.False(File.Exists(Path.Combine(addon, "old.lua")));
    }

    [Fact]
    public async Task AnAddonInsideAWrapperFolderInstallsItself()
    {
        using var client = new TempDir();
        using var server = TestServer.ForFiles(new Dictionary<string, byte[]>
        {
            ["/wrapped.zip"] = Zip("DBM-release-1.2/DBM-Core/DBM-Core.toc", "DBM-release-1.2/README.txt")
        });

        await Install(client, server, "wrapped.zip");

        var addOns = Path.Combine(client.Path, "Interface", "AddOns");
        Assert.True(File.Exists(Path.Combine(addOns, "DBM-Core", "DBM-Core.toc")));
        // The archive's top folder only wraps DBM-Core, which holds the .toc; the add-on must land
        // directly under AddOns with no wrapper folder left there.
        Assert.False(Directory.Exists(Path.Combine(addOns, "DBM-release-1.2")));
    }

    [Fact]
    public async Task AMissingClientOrABlankUrlThrowsBeforeDownloading()
    {
        using var server = TestServer.ForFiles(new Dictionary<string, byte[]> { ["/a.zip"] = Zip("A/A.toc") });
        // A fresh GUID path under the temp folder that nothing creates, so this client folder
        // cannot exist.
        var missing = Path.Combine(Path.GetTempPath(), "FennoLioTests", "no-client-" + Guid.NewGuid().ToString("N"));
        using var client = new TempDir();

        // xUnit's ThrowsAsync matches the exact type, so both failures must be a plain Exception
        // and not a subclass.
        await Assert.ThrowsAsync<Exception>(
            () => FennoLio.Services.AddonManager.InstallOrUpdateAsync(missing, "Interface/AddOns", "A", server.BaseUrl + "a.zip"));
        // A URL made only of whitespace counts as blank.
        await Assert.ThrowsAsync<Exception>(
            () => FennoLio.Services.AddonManager.InstallOrUpdateAsync(client.Path, "Interface/AddOns", "A", " "));

        // An empty request log shows both calls failed before downloading, and the missing
        // Interface folder shows the valid client was left untouched.
        Assert.Empty(server.Requests);
        Assert.False(Directory.Exists(Path.Combine(client.Path, "Interface")));
    }
}
