/*
 * Runs PatchService's planning and downloading against byte arrays served by TestServer into
 * temporary client folders. Items describe each file by URL, relative path, uppercase hex MD5 and
 * size. The tests cover planning missing or wrong files, downloading with an MD5 check and
 * progress, repair through a full MD5 pass, pause, resume and cancel, and the speed limiter. The
 * last group covers PatchEndpoints' multipart path for a large file and how patch-list paths are
 * normalized.
 */
using System.Security.Cryptography;
using FennoLio.Services;
using Xunit;

namespace FennoLio.Tests;

/// <summary>
/// The patching job as OnLauncherButtonClick drives it. PatchService keeps its pause state and
/// limiter in statics, so these tests share the settings collection and never run in parallel.
/// </summary>
[Collection("Settings")]
public class PatchServiceTests
{
    private static readonly byte[] WowExe = Fill(3000, 1);
    private static readonly byte[] PatchMpq = Fill(70_000, 2);

    /// <summary>
    /// Byte i is (i * 7 + seed) truncated to a byte, so seed 1 starts 1, 8, 15 and seeds 1, 2 and 9
    /// give different content of any chosen length.
    /// </summary>
    private static byte[] Fill(int size, byte seed) =>
        Enumerable.Range(0, size).Select(i => (byte)(i * 7 + seed)).ToArray();

    /// <summary>
    /// md5Of lets a test hash other bytes while the served bytes and Size stay the same, which
    /// makes an MD5 mismatch on purpose. Url uses only the file name, matching the ForFiles keys.
    /// </summary>
    private static PatchItem Item(TestServer server, string rel, byte[] bytes, byte[]? md5Of = null) => new()
    {
        Url = server.BaseUrl + Path.GetFileName(rel),
        Rel = rel,
        Md5 = Convert.ToHexString(MD5.HashData(md5Of ?? bytes)),
        Size = bytes.Length
    };

    private static TestServer Serve() => TestServer.ForFiles(new Dictionary<string, byte[]>
    {
        ["/Wow.exe"] = WowExe,
        ["/patch-a.mpq"] = PatchMpq
    });

    private static List<PatchItem> Items(TestServer server) =>
        new() { Item(server, "Wow.exe", WowExe), Item(server, "Data/patch-a.mpq", PatchMpq) };

    /// <summary>
    /// Rel is slash-separated, so it is converted to the local separator before joining.
    /// </summary>
    private static string Local(TempDir client, string rel) => Path.Combine(client.Path, rel.Replace('/', Path.DirectorySeparatorChar));

    [Fact]
    public async Task InstallPlansAndDownloadsMissingAndWrongSizeFiles()
    {
        using var client = new TempDir();
        using var server = Serve();
        var items = Items(server);
        // The 9-byte text gives Wow.exe the wrong size, and patch-a.mpq is absent, so both files
        // are planned.
        client.File("Wow.exe", "too short");

        var plan = await PatchService.PlanActionsFastAsync("mop", client.Path, items, false, CancellationToken.None);
        Assert.Equal(2, plan.ToDownload.Count);

        var progress = new RecordingProgress<(long done, long total, string info)>();
        await PatchService.DownloadAll(client.Path, plan.ToDownload, progress);

        Assert.Equal(WowExe, File.ReadAllBytes(Local(client, "Wow.exe")));
        Assert.Equal(PatchMpq, File.ReadAllBytes(Local(client, "Data/patch-a.mpq")));
        long total = WowExe.Length + PatchMpq.Length;
        // Every report's done stays between 0 and the total of both files, and the last report
        // shows done equal to total.
        Assert.All(progress.Reports, r => Assert.InRange(r.done, 0, total));
        Assert.Equal((total, total), (progress.Reports.Last().done, progress.Reports.Last().total));
        // After the download, neither the fast plan nor the full plan finds anything left to
        // fetch.
        Assert.Empty((await PatchService.PlanActionsFastAsync("mop", client.Path, items, false, CancellationToken.None)).ToDownload);
        Assert.Empty((await PatchService.PlanActionsAsync("mop", client.Path, items)).ToDownload);
    }

    [Fact]
    public async Task DownloadWithWrongMd5FailsNamingTheFileAndLeavesNothing()
    {
        using var client = new TempDir();
        using var server = Serve();
        // The server sends the real PatchMpq bytes, but the expected hash is that of WowExe, so
        // only the MD5 check can fail.
        var item = Item(server, "Data/patch-a.mpq", PatchMpq, md5Of: WowExe);

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(
            () => PatchService.DownloadAll(client.Path, new[] { item }, null!));

        Assert.Contains("patch-a.mpq", ex.Message);
        Assert.False(File.Exists(Local(client, "Data/patch-a.mpq")));
        // Neither the target file nor its ".part" temporary file may remain after the failure.
        Assert.False(File.Exists(Local(client, "Data/patch-a.mpq") + ".part"));
    }

    [Fact]
    public async Task RepairReplacesAFileOfTheRightSizeAndWrongContent()
    {
        using var client = new TempDir();
        using var server = Serve();
        var items = Items(server);
        File.WriteAllBytes(client.File("Wow.exe"), WowExe);
        // Seed 9 at PatchMpq's length makes the size right and the content wrong, so only a hash
        // can find the problem.
        File.WriteAllBytes(client.File("Data/patch-a.mpq"), Fill(PatchMpq.Length, 9));

        // With false, the fast plan compares no hashes here and misses the bad file.
        Assert.Empty((await PatchService.PlanActionsFastAsync("mop", client.Path, items, false, CancellationToken.None)).ToDownload);
        var plan = await PatchService.PlanActionsFastAsync("mop", client.Path, items, true, CancellationToken.None);
        await FennoLio.Services.PatchServiceHelpers.VerifyCandidatesMd5Async(client.Path, plan);
        Assert.Equal("Data/patch-a.mpq", Assert.Single(plan.ToDownload).Rel);
        // The full plan finds the same single file without the separate verification step.
        Assert.Single((await PatchService.PlanActionsAsync("mop", client.Path, items)).ToDownload);

        await PatchService.DownloadAll(client.Path, plan.ToDownload, null!);

        Assert.Equal(PatchMpq, File.ReadAllBytes(Local(client, "Data/patch-a.mpq")));
    }

    [Fact]
    public async Task PausedPlanningWaitsForResumeAndACancelledDownloadStops()
    {
        using var client = new TempDir();
        using var server = Serve();
        var items = Items(server);
        try
        {
            // The pause state is static, so the finally block always resumes; otherwise later
            // tests would wait forever.
            PatchService.PauseDownload();
            var planning = PatchService.PlanActionsFastAsync("mop", client.Path, items, false, CancellationToken.None);
            // 300 ms is long enough for planning to finish if the pause were ignored.
            await Task.Delay(300);
            Assert.False(planning.IsCompleted);

            PatchService.ResumeDownload();
            // WaitAsync caps the wait at 10 s, so a resume that fails to wake the planner fails
            // the test instead of hanging it.
            Assert.Equal(2, (await planning.WaitAsync(TimeSpan.FromSeconds(10))).ToDownload.Count);

            using var cts = new CancellationTokenSource();
            // The token is cancelled before the call; ThrowsAnyAsync also accepts subclasses such
            // as TaskCanceledException.
            cts.Cancel();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(
                () => PatchService.DownloadAll(client.Path, items, null!, cts.Token));
        }
        finally
        {
            PatchService.ResumeDownload();
        }
    }

    [Fact]
    public async Task LimitedDownloadStillCompletes()
    {
        using var client = new TempDir();
        using var server = Serve();
        var progress = new RecordingProgress<(long done, long total, string info)>();
        try
        {
            // No refresh is called here, yet the test expects GetLimiter to give 2048 afterwards
            // and the progress text to show it as 2 MB/s.
            SettingsService.SetLimiter(false, 2048);

            await PatchService.DownloadAll(client.Path, Items(server), progress);

            Assert.Equal(2048, PatchService.GetLimiter());
            Assert.Contains(progress.Reports, r => r.info.Contains("limit 2 MB/s"));
            Assert.Equal(WowExe, File.ReadAllBytes(Local(client, "Wow.exe")));
            Assert.Equal(PatchMpq, File.ReadAllBytes(Local(client, "Data/patch-a.mpq")));
        }
        finally
        {
            // SettingsTests shows that true gives a limiter of 0, so these lines put back the
            // unlimited state for later tests.
            SettingsService.SetLimiter(true, 0);
            PatchService.RefreshLimiterFromSettings();
        }
    }

    /// <summary>PatchEndpoints' fast path fetches a file of 100 MB or more in four Range parts.</summary>
    private static readonly Lazy<byte[]> Big = new(() =>
    {
        // 100 * 1024 * 1024 = 104,857,600 bytes, exactly the threshold, with Random(7) fixing the
        // content so its MD5 never changes; Lazy builds it once, on first use, and both tests
        // share it.
        var bytes = new byte[100 * 1024 * 1024];
        new Random(7).NextBytes(bytes);
        return bytes;
    });

    private static TestServer ServeBig(bool ranges) => new(r =>
    {
        // The server answers with the full body and status 200 when ranges are off or the request
        // has no Range header.
        if (!ranges || r.Range == null) return new TestServer.Response(200, Big.Value);
        // A header such as "bytes=0-99" is inclusive at both ends, hence bounds[1] + 1 in C#'s
        // exclusive range, which here gives 100 bytes.
        var bounds = r.Range["bytes=".Length..].Split('-').Select(int.Parse).ToArray();
        return new TestServer.Response(206, Big.Value[bounds[0]..(bounds[1] + 1)]);
    });

    /// <summary>
    /// RootName "client" makes files land under root/client, which is why the paths below start
    /// with "client/".
    /// </summary>
    private static Task FastDownload(TempDir root, TestServer server, IProgress<(long, long, string)> progress) =>
        PatchEndpoints.DownloadAndApplyAsync(root.Path, new ExpansionConfig { RootName = "client" },
            new[] { new PatchItem { Url = server.BaseUrl + "big.mpq", Rel = "Data/big.mpq", Md5 = Convert.ToHexString(MD5.HashData(Big.Value)), Size = Big.Value.Length } },
            progress, CancellationToken.None);

    [Fact]
    public async Task MultipartRetryKeepsAPartThatWasCompleteAndCountsItOnce()
    {
        using var root = new TempDir();
        using var server = ServeBig(ranges: true);
        // A ready first part of exactly one quarter, 26,214,400 bytes, is written where the retry
        // looks for part 00.
        File.WriteAllBytes(root.File("client/Data/big.mpq.part.part00"), Big.Value[..(Big.Value.Length / 4)]);
        var progress = new RecordingProgress<(long done, long total, string info)>();

        await FastDownload(root, server, progress);

        Assert.Equal(Big.Value, File.ReadAllBytes(Local(root, "client/Data/big.mpq")));
        // Three requests mean the finished part was kept and only the other three quarters were
        // fetched.
        Assert.Equal(3, server.Requests.Count);
        // done never passes the file size, so the kept quarter is counted only once.
        Assert.All(progress.Reports, r => Assert.InRange(r.done, 0, Big.Value.Length));
    }

    [Fact]
    public async Task MultipartDownloadFromAServerThatIgnoresRangesFailsAsSuch()
    {
        using var root = new TempDir();
        using var server = ServeBig(ranges: false);

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(
            () => FastDownload(root, server, new RecordingProgress<(long, long, string)>()));

        // A 200 reply to a range request must end in an error that names Range, with no final file
        // written.
        Assert.Contains("Range", ex.Message);
        Assert.False(File.Exists(Local(root, "client/Data/big.mpq")));
    }

    /// <summary>
    /// The three cases remove a leading "wow/" folder, drop "../" segments, and turn backslashes
    /// into separators.
    /// </summary>
    [Theory]
    [InlineData("wow/Data/a.mpq", "Data/a.mpq")]
    [InlineData("../../Data/b.mpq", "Data/b.mpq")]
    [InlineData(@"Data\sub\c.mpq", "Data/sub/c.mpq")]
    public void PatchListPathsAreMadeRelativeToTheClientFolder(string rel, string expected)
    {
        Assert.Equal(expected.Replace('/', Path.DirectorySeparatorChar), PatchService.NormalizeManifestRel(rel));
    }
}
