/*
 * Tracks one expansion's patching run, which can work with no window attached and be shown in one
 * later. The caller starts the work, stores it in RunningTask and hands it the reporter from
 * CreateProgress. Each report saves the latest done, total and status text. If a progress bar or
 * text block is still alive, it also repaints them through the dispatcher. AttachUi repaints at
 * once from the saved snapshot, and DetachUi drops the controls while the work keeps running.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace FennoLio.Services
{
    /// <summary>
    /// Instance que representa a operação de patching de 1 expansão (VANA/WOTG).
    /// Pode existir sem UI (em background) e conectar-se depois (Attach/Detach).
    /// </summary>
    public sealed class PatchJob : IDisposable
    {
        public string Expansion { get; }
        public CancellationTokenSource Cts { get; }
        public Task? RunningTask { get; set; }
        public CancellationToken CancelToken => Cts.Token;

        // Último snapshot de progresso; usado ao “attach” para repintar rápido.
        public long LastDone { get; private set; }
        public long LastTotal { get; private set; }
        public string LastNow { get; private set; }

        /// <summary>
        /// Weak references let a closed window's controls be collected even though this job
        /// outlives them.
        /// </summary>
        private WeakReference<ProgressBar>? _barRef;
        private WeakReference<TextBlock>? _infoRef;

        public PatchJob(string expansion)
        {
            Expansion = expansion;
            Cts = new CancellationTokenSource();
            LastNow = "";
        }

        public void Cancel()
        {
            // Exceptions are swallowed, for example when the token source was already disposed.
            try { Cts.Cancel(); } catch { /* ignore */ }
        }

        public void Dispose()
        {
            try { Cts.Cancel(); } catch { }
            // After this, reading CancelToken throws ObjectDisposedException, so the running work
            // must no longer depend on it.
            Cts.Dispose();
        }

        public void AttachUi(ProgressBar bar, TextBlock info, Dispatcher dispatcher)
        {
            _barRef = new WeakReference<ProgressBar>(bar);
            _infoRef = new WeakReference<TextBlock>(info);

            // “repaint” imediato com o último estado conhecido
            dispatcher.BeginInvoke(new Action(() =>
            {
                // Paints the controls passed in directly, not through the weak references, using
                // whatever snapshot exists when the dispatcher runs this.
                UpdateUi(bar, info);
            }));
        }

        public void DetachUi()
        {
            _barRef = null;
            _infoRef = null;
        }

        /// <summary>
        /// Progress&lt;T&gt; runs the handler on the SynchronizationContext current at this call,
        /// or on the thread pool if there is none; the snapshot is written there, while the repaint
        /// is still queued on the given dispatcher.
        /// </summary>
        public IProgress<(long Done, long Total, string Now)> CreateProgress(Dispatcher dispatcher)
        {
            return new Progress<(long Done, long Total, string Now)>(tuple =>
            {
                // actualiza buffer local
                LastDone = tuple.Done;
                LastTotal = tuple.Total;
                LastNow = tuple.Now;

                // tenta actualizar UI se existir
                if ((_barRef == null || !_barRef.TryGetTarget(out _)) &&
                    (_infoRef == null || !_infoRef.TryGetTarget(out _)))
                {
                    // UI não anexada (ou foi destruída) -> nada a fazer; job continua a correr
                    return;
                }

                // Reached when at least one control is alive; either may die before the queued
                // action runs, so both are fetched again inside it.
                dispatcher.BeginInvoke(new Action(() =>
                {
                    ProgressBar? bar = null;
                    TextBlock? info = null;
                    _barRef?.TryGetTarget(out bar);
                    _infoRef?.TryGetTarget(out info);
                    if (bar != null && info != null)
                        UpdateUi(bar, info);
                    else
                    {
                        // fallback (algo destruiu a UI entretanto):
                        if (bar != null) UpdateBarOnly(bar);
                        // With only the text block alive, the status text is still refreshed.
                        if (info != null)
                            info.Text = BuildStatusTextWithLimiter(LastNow);
                    }
                }));
            });
        }


        private void UpdateUi(ProgressBar bar, TextBlock info)
        {
            UpdateBarOnly(bar);

            info.Text = BuildStatusTextWithLimiter(LastNow);
        }

        private void UpdateBarOnly(ProgressBar bar)
        {
            double pct = 0.0;
            if (LastTotal > 0)
            {
                // A total of 0 or less leaves the bar at 0 and avoids division by zero; for
                // example, 250 done of 1000 gives 25, and the clamps keep a done above total at
                // 100.
                pct = (LastDone * 100.0 / LastTotal);
                if (pct < 0) pct = 0;
                if (pct > 100) pct = 100;
            }

            bar.Value = pct;
            // The tag is set only once there is progress and never replaces a tag already present.
            if (bar.Tag == null && (LastDone > 0 || LastTotal > 0))
                bar.Tag = "patching";
        }

        private static string BuildStatusTextWithLimiter(string baseText)
        {
            try
            {
                // Any failure while reading limiter settings falls back to the plain text.
                var (unlimited, kbps) = FennoLio.Services.SettingsService.GetLimiter();
                if (!unlimited && kbps > 0)
                {
                    return baseText + " (Limit " + FormatLimit(kbps) + ")";
                }
            }
            catch { /* ignore */ }

            return baseText;
        }

        private static string FormatLimit(int kbps)
        {
            // For example, 1536 gives "1.5 MB/s", 1024 gives "1 MB/s", and 512 gives "512 KB/s".
            if (kbps >= 1024)
            {
                double mb = kbps / 1024.0;
                return mb.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " MB/s";
            }
            return kbps.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " KB/s";
        }

    }
}
