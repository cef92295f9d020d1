/*
 * Builds a diagnostic report for the "mop" client, whose path is set through ConfigService, then
 * checks the issue types it lists, the order of its text form and the JSON file it saves.
 */
using FennoLio.Services;
using Xunit;

namespace FennoLio.Tests;

/// <summary>
/// DiagnosticsWindow's job. An already cancelled token makes the patch-list step fail at once
/// instead of contacting the patch server.
/// </summary>
[Collection("Settings")]
public class DiagnosticsTests
{
    private static readonly CancellationToken Cancelled = new(canceled: true);

    [Fact]
    public async Task ReportListsTheClientsProblemsAndIsSavedAsJson()
    {
        using var client = new TempDir();
        // Only a crash log is created, with no Wow.exe and no Data folder, so the report finds
        // these three problems.
        client.File("Errors/crash-1.txt", "access violation");
        FennoLio.Services.ConfigService.SetPath("mop", client.Path);

        var report = await DiagnosticService.BuildClientReportAsync("mop", new UserSession(), Cancelled);

        var types = report.Issues.Select(i => i.Type).ToList();
        Assert.Contains("wow_exe_missing", types);
        Assert.Contains("data_folder_missing", types);
        Assert.Contains("wow_crash_logs_found", types);
        Assert.Contains("patchlist_check_failed", types);
        var text = DiagnosticService.ToText(report);
        // Keeps only the text from the "Important issues:" heading onwards, so the two
        // missing-file issues must come after it; if the heading were absent, IndexOf would give
        // -1 and the slice would throw.
        var important = text[text.IndexOf("Important issues:")..];
        Assert.Contains("[wow_exe_missing]", important);
        Assert.Contains("[data_folder_missing]", important);

        // The returned path is deleted at the end because the report is written under the shared
        // app-data folder.
        var saved = await DiagnosticService.SaveLocalReportAsync(report);

        Assert.NotNull(saved);
        Assert.Contains("\"wow_crash_logs_found\"", File.ReadAllText(saved));
        File.Delete(saved);
    }

    [Fact]
    public async Task ReportStopsWhenTheClientFolderIsMissing()
    {
        var missing = Path.Combine(Path.GetTempPath(), "FennoLioTests", "no-client-" + Guid.NewGuid().ToString("N"));
        FennoLio.Services.ConfigService.SetPath("mop", missing);

        var report = await DiagnosticService.BuildClientReportAsync("mop", new UserSession(), Cancelled);

        // Assert.Single also shows that no later checks were added once the folder was found
        // missing.
        Assert.Equal("client_folder_missing", Assert.Single(report.Issues).Type);
    }
}
