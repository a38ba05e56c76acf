/*
 * Shows one window per download, tracking its progress until it finishes and then switching to a
 * summary with buttons to open the file or its folder. Static entry points keep a registry of open
 * windows keyed by the download's Id, so a download never gets a second window, and each window
 * removes itself from the registry when it closes. While a window is open, a 250 ms timer calls
 * Refresh, which copies the item's counters into the header, the taskbar and the detail fields,
 * and rebuilds the connection list in place. When the item reaches Completed, OnFinished runs once
 * and either closes the window or calls ShowComplete, which stops the timer. The limiter tab
 * stores a per-item speed limit and saves it through the manager.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using IxdeTro.Core.Engine;
using IxdeTro.Core.Models;
using IxdeTro.Core.Util;

namespace IxdeTro.App
{
    public partial class DownloadProgressWindow : Window
    {
        /// <summary>
        /// The download shown here; the timer reads its counters on every tick, so it is never
        /// replaced.
        /// </summary>
        private readonly DownloadItem _item;
        private readonly DownloadManager _mgr;
        /// <summary>
        /// Drives Refresh every 250 ms until ShowComplete stops it or the window closes.
        /// </summary>
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Set by Refresh and read by MainBar_ValueChanged, so the percent label only shows a
        /// percentage once the size is known.
        /// </summary>
        private bool _knowsSize;
        /// <summary>This window's cascade position, set by PlaceCascaded.</summary>
        private int _cascade;

        /// <summary>
        /// Bound to ConnectionList. UpdateConnections edits it in place, matching rows by key, so
        /// existing rows are kept rather than replaced.
        /// </summary>
        private readonly System.Collections.ObjectModel.ObservableCollection<ConnectionRow> _rows
            = new System.Collections.ObjectModel.ObservableCollection<ConnectionRow>();
        /// <summary>
        /// Per-row history used by RowSpeed: the byte count and time at the last refresh and the
        /// smoothed speed. It uses the same keys as the rows.
        /// </summary>
        private readonly Dictionary<long, (long Bytes, DateTime At, double Speed)> _rowSpeed
            = new Dictionary<long, (long, DateTime, double)>();
        /// <summary>
        /// Counts only the time the item is active; Refresh starts and stops it as the status
        /// changes.
        /// </summary>
        private readonly Stopwatch _elapsed = new Stopwatch();
        /// <summary>
        /// Set by OnFinished and ShowComplete so that completion handling runs only once.
        /// </summary>
        private bool _completeShown;
        /// <summary>
        /// When true, Refresh skips the segment map and connection list.
        /// </summary>
        private bool _detailsHidden;
        /// <summary>
        /// True only inside the constructor, so Limit_Changed ignores the checkbox changes made
        /// while the window is being set up.
        /// </summary>
        private bool _loading;

        private void MainBar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The bar runs from 0 to 100. Without a known size, Refresh writes the downloaded byte
            // count into this label instead.
            if (_knowsSize) PercentText.Text = e.NewValue.ToString("0.0") + "%";
            // The taskbar expects a fraction, so 42.5 on the bar becomes 0.425.
            if (TaskbarItemInfo != null) TaskbarItemInfo.ProgressValue = e.NewValue / 100.0;
        }

        /// <summary>
        /// Static registry, at most one window per download Id. Entries are added in ShowFor and
        /// removed by each window's Closed handler.
        /// </summary>
        private static readonly Dictionary<Guid, DownloadProgressWindow> OpenWindows
            = new Dictionary<Guid, DownloadProgressWindow>();

        // ---------- public entry points ----------

        public static void ShowFor(DownloadItem item, bool complete = false)
        {
            // A download that already has a window gets that window back, shown and restored from
            // minimized, rather than a new one.
            if (!OpenWindows.TryGetValue(item.Id, out var win))
            {
                win = new DownloadProgressWindow(item);
                // The lowest cascade position no open window holds, so the first window takes
                // offset zero and a closed window's place is used again before a new one.
                win.PlaceCascaded(Enumerable.Range(0, OpenWindows.Count + 1)
                    .First(i => OpenWindows.Values.All(w => w._cascade != i)));
                OpenWindows[item.Id] = win;
                win.Show();
                Popup.BringToFront(win);
            }
            else
            {
                if (!win.IsVisible) win.Show();
                if (win.WindowState == WindowState.Minimized) win.WindowState = WindowState.Normal;
                Popup.BringToFront(win);
            }

            // Switches to the finished view whether the window is new or reused.
            if (complete) win.ShowComplete();
        }

        public static bool IsOpenFor(Guid id) => OpenWindows.ContainsKey(id);

        public static void CloseFor(Guid id)
        {
            if (OpenWindows.TryGetValue(id, out var win)) win.Close();
        }

        public static void CloseAll()
        {
            // Close runs the Closed handler, which removes the entry from OpenWindows, so the loop
            // walks a copy to avoid changing the dictionary while enumerating it.
            foreach (var w in OpenWindows.Values.ToList()) w.Close();
        }

        private DownloadProgressWindow(DownloadItem item)
        {
            _mgr = App.Manager;
            _loading = true;
            // _loading is already true here, so checkbox events raised during setup reach
            // Limit_Changed and return at once.
            InitializeComponent();
            _item = item;
            // Starts as indeterminate; the first Refresh picks the real state.
            TaskbarItemInfo = new System.Windows.Shell.TaskbarItemInfo
            { ProgressState = System.Windows.Shell.TaskbarItemProgressState.Indeterminate };

            ConnectionList.ItemsSource = _rows;
            SegmentMap.Item = item;

            // Categories without their own glyph or brush use the "Other" entry.
            HeaderGlyph.Text = CategoryVisuals.Glyphs.TryGetValue(item.Category, out var g)
                ? g : CategoryVisuals.Glyphs["Other"];
            HeaderGlyph.Foreground = CategoryVisuals.Brushes.TryGetValue(item.Category, out var b)
                ? b : CategoryVisuals.Brushes["Other"];

            LimitBox.IsChecked = item.ItemSpeedLimitKBps > 0;
            // When there is no limit, 500 is offered as the starting value for the box.
            LimitValue.Text = item.ItemSpeedLimitKBps > 0 ? item.ItemSpeedLimitKBps.ToString() : "500";
            LimitValue.IsEnabled = LimitBox.IsChecked == true;
            if (item.IsSite) LimitNote.Text =
                "For YouTube / site videos the limit is handed to yt-dlp, so it takes effect the next time this download starts (pause and resume to apply it now).";
            ShowCompleteBox.IsChecked = _mgr.Settings.ShowCompleteWindow;

            // Streams, site downloads, and browser or captured downloads each relabel the map and
            // the range column; a plain download keeps the labels from the markup.
            if (item.IsStream)
            {
                MapLabel.Text = "Video parts (each cell is one part of the stream)";
                RangeHeader.Text = "PART";
            }
            else if (item.IsSite)
            {
                MapLabel.Text = "Progress (downloaded by yt-dlp)";
                RangeHeader.Text = "TASK";
            }
            else if (item.IsBrowser || item.IsCaptured)
            {
                MapLabel.Text = item.IsCaptured
                    ? "Progress (YouTube picture and sound, side by side)"
                    : "Progress (downloaded by the browser)";
                RangeHeader.Text = "TASK";
            }

            // Only time spent active counts toward the elapsed total.
            if (item.IsActive) _elapsed.Start();
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            _timer.Tick += (_, _) => Refresh();
            _timer.Start();
            // Closing stops the timer and frees this download's registry slot, so a later ShowFor
            // builds a fresh window.
            Closed += (_, _) => { _timer.Stop(); OpenWindows.Remove(_item.Id); };
            // Cleared before the first ShowComplete or Refresh, so later limit changes are handled
            // normally.
            _loading = false;

            // An item that is already complete goes straight to the summary; any other item is
            // refreshed now instead of waiting for the first tick.
            if (item.Status == DownloadStatus.Completed) ShowComplete();
            else Refresh();
        }

        private void PlaceCascaded(int index)
        {
            // Stack extra progress windows so they do not pile up exactly on top
            // of each other when several downloads are opened at once.
            _cascade = index;
            var area = SystemParameters.WorkArea;
            // The offset repeats every eight windows: index 3 shifts 84 px right and down, and
            // index 9 shifts only 28 px.
            double step = 28 * (index % 8);
            // Puts the window 120 px left of centre but at least 20 px from the work area's edge.
            // On a 1920 px wide area with a 600 px window, that gives 540 + step.
            Left = area.Left + Math.Max(20, (area.Width - Width) / 2 - 120) + step;
            Top = area.Top + 80 + step;
        }

        // ---------- refresh ----------

        private void Refresh()
        {
            // Recomputes the downloaded total before anything reads it.
            _item.RecalcDownloaded();

            if (_item.Status == DownloadStatus.Completed)
            {
                // The first refresh that sees Completed hands over to OnFinished. The progress
                // fields are not updated again after that.
                if (!_completeShown) OnFinished();
                return;
            }

            if (_item.IsActive && !_elapsed.IsRunning) _elapsed.Start();
            if (!_item.IsActive && _elapsed.IsRunning) _elapsed.Stop();

            double progress = _item.Progress;
            // Streams count as sized even without a byte total, because their progress comes from
            // finished parts.
            bool knowsSize = _item.TotalBytes > 0 || _item.IsStream;
            _knowsSize = knowsSize;

            FileNameText.Text = _item.FileName;
            FileNameText.ToolTip = _item.FullPath;
            // For example "42% movie.mp4"; the percent prefix is left off when the size is
            // unknown.
            Title = (knowsSize ? progress.ToString("0") + "% " : "") + _item.FileName;
            if (!knowsSize) PercentText.Text = Format.Bytes(_item.DownloadedBytes);
            Smooth.SetValue(MainBar, progress);
            SpeedBig.Text = _item.IsActive && _item.Speed > 0 ? Format.Bytes((long)_item.Speed) + "/s" : "";
            Graph.AddSample(_item.IsActive ? _item.Speed : 0);

            // The ≈ marks a stream's total as an estimate.
            SizeValue.Text = _item.TotalBytes > 0 ? (_item.IsStream ? "≈ " : "") + Format.Bytes(_item.TotalBytes) : "Unknown";
            DownloadedValue.Text = knowsSize
                ? Format.Bytes(_item.DownloadedBytes) + " (" + progress.ToString("0.0") + "%)"
                : Format.Bytes(_item.DownloadedBytes);
            RateValue.Text = _item.IsActive && _item.Speed > 0 ? Format.Bytes((long)_item.Speed) + "/s" : "—";
            EtaValue.Text = string.IsNullOrEmpty(_item.EtaText) ? "—" : _item.EtaText;
            ResumeValue.Text = _item.ResumeText;
            // Shown only after a full second, so a fresh window displays a dash rather than zero.
            ElapsedValue.Text = _elapsed.Elapsed.TotalSeconds >= 1 ? Format.Duration(_elapsed.Elapsed) : "—";
            UrlValue.Text = _item.Url;
            UrlValue.ToolTip = _item.Url;

            (string line, string fillKey) = _item.Status switch
            {
                DownloadStatus.Connecting => ("Connecting…", "AccentBrush"),
                DownloadStatus.Downloading => ("Receiving data…", "AccentBrush"),
                DownloadStatus.Queued => ("Waiting in queue", "FaintBrush"),
                DownloadStatus.Paused => ("Paused", "WarningBrush"),
                DownloadStatus.Error => ("Stopped with an error", "DangerBrush"),
                _ => ("", "FaintBrush")
            };
            StatusLine.Text = line;
            // Resource references keep the dot and bar colours following the active theme brushes.
            StatusDot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, fillKey);
            MainBar.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty,
                _item.Status == DownloadStatus.Paused ? "WarningBrush"
                : _item.Status == DownloadStatus.Error ? "DangerBrush" : "AccentBrush");
            ErrorText.Text = _item.Error ?? "";
            ErrorText.Visibility = _item.Status == DownloadStatus.Error
                ? Visibility.Visible : Visibility.Collapsed;

            // Queued items count as running, so the button offers Pause and the item can be taken
            // out of the queue.
            bool running = _item.IsActive || _item.Status == DownloadStatus.Queued;
            PauseButton.Content = running ? "Pause" : "Resume";
            PauseButton.Tag = running ? "\uE769" : "\uE768";

            // Paused and error override everything else. Otherwise a known size gives a normal bar
            // and an unknown size an indeterminate one.
            if (TaskbarItemInfo != null)
                TaskbarItemInfo.ProgressState = _item.Status == DownloadStatus.Paused
                    ? System.Windows.Shell.TaskbarItemProgressState.Paused
                    : _item.Status == DownloadStatus.Error
                        ? System.Windows.Shell.TaskbarItemProgressState.Error
                        : knowsSize
                            ? System.Windows.Shell.TaskbarItemProgressState.Normal
                            : System.Windows.Shell.TaskbarItemProgressState.Indeterminate;

            // While the details are collapsed, this per-tick work is skipped; DetailsToggle_Click
            // refreshes once they are shown again.
            if (!_detailsHidden)
            {
                SegmentMap.InvalidateVisual();
                // Each part's list shows one row per visible connection rather
                // than rebuilding the whole list on every refresh.
                UpdateConnections();
            }
        }

        private void UpdateConnections()
        {
            var now = DateTime.UtcNow;
            // Builds the desired rows in display order as key plus fill action. Rows are then
            // reconciled against _rows, so an unchanged connection keeps its row object.
            var target = new List<(long Key, Action<ConnectionRow> Fill)>();

            if (_item.IsSite || _item.IsBrowser || _item.IsCaptured)
            {
                // Downloaded by something else (yt-dlp, the browser, the
                // companion's own segments) that IxdeTro cannot split, so the
                // progress is shown as one row instead of empty parts.
                long done = _item.DownloadedBytes, total = _item.TotalBytes;
                // A single fixed key of 0 keeps this one row stable across refreshes.
                target.Add((0, r =>
                {
                    r.Number = "1";
                    r.Range = _item.IsBrowser ? "The browser (this site only lets the browser download it)"
                        : _item.IsCaptured ? "YouTube player links (picture and sound, joined at the end)"
                        : "yt-dlp (video and audio, merged at the end)";
                    r.Downloaded = Format.Bytes(done);
                    r.Progress = total > 0 ? done * 100.0 / total : 0;
                    r.IsActive = _item.IsActive;
                    r.IsDone = false;
                    r.Status = _item.IsActive ? "Receiving data…" : "Idle";
                    r.Speed = _item.IsActive && _item.Speed > 0 ? Format.Bytes((long)_item.Speed) + "/s" : "";
                }));
                PartsSummary.Text = "";
            }
            else if (_item.IsStream)
            {
                var parts = _item.SnapshotParts();
                int done = parts.Count(p => p.Done);
                PartsSummary.Text = parts.Count > 0 ? $"{done} of {parts.Count} parts done" : "";
                // All active parts come first, followed by at most three parts that are neither
                // done nor active, so the list stays short on streams with many parts.
                foreach (var part in parts.Where(p => p.Active).Concat(parts.Where(p => !p.Done && !p.Active).Take(3)))
                {
                    // Track 1, part 5 becomes 1,000,005, so as long as Index stays below one
                    // million, audio and video parts never share a key.
                    long key = part.Track * 1_000_000L + part.Index;
                    target.Add((key, r =>
                    {
                        // Audio parts get an "A" prefix and the header part shows "init", so they
                        // can be told apart from video part numbers.
                        r.Number = (part.Track == 1 ? "A" : "") + (part.IsInit ? "init" : part.Index.ToString());
                        r.Range = part.Track == 1 ? "audio track"
                            : part.IsInit ? "stream header"
                            : "part " + part.Index + " of " + parts.Count(x => x.Track == part.Track && !x.IsInit);
                        r.Downloaded = part.Bytes > 0 ? Format.Bytes(part.Bytes) : "";
                        r.Progress = part.Active ? 50 : 0; // size of a part is not known in advance
                        r.IsActive = part.Active;
                        r.IsDone = false;
                        r.Status = part.Active ? "Receiving data…" : "Waiting";
                        // Called for every listed part, so a part's speed history starts as soon
                        // as it appears in the list.
                        r.Speed = RowSpeed(key, part.Bytes, now);
                    }));
                }
            }
            else
            {
                var snap = _item.SnapshotSegments();
                PartsSummary.Text = snap.Count > 0
                    ? $"{snap.Count(s => s.Active)} live · {snap.Count(s => s.IsComplete)} finished · {snap.Count} parts"
                    : "";
                int number = 0;
                foreach (var seg in snap)
                {
                    // For a segment from 1000 to 1999, length is 1000 bytes. An End below zero means
                    // an open-ended range, and length becomes -1 so the range, total and bar fall back
                    // to the "from" form.
                    long length = seg.End >= 0 ? seg.End - seg.Start + 1 : -1;
                    // A fresh variable per iteration, so each fill action keeps its own number
                    // rather than the loop's final count.
                    int n = ++number;
                    // Rows are keyed by the segment's start offset, which stays the same while its
                    // bytes are being fetched.
                    target.Add((seg.Start, r =>
                    {
                        r.Number = n.ToString();
                        // Shows the end as exclusive, so bytes 1000 to 1999 read as 1000 → 2000.
                        r.Range = length > 0 ? Format.Bytes(seg.Start) + " → " + Format.Bytes(seg.End + 1)
                            : "from " + Format.Bytes(seg.Start);
                        r.Downloaded = length > 0 ? Format.Bytes(seg.Downloaded) + " / " + Format.Bytes(length)
                            : Format.Bytes(seg.Downloaded);
                        // Capped at 100 in case a segment reports more bytes than its length.
                        r.Progress = length > 0 ? Math.Min(100, seg.Downloaded * 100.0 / length) : 0;
                        r.IsActive = seg.Active;
                        r.IsDone = seg.IsComplete;
                        r.Status = seg.IsComplete ? "Finished"
                            : seg.Active ? "Receiving data…"
                            : (_item.IsActive ? "Waiting" : "Idle");
                        r.Speed = seg.Active ? RowSpeed(seg.Start, seg.Downloaded, now) : "";
                    }));
                }
            }

            // Drop rows that no longer have a connection, keep the rest.
            var wanted = new HashSet<long>(target.Select(t => t.Key));
            // Walks backwards so removals do not shift the indexes still to be checked.
            for (int i = _rows.Count - 1; i >= 0; i--)
                if (!wanted.Contains(_rows[i].Key)) _rows.RemoveAt(i);

            // For each target position, an existing row with that key is moved into place, and a
            // missing one is inserted, clamped to the end.
            for (int i = 0; i < target.Count; i++)
            {
                var (key, fill) = target[i];
                var row = _rows.FirstOrDefault(r => r.Key == key);
                if (row == null)
                {
                    row = new ConnectionRow(key);
                    _rows.Insert(Math.Min(i, _rows.Count), row);
                }
                else if (_rows.IndexOf(row) != i && i < _rows.Count)
                {
                    _rows.Move(_rows.IndexOf(row), i);
                }
                // Fills every row, new or reused, with current values.
                fill(row);
            }

            NoConnections.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        // Speed of a single connection is measured the same way the main graph
        // is: the change in bytes since the previous refresh.
        private string RowSpeed(long key, long bytes, DateTime now)
        {
            // The first call for a key has no history. It stores speed 0 and returns an empty
            // string, so a speed appears from the second refresh onward.
            double speed = 0;
            if (_rowSpeed.TryGetValue(key, out var prev))
            {
                double dt = (now - prev.At).TotalSeconds;
                // A zero time gap gives no rate, and a falling byte count is clamped to zero
                // rather than shown as negative.
                double raw = dt > 0 ? Math.Max(0, bytes - prev.Bytes) / dt : 0;
                // Smoothing mixes 60% of the old speed with 40% of the new one: a previous 1000
                // B/s and a new 2000 B/s give 1400 B/s.
                speed = prev.Speed <= 0 ? raw : prev.Speed * 0.6 + raw * 0.4;
            }
            _rowSpeed[key] = (bytes, now, speed);
            // Speeds under one byte per second are left blank.
            return speed < 1 ? "" : Format.Bytes((long)speed) + "/s";
        }

        // ---------- completion ----------

        private void OnFinished()
        {
            // Set first so the next tick, which also sees Completed, does not run this again.
            _completeShown = true;
            _elapsed.Stop();

            // The open-file and open-folder options take effect before the window decides whether
            // to stay.
            if (OpenFileBox.IsChecked == true) TryOpen(_item.FullPath);
            if (OpenFolderBox.IsChecked == true) TryShowInFolder();

            if (ShowCompleteBox.IsChecked == true)
                ShowComplete();
            else
                Close();
        }

        public void ShowComplete()
        {
            _completeShown = true;
            // Stopping the timer ends Refresh calls, so the progress view cannot replace this
            // summary.
            _timer.Stop();
            ProgressView.Visibility = Visibility.Collapsed;
            CompleteView.Visibility = Visibility.Visible;
            FileNameText.Text = _item.FileName;
            StatusLine.Text = "Complete";
            StatusDot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "SuccessBrush");
            Title = "Download complete · " + _item.FileName;
            if (TaskbarItemInfo != null)
                TaskbarItemInfo.ProgressState = System.Windows.Shell.TaskbarItemProgressState.None;

            // Very short downloads get no "in …" duration.
            string took = _elapsed.Elapsed.TotalSeconds >= 1 ? " in " + Format.Duration(_elapsed.Elapsed) : "";
            CompleteSummary.Text = _item.FileName + "\n" + Format.Bytes(_item.TotalBytes) + took;
            CompletePath.Text = _item.FullPath;
            CompletePath.ToolTip = _item.FullPath;
            CompleteNote.Text = _item.Note ?? "";
            CompleteNote.Visibility = string.IsNullOrEmpty(_item.Note) ? Visibility.Collapsed : Visibility.Visible;
            OpenButton.Focus();
        }

        private void Pause_Click(object sender, RoutedEventArgs e)
        {
            // Acts as a toggle: a running or queued item is paused, and anything else is started.
            // The immediate Refresh updates the button without waiting for a tick.
            if (_item.IsActive || _item.Status == DownloadStatus.Queued) _mgr.Pause(_item);
            else _mgr.Start(_item);
            Refresh();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Running or queued items are paused through the manager before the window closes.
            if (_item.IsActive || _item.Status == DownloadStatus.Queued) _mgr.Pause(_item);
            Close();
        }

        private void Hide_Click(object sender, RoutedEventArgs e)
        {
            // The "don't show again" choice is saved only from the finished view. A copy of the
            // settings is changed and passed to ApplySettings, so the live object is not changed
            // directly.
            if (CompleteView.Visibility == Visibility.Visible && DontShowBox.IsChecked == true)
            {
                var settings = _mgr.Settings.Clone();
                settings.ShowCompleteWindow = false;
                _mgr.ApplySettings(settings);
            }
            Close();
        }

        private void Minimize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

        private void DetailsToggle_Click(object sender, RoutedEventArgs e)
        {
            _detailsHidden = !_detailsHidden;
            DetailsPanel.Visibility = _detailsHidden ? Visibility.Collapsed : Visibility.Visible;
            DetailsToggle.Content = _detailsHidden ? "Show details" : "Hide details";
            // Re-showing the details refreshes at once, so the rows are not a tick out of date.
            if (!_detailsHidden) Refresh();
        }

        private void Tab_Click(object sender, RoutedEventArgs e)
        {
            foreach (var tab in new[] { TabStatus, TabLimiter, TabDone })
                tab.Tag = ReferenceEquals(tab, sender) ? "active" : null;
            StatusPanel.Visibility = sender == TabStatus ? Visibility.Visible : Visibility.Collapsed;
            LimiterPanel.Visibility = sender == TabLimiter ? Visibility.Visible : Visibility.Collapsed;
            DonePanel.Visibility = sender == TabDone ? Visibility.Visible : Visibility.Collapsed;
            // The toggle is hidden rather than collapsed on other tabs, so it still takes up its
            // space in the layout.
            DetailsToggle.Visibility = sender == TabStatus ? Visibility.Visible : Visibility.Hidden;
        }

        private void Limit_Changed(object sender, RoutedEventArgs e)
        {
            if (_loading) return;
            LimitValue.IsEnabled = LimitBox.IsChecked == true;
            // Unchecking clears the limit (0 means none) and saves. Checking goes through the same
            // validation as the Apply button.
            if (LimitBox.IsChecked != true)
            {
                _item.ItemSpeedLimitKBps = 0;
                _mgr.Save();
            }
            else ApplyLimit_Click(sender, e);
        }

        private void ApplyLimit_Click(object sender, RoutedEventArgs e)
        {
            // Rejects anything that is not a whole positive number after trimming, and leaves the
            // stored limit unchanged.
            if (!long.TryParse(LimitValue.Text.Trim(), out long kbps) || kbps <= 0)
            {
                LimitNote.Text = "Enter a speed in KB/s, for example 500.";
                LimitNote.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty, "DangerBrush");
                return;
            }
            LimitBox.IsChecked = true;
            _item.ItemSpeedLimitKBps = kbps;
            _mgr.Save();
            LimitNote.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty, "SuccessBrush");
            // The value is in KB/s, so 500 is shown as Format.Bytes of 512,000 per second.
            LimitNote.Text = "✓ Limited to " + Format.Bytes(kbps * 1024L) + "/s" +
                             (_item.IsSite ? ". Pause and resume to apply it to yt-dlp." : ".");
        }

        private void OpenFile_Click(object sender, RoutedEventArgs e)
        {
            // Closes through Hide_Click, which also honours the "don't show again" box, and only
            // when the file actually opened.
            if (TryOpen(_item.FullPath)) Hide_Click(sender, e);
        }

        private void OpenFolder_Click(object sender, RoutedEventArgs e) => TryShowInFolder();

        private bool TryOpen(string path)
        {
            if (!File.Exists(path))
            {
                MessageBox.Show(this, "The file was moved or deleted.", "IxdeTro");
                return false;
            }
            // Shell execute opens the file with its associated program. A failure is shown as a
            // message box instead of being thrown.
            try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); return true; }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "IxdeTro"); return false; }
        }

        private void TryShowInFolder()
        {
            try
            {
                // Prefers selecting the file in Explorer and falls back to opening the folder. If
                // neither exists, nothing happens.
                if (File.Exists(_item.FullPath))
                    Process.Start("explorer.exe", "/select,\"" + _item.FullPath + "\"");
                else if (Directory.Exists(_item.Folder))
                    Process.Start(new ProcessStartInfo(_item.Folder) { UseShellExecute = true });
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "IxdeTro"); }
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Lets the window be dragged by its header, which DragMove allows only while the left
            // button is down.
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }
    }
}
