using IxdeTro.Core.Engine;
using IxdeTro.Core.Streams;
using IxdeTro.Core.Util;

namespace IxdeTro.App;

/// <summary>
/// Installs the free companion tools on a machine that doesn't have them yet.
/// The exe ships no engines, so IxdeTro fetches helpers such as yt-dlp when
/// they are needed, in the same way that Windows fetches the runtimes it needs.
///
/// Every place that wants a helper calls in here. <see cref="HelperSetupWindow"/>
/// is the dialog that asks before installing.
/// </summary>
public static class HelperSetup
{
    /// <summary>Stops two installs running at once. Two downloads are
    /// fine, but two of <i>one thing</i> leave files locked for nobody.</summary>
    static readonly SemaphoreSlim OneAtATime = new(1, 1);

    /// <summary>Stops two <i>checks</i> for a newer yt-dlp from racing each other.
    /// It is separate from <see cref="OneAtATime"/>, so that re-checking yt-dlp
    /// is neither blocked by it nor the thing that takes it.</summary>
    static readonly SemaphoreSlim UpdateGate = new(1, 1);

    /// <summary>The helpers that aren't available on this machine with the
    /// current settings.</summary>
    public static List<Helper> Missing(AppSettings settings)
        => HelperInstaller.All.Where(h => !HelperInstaller.IsAvailable(h, settings)).ToList();

    /// <summary>The helpers' names as a comma-separated list.</summary>
    public static string Describe(IEnumerable<Helper> helpers)
        => string.Join(", ", helpers.Select(h => h.Name));

    /// <summary>
    /// Installs the helpers named. <paramref name="status"/> gets a
    /// plain-English line for UI that has somewhere to put one. <paramref
    /// name="fraction"/> covers the <i>whole job</i>: 0..1 across the whole
    /// list, not restarting for each file. A bar going 0→1→0→1 teaches a user
    /// that the download is stuck.
    ///
    /// Returns null on success and a message otherwise. The caller decides
    /// what a failure costs.
    /// </summary>
    public static async Task<string?> InstallAsync(DownloadManager mgr, IReadOnlyList<Helper> helpers,
        Action<string> status, Action<double>? fraction = null, CancellationToken ct = default)
    {
        // An empty list reports success without taking the gate, so it never returns "busy".
        if (helpers.Count == 0) return null;

        // One install at a time. Two installs of the SAME helper are two writers
        // heading for the same destination, and whichever renames last wins
        // while the other falls over on a locked file. The boot auto-install
        // can still be running when someone presses the consent dialog's
        // Install button, so this is guarded rather than hoped about.
        if (!await OneAtATime.WaitAsync(0))
        {
            // WaitAsync(0) doesn't queue. A second caller is turned away at once instead of
            // waiting for the first install to finish and then repeating it.
            status("Helpers are already being installed…");
            return "busy";
        }

        // This is the highest overall fraction reported so far, so the bar only ever moves
        // forward. Step() reads and writes it.
        double shown = 0;
        try
        {
            for (var i = 0; i < helpers.Count; i++)
            {
                var h = helpers[i];
                // The loop variable is copied because the progress callback runs later, off this
                // iteration.
                var index = i;
                var step = helpers.Count > 1 ? $"({i + 1}/{helpers.Count}) " : "";

                var stepDone = false;
                var report = new Progress<(long Done, long Total)>(p =>
                {
                    // Progress reports are posted, so a late one can arrive
                    // after the step has finished. Reporting it would repaint
                    // the status line with a download that is already done.
                    if (stepDone) return;
                    status(p.Total > 0
                        ? $"{step}Downloading {h.Name}… {Format.Bytes(p.Done)} of {Format.Bytes(p.Total)}"
                        : $"{step}Downloading {h.Name}… {Format.Bytes(p.Done)}");
                    // With three helpers, the second at 40% reports (1 + 0.4) / 3 ≈ 0.47. An
                    // unknown total moves the text but not the bar.
                    if (p.Total > 0) Step(index, helpers.Count, (double)p.Done / p.Total);
                });

                status(step + "Downloading " + h.Name + "…");
                try
                {
                    await mgr.InstallHelperAsync(h, report, ct);
                }
                finally
                {
                    // This is in finally so that reports arriving after a failed or cancelled step
                    // are dropped as well.
                    stepDone = true;
                }
                // Marks the step complete even if the download never reported a total.
                Step(i, helpers.Count, 1);
            }

            // The update stamp is set only after every helper in the list succeeded. Any failure
            // skips it through the catch.
            if (helpers.Contains(HelperInstaller.YtDlpHelper))
                mgr.Settings.LastYtDlpUpdate = DateTime.Now;

            status("✓ Installed " + Describe(helpers) + ".");
            return null;
        }
        catch (OperationCanceledException)
        {
            status("Cancelled.");
            // The caller compares against this exact string to tell a cancel from a failure.
            return "cancelled";
        }
        catch (Exception ex)
        {
            var msg = "Couldn't install: " + ex.Message;
            status(msg);
            return msg;
        }
        finally
        {
            // The gate is released only on paths that acquired it. The "busy" return leaves before
            // the try.
            OneAtATime.Release();
        }

        // A bar that goes backwards is worse than one that doesn't move:
        // reports can land out of order.
        void Step(int index, int count, double within)
        {
            // index is whole steps done, and within is 0..1 inside the current step. Dividing by
            // count keeps f in 0..1.
            var f = (index + within) / count;
            if (f < shown) return;
            shown = f;
            fraction?.Invoke(f);
        }
    }

    /// <summary>Refreshes yt-dlp at launch when auto-update is switched on.</summary>
    public static async Task AutoUpdateYtDlpAsync(DownloadManager mgr)
    {
        if (!mgr.Settings.AutoUpdateYtDlp) return;
        // At launch a yt-dlp fetched within the last hour counts as fresh, so a quick restart
        // doesn't fetch again.
        await UpdateYtDlpAsync(mgr, TimeSpan.FromHours(1));
    }

    /// <summary>
    /// Fetches a fresh yt-dlp if the last one is older than <paramref name="maxAge"/>.
    /// This only happens when the yt-dlp in use lives in IxdeTro's tools directory.
    /// </summary>
    public static async Task<bool> UpdateYtDlpAsync(DownloadManager mgr, TimeSpan maxAge)
    {
        var s = mgr.Settings;
        // A yt-dlp found anywhere other than the tools directory is left alone.
        var path = YtDlp.Find(s.YtDlpPath);
        if (path is null || !string.Equals(Path.GetDirectoryName(path), HelperInstaller.ToolsDir,
                StringComparison.OrdinalIgnoreCase))
            return false;

        // WaitAsync before the throttle. Otherwise two checks racing here both
        // see the hour as overdue and both fetch, all on one exe.
        await UpdateGate.WaitAsync();
        try
        {
            // Never stamped means that an update is due now.
            if (s.LastYtDlpUpdate is DateTime d && DateTime.Now - d < maxAge) return false;

            // A background check has nobody watching a status line.
            if (await InstallAsync(mgr, [HelperInstaller.YtDlpHelper], _ => { }) is not null)
                return false;
            // InstallAsync already set this stamp in memory. Setting it again here keeps the stamp
            // and the Save together.
            s.LastYtDlpUpdate = DateTime.Now;
            // Only this path saves the stamp. A failed install leaves it unset, so the next check
            // tries again.
            s.Save();
            return true;
        }
        finally
        {
            UpdateGate.Release();
        }
    }
}
