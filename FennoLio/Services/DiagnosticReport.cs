/*
 * Defines the data shape of a diagnostic report and of each issue in it, which is later serialised
 * to JSON for sending or saving. Property initialisers capture the launcher version, language, OS,
 * runtime, architecture, machine name, user name and base folder when an instance is constructed.
 * The remaining fields stay empty until a report builder fills them.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace FennoLio.Services;

/// <summary>
/// One finding. Type is a short code that the summary, recommendation and live-status logic match
/// on, Message is readable text, and Path is optional.
/// </summary>
public sealed class DiagnosticIssue
{
    public string Type { get; set; } = "info";
    public string Message { get; set; } = "";
    public string? Path { get; set; }
}
public sealed class DiagnosticReport
{
    // Context
    public string Type { get; set; } = "ManualDiagnostic";
    /// <summary>
    /// Evaluated on every construction, so each report records the values current at that moment.
    /// </summary>
    public string LauncherVersion { get; set; } = DiagnosticService.GetLauncherVersion();
    public string Language { get; set; } = SettingsService.CurrentLang();

    // System
    public string Os { get; set; } = Environment.OSVersion.VersionString;
    public bool Is64BitOs { get; set; } = Environment.Is64BitOperatingSystem;
    public bool Is64BitProcess { get; set; } = Environment.Is64BitProcess;
    public string Runtime { get; set; } = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription;
    public string ProcessArchitecture { get; set; } = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString();
    public string MachineName { get; set; } = Environment.MachineName;
    public string UserName { get; set; } = Environment.UserName;
    public string BaseDirectory { get; set; } = AppContext.BaseDirectory;

    // Account
    public string? AccountName { get; set; }
    public int? AccountId { get; set; }

    // Client
    public string? Expansion { get; set; }
    public string? ClientPath { get; set; }

    // Environment
    public string? WebView2Version { get; set; }
    public long? SystemDriveFreeBytes { get; set; }

    // Graphics / DirectX
    public string? GpuInfo { get; set; }
    public string? DirectXVersion { get; set; }

    // WoW state
    public string? WowErrorSummary { get; set; }
    /// <summary>
    /// BuildClientReportAsync fills these three from the patch plan when any file needs
    /// downloading. RepairNeededBytes is the sum of those file sizes.
    /// </summary>
    public bool IsClientInstallIncomplete { get; set; }
    public long RepairNeededBytes { get; set; }
    public int MissingOrWrongFileCount { get; set; }

    // Result
    public List<DiagnosticIssue> Issues { get; set; } = new();

    // Exception details (optional)
    public string? Exception { get; set; }
    public string? StackTrace { get; set; }
}
