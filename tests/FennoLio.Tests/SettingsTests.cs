/*
 * Saves language and limiter values through SettingsService and ConfigService, then reads each
 * back the way PatchService does. The finally block puts back "cs" and no limit, because these
 * settings stay on disk for later tests.
 */
using FennoLio.Services;
using Xunit;

namespace FennoLio.Tests;

/// <summary>SettingsWindow.Save_Click's job, read back as PatchService and the window read it.</summary>
[Collection("Settings")]
public class SettingsTests
{
    [Fact]
    public void SavedSettingsReadBack()
    {
        try
        {
            SettingsService.SetLang("en");
            Assert.Equal("en", SettingsService.CurrentLang());
            SettingsService.SetLang("de");
            // Setting "de" reads back as "cs", the same value the finally block restores.
            Assert.Equal("cs", SettingsService.CurrentLang());

            SettingsService.SetLimiter(false, 1536);
            PatchService.RefreshLimiterFromSettings();
            Assert.Equal(1536, PatchService.GetLimiter());

            SettingsService.SetLimiter(true, 1536);
            PatchService.RefreshLimiterFromSettings();
            // With true, the limiter reads 0 even though 1536 was saved.
            Assert.Equal(0, PatchService.GetLimiter());

            FennoLio.Services.ConfigService.SetDownloadLimitKbps(0);
            // A limit of 0 reads back as null, not as 0.
            Assert.Null(FennoLio.Services.ConfigService.GetDownloadLimitKbps());
        }
        finally
        {
            SettingsService.SetLang("cs");
            SettingsService.SetLimiter(true, 0);
            PatchService.RefreshLimiterFromSettings();
        }
    }
}
