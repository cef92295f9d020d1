/*
 * Tracks one running patch for an expansion so it can outlive the view that started it. The
 * download reports through the IProgress from CreateProgress, which stores the latest done, total
 * and text and forwards them to whichever ProgressBar and TextBlock are attached. AttachUi and
 * DetachUi swap those controls, and a newly attached pair is filled at once from the stored
 * values. The controls are held as weak references, so a discarded view is not kept alive by the
 * job.
 */
using System.Windows.Controls;
using System.Threading;

namespace FennoLio
{
    public sealed class PatchJob : IDisposable
    {
        private WeakReference<ProgressBar>? _barRef;
        private WeakReference<TextBlock>? _infoRef;

        public string Expansion { get; }
        public CancellationTokenSource Cts { get; } = new CancellationTokenSource();
        public Task? RunningTask { get; set; }
        public string LastNow { get; private set; } = "";
        public long LastDone { get; private set; }
        public long LastTotal { get; private set; }

        public PatchJob(string expansion) => Expansion = expansion;

        public void Cancel()
        {
            // Exceptions are swallowed, so calling Cancel after Dispose does nothing instead of
            // throwing.
            try { Cts.Cancel(); } catch { }
        }

        public void Dispose()
        {
            try { Cts.Cancel(); } catch { }
            // Cancelling first lets running work see the token cancelled before the source is
            // disposed.
            Cts.Dispose();
        }

        /// <summary>
        /// Napojí právě používané UI controly (po znovuvytvoření ExpansionView nebo nové instalaci).
        /// Aktualizuje je hned z posledně uloženého stavu.
        /// </summary>
        public void AttachUi(ProgressBar bar, TextBlock info, System.Windows.Threading.Dispatcher dispatcher)
        {
            _barRef = new WeakReference<ProgressBar>(bar);
            _infoRef = new WeakReference<TextBlock>(info);
            // Hned naplnit UI z uloženého stavu
            dispatcher.BeginInvoke(new Action(() => UpdateUi(bar, info)));
        }

        /// <summary>Aktuální UI může zmizet, patch dál běží v pozadí.</summary>
        public void DetachUi()
        {
            // Only the references are cleared; stored progress keeps updating, ready for the next
            // AttachUi.
            _barRef = null;
            _infoRef = null;
        }

        /// <summary>Vrací IProgress&lt;(done,total,now)&gt; volaný z downloadu.</summary>
        public IProgress<(long done, long total, string now)> CreateProgress(System.Windows.Threading.Dispatcher dispatcher)
        {
            // The Last* values are stored even when no UI is attached, which is what lets a later
            // AttachUi show current progress.
            return new Progress<(long done, long total, string now)>(tuple =>
            {
                LastDone = tuple.done;
                LastTotal = tuple.total;
                LastNow = tuple.now;

                ProgressBar? bar = null;
                TextBlock? info = null;
                if (_barRef?.TryGetTarget(out var b) == true) bar = b;
                if (_infoRef?.TryGetTarget(out var i) == true) info = i;
                // Nothing is queued while detached or after both controls have been collected.
                if (bar is null && info is null) return;

                // References are read again inside the queued action because the UI may be
                // detached or replaced between queueing and running; the stored values are shown
                // rather than this tuple, so the newest state wins.
                dispatcher.BeginInvoke(new Action(() =>
                {
                    ProgressBar? latestBar = null;
                    TextBlock? latestInfo = null;
                    if (_barRef?.TryGetTarget(out var bb) == true) latestBar = bb;
                    if (_infoRef?.TryGetTarget(out var ii) == true) latestInfo = ii;

                    if (latestBar != null && latestInfo != null)
                    {
                        UpdateUi(latestBar, latestInfo);
                    }
                    else
                    {
                        if (latestBar != null) UpdateBarOnly(latestBar);
                        if (latestInfo != null) latestInfo.Text = LastNow;
                    }
                }));
            });
        }

        private void UpdateUi(ProgressBar bar, TextBlock info)
        {
            UpdateBarOnly(bar);
            info.Text = LastNow;
        }

        /// <summary>
        /// Percent is clamped to 0–100 and stays 0 while total is unknown. Example: done 300 and
        /// total 1200 give 25.
        /// </summary>
        private void UpdateBarOnly(ProgressBar bar)
        {
            double percent = 0;
            if (LastTotal > 0)
            {
                percent = (LastDone * 100.0) / LastTotal;
                if (percent < 0) percent = 0;
                if (percent > 100) percent = 100;
            }
            bar.Value = percent;

            // Tags the bar once, on the first real progress, and never overwrites a Tag that is
            // already set.
            if (bar.Tag == null && (LastDone > 0 || LastTotal > 0))
                bar.Tag = "patching";
        }
    }
}
