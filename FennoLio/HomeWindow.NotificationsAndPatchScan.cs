/*
 * Loads the signed-in user's notifications from the launcher API and shows or hides a badge with
 * the unread count. It also decides whether a game client needs patching and sets the launch
 * button to Update or Play. The patch scan checks two caches first. The persisted per-expansion
 * record is reused for 12 hours if the client path and fingerprint still match, and the in-memory
 * entry keyed by expansion and fingerprint is reused for 10 minutes. Otherwise it fetches the
 * patch list, plans the downloads under a timeout and writes the result to both caches. Passing
 * forceRefresh skips both caches and shortens that timeout.
 */
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using FennoLio.Services;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;                
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using FontStyle = System.Windows.FontStyle;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Clipboard = System.Windows.Clipboard;
using ComboBox = System.Windows.Controls.ComboBox;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Image = System.Windows.Controls.Image;
using Point = System.Windows.Point;
using TextBox = System.Windows.Controls.TextBox;
using VerticalAlignment = System.Windows.VerticalAlignment;
using System.Windows.Interop;

namespace FennoLio
{
    public partial class HomeWindow : Window
    {
        /// <summary>
        /// Every failure path, including a thrown exception, ends in HideNotification, so a broken
        /// fetch never leaves a stale badge showing.
        /// </summary>
        private async Task RefreshNotifications()
        {
            try
            {
                // The list is emptied before the request, so after a failed fetch it holds no
                // items from an earlier call.
                _lastNotifications.Clear();
                using (var http = new HttpClient())
                {
                    http.Timeout = TimeSpan.FromSeconds(12);
                    // The session token goes out as a Bearer token on each request from this
                    // short-lived client.
                    http.DefaultRequestHeaders.Authorization =
                        new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _session.Token);
                    var langNow = Uri.EscapeDataString(GetApiLang());
                    var url = $"https://launcher.example/api/launcher/notifications?lang={langNow}";
                    using var res = await http.GetAsync(url);
                    var body = await res.Content.ReadAsStringAsync();
                    // The body is read before the status check but is used only when the status is
                    // a success.
                    if (!res.IsSuccessStatusCode)
                    {
                        HideNotification();
                        return;
                    }

                    var root = JObject.Parse(body);
                    // A response that parses but reports success as false is treated like an HTTP
                    // failure.
                    if (!root.Value<bool>("success"))
                    {
                        HideNotification();
                        return;
                    }
                    {
                        var arr = root["notifications"] as JArray;
                        if (arr != null)
                        {
                            foreach (var token in arr)
                            {
                                // Missing fields fall back to id 0, empty title and message, and
                                // unread; Url may stay null.
                                _lastNotifications.Add(new NotificationItem
                                {
                                    Id = token.Value<int?>("id") ?? 0,
                                    Title = token.Value<string>("title") ?? "",
                                    Message = token.Value<string>("message") ?? "",
                                    Url = token.Value<string>("url"),
                                    Read = token.Value<bool?>("read") ?? false
                                });
                            }
                            var unread = _lastNotifications.Where(x => !x.Read).ToList();
                            // The link prefers the first unread item's Url and falls back to the
                            // first item overall, for example when that unread item has a null
                            // Url.
                            _nextNotificationUrl = unread.FirstOrDefault()?.Url ?? _lastNotifications.FirstOrDefault()?.Url;
                            if (unread.Count > 0)
                            {
                                ShowNotification(unread.Count);
                            }
                            else
                            {
                                HideNotification();
                            }
                            // Returning here skips the HideNotification below, which runs only
                            // when "notifications" is not an array.
                            return;
                        }
                    }
                    HideNotification();
                }
            }
            catch
            {
                HideNotification();
            }
        }

        /// <summary>
        /// The info text, progress bar and button all end in a settled state on every path except
        /// the caller's own cancellation.
        /// </summary>
        private async Task ScanPatchStatusAsync(string expansion, string clientPath, TextBlock info, ProgressBar bar, Button playBtn, bool forceRefresh, CancellationToken ct)
        {
            try
            {
                // Cleanup runs on the thread pool and is not awaited, so it overlaps the scan
                // below.
                _ = Task.Run(() => CleanInvalidPatchesAsync(expansion, clientPath, info), ct);

                // The fingerprint is part of both cache checks, so a changed fingerprint forces a
                // fresh scan.
                var fingerprint = MakeClientFingerprint(expansion, clientPath);

                // All four conditions must hold; for example, a record checked 11 hours ago for
                // the same path and fingerprint is reused, but one checked 13 hours ago is not.
                if (!forceRefresh &&
                    _persistScanCache.TryGetValue(expansion, out var persisted) &&
                    string.Equals(persisted.ClientPath, clientPath, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(persisted.Fingerprint, fingerprint, StringComparison.OrdinalIgnoreCase) &&
                    DateTime.UtcNow - persisted.LastCheckUtc < TimeSpan.FromHours(12))
                {
                    // Controls are updated only through the dispatcher, and the indeterminate bar
                    // is reset before the state is shown.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        bar.IsIndeterminate = false;
                        bar.Value = 0;
                        if (persisted.Missing > 0)
                        {
                            SetLauncherButtonState(playBtn, LauncherState.Update);
                            Ui(info, $"Updates available: {persisted.Missing} file(s)");
                            return;
                        }
                        SetLauncherButtonState(playBtn, LauncherState.Play);
                        Ui(info, L("Patch.UpToDate"));
                    });
                    return;
                }

                // The in-memory key joins expansion and fingerprint, so each expansion's cached
                // result is kept apart.
                var cacheKey = expansion + "|" + fingerprint;
                if (!forceRefresh &&
                    _scanCache.TryGetValue(cacheKey, out var rec) &&
                    DateTime.UtcNow - rec.CheckedUtc < TimeSpan.FromMinutes(10))
                {
                    await Dispatcher.InvokeAsync(() =>
                    {
                        bar.IsIndeterminate = false;
                        bar.Value = 0;
                        if (rec.Missing > 0)
                        {
                            SetLauncherButtonState(playBtn, LauncherState.Update);
                            Ui(info, $"Updates available: {rec.Missing} file(s)");
                            return;
                        }
                        SetLauncherButtonState(playBtn, LauncherState.Play);
                        Ui(info, L("Patch.UpToDate"));
                    });
                    return;
                }

                using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // The linked source ends on either the caller's token or the timeout: 6
                    // seconds when refresh is forced, 12 otherwise.
                    cts.CancelAfter(TimeSpan.FromSeconds(forceRefresh ? 6 : 12));
                    var (items, manifestTag) = await PatchService.GetPatchlist(expansion, cts.Token);
                    var plan = await PatchService.PlanActionsFastAsync(expansion, clientPath, items, false, cts.Token);

                    // The tuple stores the check time, the number of files to download and the
                    // manifest tag, in that order.
                    _scanCache[cacheKey] = (DateTime.UtcNow, plan.ToDownload.Count, manifestTag);
                    // The same result is recorded for the 12-hour persisted check at the start of
                    // this method.
                    SaveScanCache(expansion, new ScanCacheRecord
                    {
                        ClientPath = clientPath,
                        ManifestTag = manifestTag,
                        Fingerprint = fingerprint,
                        LastCheckUtc = DateTime.UtcNow,
                        Missing = plan.ToDownload.Count
                    });

                    await Dispatcher.InvokeAsync(() =>
                    {
                        bar.IsIndeterminate = false;
                        bar.Value = 0;
                        if (plan.ToDownload.Count > 0)
                        {
                            SetLauncherButtonState(playBtn, LauncherState.Update);
                            Ui(info, $"Updates available: {plan.ToDownload.Count} file(s)");
                            return;
                        }
                        SetLauncherButtonState(playBtn, LauncherState.Play);
                        Ui(info, L("Patch.UpToDate"));
                    });
                }
            }
            // Only the caller's cancellation is silent; a timeout of the linked source is a failure.
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                // On any other failure, including the timeout, the button falls back to Play and
                // the error text is shown.
                await Dispatcher.InvokeAsync(() =>
                {
                    bar.IsIndeterminate = false;
                    bar.Value = 0;
                    SetLauncherButtonState(playBtn, LauncherState.Play);
                    Ui(info, Lf("Patch.ScanFailed", ex.Message));
                });
            }
        }
    }
}
