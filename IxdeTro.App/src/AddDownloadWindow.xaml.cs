/*
 * Runs the dialog that turns a typed, pasted or browser-caught link into one or more queued
 * downloads. Edits to the URL box are debounced and then probed. Spotify links, site pages,
 * streams and plain files each take their own probe path, and each path fills the shared fields
 * (_stream, _site, _spotify, _mp3, _size) that Submit later reads to build NewDownload entries.
 * Each probe owns the CancellationTokenSource held in _probeCts, and results are applied only
 * while that source is still current, so a newer probe wins. Name, category and folder are
 * suggested in a cascade until the user edits them, and _updating separates programmatic changes
 * from user edits.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using IxdeTro.Core.Bridge;
using IxdeTro.Core.Engine;
using IxdeTro.Core.Models;
using IxdeTro.Core.Streams;
using IxdeTro.Core.Util;

namespace IxdeTro.App;

public partial class AddDownloadWindow : Window
{
    /// <summary>
    /// One entry of the quality list or the MP3 choice. Variant is null for site-video options and
    /// for the MP3 offered on a direct file. Height is 0 for MP3 options, and EstimatedBytes is -1
    /// or 0 when no estimate exists. Audio marks the MP3 option.
    /// </summary>
    public sealed record QualityOption(string Display, HlsVariant? Variant, int Height, long EstimatedBytes,
        bool Audio = false)
    {
        /// <summary>
        /// The combo box renders items through ToString, so the list shows the prepared Display
        /// text, size estimate included.
        /// </summary>
        public override string ToString() => Display;
    }

    private readonly DownloadManager _mgr;
    /// <summary>
    /// Restarted on every URL keystroke, so Probe runs only after 450 ms without typing.
    /// </summary>
    private readonly DispatcherTimer _debounce;
    private readonly string? _referrer;
    private readonly string? _cookies;
    private readonly string? _userAgent;
    private readonly string? _visitorData;
    private readonly BrowserRequest? _request;
    /// <summary>
    /// Identity token of the current probe: each await in the probe paths is followed by a
    /// ReferenceEquals check against this field, and a result is dropped if another probe has
    /// replaced it.
    /// </summary>
    private CancellationTokenSource? _probeCts;

    private StreamInfo? _stream;
    private SiteVideoInfo? _site;
    /// <summary>
    /// -1 means the size is unknown. Submit passes it as KnownSize only for plain files.
    /// </summary>
    private long _size = -1;
    /// <summary>
    /// The three edited flags stop the automatic name, category and folder suggestions once set.
    /// _askedForHelpers limits the automatic setup prompt to one per window.
    /// </summary>
    private bool _updating, _nameEdited, _categoryEdited, _folderEdited, _askedForHelpers;

    // Audio extraction ("MP3") state: `_mediaExt` keeps the video extension
    // to restore when switching back; `_mp3` describes the optional MP3
    // option; `_fileMode` marks direct media files (label "Original").
    private string? _mediaExt;
    private QualityOption? _mp3;
    private bool _fileMode;
    /// <summary>
    /// Set only by a Spotify probe. _spotifyUrl records the URL it came from, so Submit uses the
    /// collection only if the URL box still holds that link.
    /// </summary>
    private SpotifyCollection? _spotify;
    private string? _spotifyUrl;
    /// <summary>
    /// The MP3 radio counts only when an MP3 option exists; otherwise video is assumed even if the
    /// button is checked.
    /// </summary>
    private bool AudioChosen => _mp3 != null && AudioFormat.IsChecked == true;
    /// <summary>
    /// When MP3 is chosen, it replaces whatever row the quality box has selected.
    /// </summary>
    private QualityOption? ChosenOption => AudioChosen ? _mp3 : QualityBox.SelectedItem as QualityOption;

    public AddDownloadWindow(DownloadManager mgr, string? url, BrowserRequest? request)
    {
        InitializeComponent();
        _mgr = mgr;
        _request = request;
        // Ticks call Probe, which stops the timer itself, so each quiet period produces a single
        // probe.
        _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
        _debounce.Tick += (_, _) => Probe();

        CategoryBox.ItemsSource = Categories.All;
        VideoFormat.IsChecked = true;
        // Selecting the default category fires CategoryBox_SelectionChanged. The flag keeps that
        // from counting as a user edit, which would freeze later suggestions.
        _updating = true;
        CategoryBox.SelectedItem = "Other";
        FolderBox.Text = _mgr.Settings.FolderFor("Other");
        _updating = false;

        if (request is not null)
        {
            _referrer = request.Referrer;
            _cookies = request.Cookies;
            _userAgent = request.UserAgent;
            _visitorData = request.VisitorData;
            // Browser requests carry their own name, so _nameEdited is set here to block
            // URL-derived names in Probe.
            if (request.IsStream || request.IsPage)
            {
                HeaderTitle.Text = "Download video";
                HeaderSub.Text = "Video found on the page. Pick a quality and start.";
                HeaderGlyph.Text = "\uE714";
                SetName(request.VideoFileName());
                _nameEdited = true; // never take the name from the URL later
            }
            else
            {
                HeaderTitle.Text = "Download from browser";
                HeaderSub.Text = "Caught from your browser. Check the details and start.";
                HeaderGlyph.Text = "\uE774";
                if (!string.IsNullOrWhiteSpace(request.FileName))
                {
                    SetName(FileNames.Sanitize(Path.GetFileName(request.FileName)));
                    _nameEdited = true; // the browser already gave us a final name
                }
                // The size text is shown only for a positive FileSize. _size takes the value as
                // given, so zero or negative stays in _size as reported.
                if (request.FileSize > 0) SizeValue.Text = Format.Bytes(request.FileSize);
                _size = request.FileSize;
            }
            // The request's URL overrides the url argument, so the probe and Submit both see the
            // link the browser caught.
            url = request.Url;
        }
        else if (string.IsNullOrEmpty(url))
        {
            // Manual add path: pre-fill from clipboard when it looks like a link.
            var clip = MainWindow.ReadClipboard();
            if (MainWindow.LooksLikeUrl(clip)) url = clip;
        }

        if (!string.IsNullOrEmpty(url))
        {
            // Setting the text raises UrlBox_TextChanged, which starts the debounce timer, so a
            // prefilled link is probed about 450 ms after the window opens.
            UrlBox.Text = url;
            // With a link already present the user only needs to confirm, so focus goes to Start.
            // Otherwise it goes to the empty URL box.
            Loaded += (_, _) => StartButton.Focus();
        }
        else
        {
            Loaded += (_, _) => UrlBox.Focus();
        }
    }

    private void UrlBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        _debounce.Stop();
        _debounce.Start(); // debounce network probing while typing
    }

    private async void Probe()
    {
        // Stops a pending tick when Probe is called directly (after a helper install), so the same
        // URL is not probed twice.
        _debounce.Stop();
        // Cancelling the previous source aborts its network work. Replacing _probeCts below also
        // makes its late results fail the currency checks.
        _probeCts?.Cancel();
        // Resets the stream, quality and MP3 state and re-enables Start and Later before any new
        // result arrives.
        ShowStreamUi(null);
        _site = null;
        _spotify = null;
        HelperBanner.Visibility = Visibility.Collapsed;

        var url = UrlBox.Text.Trim();
        if (!MainWindow.LooksLikeUrl(url))
        {
            SetStatus(url.Length == 0 ? "Waiting for a link" : "That doesn't look like an http(s) link",
                url.Length > 0);
            return;
        }

        // Twenty seconds covers the plain probe. The site and Spotify paths later call CancelAfter
        // on the same source, which restarts the timer with their own limits.
        var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        _probeCts = cts;
        SetStatus("Checking link…", false);

        // Pages and streams may come pre-classified from the browser.
        var fromBrowser = _request is not null && _request.Url == url;
        // A page classification wins over a stream one, so a URL that matches both is treated only
        // as a page.
        var page = (fromBrowser && _request!.IsPage) || YtDlp.IsSitePage(url);
        var stream = !page && ((fromBrowser && _request!.IsStream) || HlsPlaylist.LooksLikeStreamUrl(url));
        // This placeholder name is refined once the probe answers, unless the user has typed a
        // name meanwhile.
        if (!_nameEdited)
            SetName(stream || page ? StreamName(url) : FileNames.FromUrl(url));

        try
        {
            // Spotify is checked before the page and stream tests. Exceptions from all three
            // sub-probes fall through to the catch blocks below.
            if (Spotify.IsSpotify(url)) { await ProbeSpotifyAsync(url, cts); return; }
            if (page) { await ProbeSiteAsync(url, cts); return; }
            if (stream) { await ProbeStreamAsync(url, cts); return; }

            // A plain probe returns the content type, length, file name and range support used
            // below.
            var probe = await _mgr.ProbeAsync(url, _referrer, _cookies, _userAgent, cts.Token);
            if (!ReferenceEquals(_probeCts, cts)) return; // superseded
            // The server can reveal a stream through its content type even when the URL did not
            // look like one.
            if (HlsPlaylist.IsStreamContentType(probe.ContentType))
            {
                if (!_nameEdited) SetName(StreamName(url));
                await ProbeStreamAsync(url, cts);
                return;
            }
            // A web page on a site we can handle: hand it to yt-dlp for the
            // video instead of downloading the HTML.
            if (probe.ContentType == "text/html" && _mgr.CanDownloadPage(url))
            {
                SetStatus("This is a web page. Looking for a video on it…", false);
                await ProbeSiteAsync(url, cts);
                return;
            }
            // Only a plain file reaches this point, and its probed length becomes the exact
            // KnownSize for Submit.
            _size = probe.Length;
            if (!_nameEdited) SetName(probe.FileName);
            SizeValue.Text = probe.Length > 0 ? Format.Bytes(probe.Length) : "Unknown";
            ResumeValue.Text = probe.SupportsRange ? "Yes · multi-part" : "No · single connection";
            // Runs after SetName so it can also judge media by the final file name, not only by
            // the content type.
            OfferMp3ForFile(probe.ContentType, NameBox.Text);
            SetStatus("Ready", false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation comes either from the timeout or from a newer probe. The currency check
            // keeps a superseded probe from overwriting the newer probe's status.
            if (ReferenceEquals(_probeCts, cts)) SetStatus("The server took too long to answer", true);
        }
        catch (HttpRequestException ex)
        {
            if (ReferenceEquals(_probeCts, cts)) SetStatus(ex.Message, true);
        }
        catch (Exception ex)
        {
            if (ReferenceEquals(_probeCts, cts)) SetStatus(ex.Message, true);
        }
    }

    /// <summary>
    /// Probes a web page for a downloadable video with yt-dlp and offers the
    /// available qualities. When the helpers are missing, shows the banner
    /// offering to install them.
    /// </summary>
    private async Task ProbeSiteAsync(string url, CancellationTokenSource cts)
    {
        // Without the helpers the page cannot be resolved, so both submit buttons stay disabled
        // until an install succeeds and a new probe runs.
        if (!_mgr.CanDownloadPage(url))
        {
            SetStatus("This site needs IxdeTro's free video helpers.", true);
            StartButton.IsEnabled = LaterButton.IsEnabled = false;
            ResumeLabel.Text = "Type";
            ResumeValue.Text = "Site video";
            ShowHelperBanner();
            return;
        }
        SetStatus("Asking yt-dlp about this video…", false);
        // Replaces the remaining part of the 20-second probe limit with a fresh 60 seconds for the
        // yt-dlp query.
        cts.CancelAfter(TimeSpan.FromSeconds(60));
        SiteVideoInfo info;
        try
        {
            info = await _mgr.ProbeSiteAsync(url, _referrer, _cookies, _userAgent, cts.Token, _visitorData);
        }
        catch (Exception ex) when (ex is not OperationCanceledException
                                    && !_mgr.UseBuiltInYouTube(url))
        {
            // yt-dlp may be outdated — update it once and retry before giving
            // up. Built-in YouTube has no helper, so there is nothing to
            // update there.
            if (!ReferenceEquals(_probeCts, cts)) return;
            SetStatus("Updating yt-dlp and trying again…", false);
            // The update can take up to ten minutes and does not watch cts. The currency check is
            // therefore repeated after it, and the sixty seconds stop while it runs and start
            // afresh for the second try.
            cts.CancelAfter(Timeout.InfiniteTimeSpan);
            // If the update fails, the original probe exception is rethrown and Probe shows its
            // message.
            if (!await HelperSetup.UpdateYtDlpAsync(_mgr, TimeSpan.FromMinutes(10))) throw;
            if (!ReferenceEquals(_probeCts, cts)) return;
            cts.CancelAfter(TimeSpan.FromSeconds(60));
            info = await _mgr.ProbeSiteAsync(url, _referrer, _cookies, _userAgent, cts.Token, _visitorData);
        }
        // The first result or the retried one reaches this point only if no newer probe started in
        // the meantime.
        if (!ReferenceEquals(_probeCts, cts)) return;
        _site = info;
        // The title is sanitized and given .mp4, because site downloads are saved as MP4 unless
        // MP3 is chosen.
        if (!_nameEdited) SetName(FileNames.Sanitize(info.Title) + ".mp4");
        var hasFfmpeg = Ffmpeg.Find(_mgr.Settings.FfmpegPath) is not null;
        var options = info.Qualities.Select(q =>
        {
            var display = q.EstimatedBytes > 0 ? $"{q.Label}   ≈ {Format.Bytes(q.EstimatedBytes)}" : q.Label;
            if (!hasFfmpeg && q.NeedsMerge) display += "   · needs ffmpeg";
            // Site options carry no variant. Submit later sends the chosen Height as MaxHeight, so
            // the height chooses the quality.
            return new QualityOption(display, null, q.Height, q.EstimatedBytes);
        }).ToList();
        // Set before FillQualities, because UpdateFormatUi inside it reads _mp3 to decide whether
        // the format panel shows.
        _mp3 = Mp3Option(info.DurationSeconds, null);
        FillQualities(options);
        if (!hasFfmpeg)
        {
            // The first entry usually merges (needs ffmpeg) — start with the
            // best progressive quality instead.
            var ready = info.Qualities.FindIndex(q => !q.NeedsMerge);
            // FillQualities already selected index 0. For example, with 1080p and 720p needing a
            // merge and 360p not, index 2 is selected. If every quality needs a merge the result
            // is -1 and the first stays selected.
            if (ready > 0) QualityBox.SelectedIndex = ready;
        }
        // Passing info lets the banner drop ffmpeg when no quality needs merging.
        ShowHelperBanner(info);
        ResumeLabel.Text = "Type";
        ResumeValue.Text = info.DurationSeconds > 0
            ? $"{(info.Site.Length > 0 ? info.Site : "Site")} video · {Format.Duration(TimeSpan.FromSeconds(info.DurationSeconds))}"
            : $"{(info.Site.Length > 0 ? info.Site : "Site")} video";
        SetStatus("Ready", false);
    }

    private async Task ProbeSpotifyAsync(string url, CancellationTokenSource cts)
    {
        SetStatus("Reading the songs from Spotify…", false);
        cts.CancelAfter(TimeSpan.FromSeconds(30));
        // Failures here propagate to Probe, which reports them while this probe is still current.
        var collection = await _mgr.ReadSpotifyAsync(url, cts.Token);
        if (!ReferenceEquals(_probeCts, cts)) return;
        _spotify = collection;
        _spotifyUrl = url;
        // A single track becomes one MP3 named after the song. Several tracks share a folder named
        // after the collection.
        var single = collection.Tracks.Count == 1;
        if (!_nameEdited)
            SetName(single ? FileNames.Sanitize(collection.Tracks[0].DisplayName) + ".mp3"
                           : FileNames.Sanitize(collection.Name.Length > 0 ? collection.Name : "Spotify"));
        // The check avoids selecting a value that is not in the list. The user's own category is
        // left alone.
        if (!_categoryEdited && CategoryBox.Items.Contains("Music"))
            CategoryBox.SelectedItem = "Music";
        // A track's bytes are its whole seconds times the bitrate in kbps, times 1000, over 8. If
        // Bitrate is 320, a 180000 ms track gives 180 × 320 × 1000 / 8 = 7,200,000 bytes. Tracks
        // with no duration count as 8,000,000.
        var sizeGuess = collection.Tracks.Sum(t =>
            t.DurationMs > 0 ? t.DurationMs / 1000 * AudioConverter.Bitrate * 1000 / 8 : 8_000_000);
        SizeValue.Text = "≈ " + Format.Bytes(sizeGuess);
        ResumeLabel.Text = "Type";
        ResumeValue.Text = single ? "Song from Spotify · MP3"
            : $"{collection.Tracks.Count} songs from Spotify · MP3";
        if (HelperSetup.Missing(_mgr.Settings).Count > 0) ShowHelperBanner();
        SetStatus(single
            ? "Ready. Found on YouTube and saved as MP3 with Spotify's title, artist and cover."
            : $"{collection.Tracks.Count} songs ready, each saved as a tagged MP3 in a \"{NameBox.Text}\" folder.", false);
    }

    private void ShowHelperBanner(SiteVideoInfo? info = null)
    {
        // Missing returns a list that is narrowed in place below, according to what this URL
        // actually needs.
        var missing = HelperSetup.Missing(_mgr.Settings);
        if (_mgr.UseBuiltInYouTube(UrlBox.Text.Trim()))
            missing.RemoveAll(h => h != HelperInstaller.FfmpegHelper);
        if (info is not null && !info.Qualities.Any(q => q.NeedsMerge))
            missing.RemoveAll(h => h == HelperInstaller.FfmpegHelper);
        if (missing.Count == 0)
        {
            HelperBanner.Visibility = Visibility.Collapsed;
            return;
        }
        // The first time a site needs them, ask with the setup dialog unless
        // the user already declined; the banner button is the manual route.
        if (!_askedForHelpers && !_mgr.Settings.HelperSetupDeclined)
        {
            _askedForHelpers = true;
            Dispatcher.BeginInvoke(() =>
            {
                if (HelperSetupWindow.Ask(this, "To download this video,"))
                {
                    HelperBanner.Visibility = Visibility.Collapsed;
                    // A successful setup re-probes the same URL, so the qualities are rebuilt with
                    // the new helpers present.
                    Probe(); // re-run with the fresh helpers
                }
            });
        }

        var ytNeeded = missing.Contains(HelperInstaller.YtDlpHelper);
        // One of three messages is shown: yt-dlp missing, only ffmpeg missing, or something else
        // missing for YouTube.
        HelperText.Text = ytNeeded
            ? $"Videos from this site need IxdeTro's free helpers: {HelperSetup.Describe(missing)}. Install them now? They come from their official GitHub pages."
            : missing.Contains(HelperInstaller.FfmpegHelper)
                ? "HD needs ffmpeg to join the video and its sound. Without it you'll only get a lower quality like 360p."
                : $"For every quality on YouTube, install {HelperSetup.Describe(missing)}.";
        HelperButton.Content = "Install " + HelperSetup.Describe(missing);
        HelperButton.IsEnabled = true;
        HelperBanner.Visibility = Visibility.Visible;
    }

    /// <summary>One click installs everything the banner announced.</summary>
    private async void InstallHelpers_Click(object sender, RoutedEventArgs e)
    {
        // Re-reads the missing helpers instead of reusing the banner's filtered list, so the
        // install covers everything still absent.
        var missing = HelperSetup.Missing(_mgr.Settings);
        HelperButton.IsEnabled = false;
        StartButton.IsEnabled = LaterButton.IsEnabled = false;
        // The callback writes progress text into the banner while the install runs.
        var error = await HelperSetup.InstallAsync(_mgr, missing, text => HelperText.Text = text);
        HelperButton.IsEnabled = true;
        if (error is null)
        {
            HelperBanner.Visibility = Visibility.Collapsed;
            // After a successful install, a new probe is the only way Start and Later become
            // enabled again.
            Probe();
        }
        else
            StartButton.IsEnabled = LaterButton.IsEnabled = _site is not null;
    }

    private void FillQualities(List<QualityOption> options)
    {
        // Setting the items and index raises QualityBox_SelectionChanged, which updates the size
        // and file name for the new selection.
        QualityBox.ItemsSource = options;
        QualityBox.SelectedIndex = 0;
        UpdateFormatUi();
        UpdateStreamSize();
        if (!_categoryEdited)
        {
            // The category change is flagged as programmatic, so the SelectionChanged handler
            // returns early. The folder is then suggested explicitly.
            _updating = true;
            CategoryBox.SelectedItem = "Video";
            _updating = false;
            SuggestFolder();
        }
    }

    private async Task ProbeStreamAsync(string url, CancellationTokenSource cts)
    {
        var info = await _mgr.ProbeStreamAsync(url, _referrer, _cookies, _userAgent, cts.Token);
        if (!ReferenceEquals(_probeCts, cts)) return;
        // ShowStreamUi runs before the problem check, so the UI reflects what was found even when
        // the stream cannot be downloaded.
        ShowStreamUi(info);
        if (info.Problem is not null)
        {
            SetStatus(info.Problem, true);
            // ShowStreamUi enabled the buttons. A reported problem disables them again.
            StartButton.IsEnabled = LaterButton.IsEnabled = false;
            return;
        }
        ResumeValue.Text = $"Video · {Format.Duration(TimeSpan.FromSeconds(info.DurationSeconds))} · {info.PartCount} parts";
        SetStatus("Ready", false);
    }

    private void ShowStreamUi(StreamInfo? info)
    {
        _stream = info;
        // Clearing _site here keeps Submit and UpdateStreamSize from treating a stream or an empty
        // probe as a site video.
        _site = null;
        StartButton.IsEnabled = LaterButton.IsEnabled = true;
        if (info is null)
        {
            // A null info is the reset state: no MP3 option, no file mode, empty quality list and
            // video format checked.
            _mp3 = null;
            _fileMode = false;
            QualityBox.ItemsSource = null;
            VideoFormat.IsChecked = true;
            UpdateFormatUi();
            ResumeLabel.Text = "Resume support";
            return;
        }
        ResumeLabel.Text = "Type";
        var qualityOptions = info.Variants.Select(v =>
        {
            // The stream supplies a per-variant estimate. Values of zero or below leave the label
            // without a size.
            var est = info.EstimateBytes(v);
            return new QualityOption(
                est > 0 ? $"{v.Label}   ≈ {Format.Bytes(est)}" : v.Label, v, v.Height, est);
        }).ToList();
        // The MP3 option appears only for a stream without problems, and it uses the first
        // variant, whose audio URL (or video URL when there is none) Submit downloads.
        _mp3 = info.Problem is null && info.Variants.Count > 0
            ? Mp3Option(info.DurationSeconds, info.Variants[0]) : null;
        FillQualities(qualityOptions);
    }

    /// <summary>Builds the "video → MP3" option for a stream or site video.
    /// The estimate uses the fixed 320 kbps target.</summary>
    private QualityOption Mp3Option(double durationSeconds, HlsVariant? variant)
    {
        // For example, 240.5 s gives (long)(240.5 × Bitrate × 1000 / 8), which is 9,620,000 bytes
        // if Bitrate is 320. A duration of 0 or below gives -1 and no size text.
        var bytes = durationSeconds > 0 ? (long)(durationSeconds * AudioConverter.Bitrate * 1000 / 8) : -1;
        var display = "MP3 audio · 320 kbps"
                    + (bytes > 0 ? $"   ≈ {Format.Bytes(bytes)}" : "");
        if (Ffmpeg.Find(_mgr.Settings.FfmpegPath) is null) display += "   · needs ffmpeg";
        // Height 0 and Audio true mark the MP3 entry. Submit reads the variant from this entry
        // when MP3 is chosen.
        return new QualityOption(display, variant, 0, bytes, true);
    }

    /// <summary>Direct media file caught from the browser: offer an MP3
    /// alternative for audio/video content types or recognized media names.</summary>
    private void OfferMp3ForFile(string? contentType, string fileName)
    {
        var ext = Path.GetExtension(fileName).ToLowerInvariant();
        // Media is detected by a video/ or audio/ content type, or by a Video or Music category
        // derived from the name. Either one is enough.
        var isMedia = contentType?.StartsWith("video/", StringComparison.OrdinalIgnoreCase) == true
                      || contentType?.StartsWith("audio/", StringComparison.OrdinalIgnoreCase) == true
                      || Categories.FromFileName(fileName) is "Video" or "Music";
        // An .mp3 file needs no conversion, so no MP3 alternative is offered for it.
        if (!isMedia || ext == ".mp3") return;
        _fileMode = true;
        _mp3 = Mp3Option(0, null);
        // For example, "song.flac" labels the video radio "Original (FLAC)". A name without an
        // extension gives "Original file".
        VideoFormat.Content = ext.Length > 0 ? "Original (" + ext.TrimStart('.').ToUpperInvariant() + ")" : "Original file";
        UpdateFormatUi();
    }

    private void UpdateFormatUi()
    {
        var hasMp3 = _mp3 is not null;
        var audio = AudioChosen;
        // The chooser appears only when there is an actual choice: more than one option, and not a
        // direct file.
        var showQuality = !_fileMode && QualityBox.Items.Count > 1;
        // In file mode the "Original" label set by OfferMp3ForFile is kept.
        if (!_fileMode) VideoFormat.Content = "Video (MP4)";
        FormatPanel.Visibility = hasMp3 ? Visibility.Visible : Visibility.Collapsed;
        QualityChooser.Visibility = showQuality && !audio ? Visibility.Visible : Visibility.Collapsed;
        AudioInfo.Visibility = audio ? Visibility.Visible : Visibility.Collapsed;
        // The panel stays visible when either the MP3 choice or the quality chooser has something
        // to show.
        QualityPanel.Visibility = hasMp3 || showQuality ? Visibility.Visible : Visibility.Collapsed;
        if (audio)
        {
            var ok = Ffmpeg.Find(_mgr.Settings.FfmpegPath) is not null;
            AudioInfo.Text = "Best sound, converted to MP3 at 320 kbps"
                + (_mp3?.EstimatedBytes > 0 ? $" (about {Format.Bytes(_mp3.EstimatedBytes)})" : "")
                + ". Saved in your Music folder."
                + (ok ? "" : " Needs ffmpeg: IxdeTro offers to install it when you start.");
        }
    }

    private void Format_Checked(object sender, RoutedEventArgs e)
    {
        if (_mgr is null) return; // window still initializing
        UpdateFormatUi();
        UpdateStreamSize();
        // Runs after the UI and size update, so the name's extension follows the format that is
        // now active.
        ApplyAudioChoice();
    }

    private void QualityBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateStreamSize();
        ApplyAudioChoice();
    }

    /// <summary>Syncs the file name with MP3 / video mode: extracting audio
    /// names the file ".mp3" and remembers the video extension, and switching
    /// back restores it.</summary>
    private void ApplyAudioChoice()
    {
        var audio = AudioChosen;
        var name = NameBox.Text.Trim();
        // An empty name is left alone, so no bare ".mp3" is produced.
        if (name.Length == 0) return;
        var ext = Path.GetExtension(name);
        // For example, "clip.webm" becomes "clip.mp3" and remembers ".webm". Switching back
        // restores "clip.webm". A name with no extension remembers ".mp4".
        if (audio && !ext.Equals(".mp3", StringComparison.OrdinalIgnoreCase))
        {
            _mediaExt = ext.Length > 0 ? ext : ".mp4";
            SetName(Path.ChangeExtension(name, ".mp3"));
        }
        else if (!audio && _mediaExt is not null
                 && ext.Equals(".mp3", StringComparison.OrdinalIgnoreCase))
        {
            SetName(Path.ChangeExtension(name, _mediaExt));
            _mediaExt = null;
        }
    }

    private void UpdateStreamSize()
    {
        // Plain files keep the exact size from their probe, so only streams and site videos show
        // an estimate here.
        if (_stream is null && _site is null) return;
        var bytes = ChosenOption?.EstimatedBytes ?? -1;
        SizeValue.Text = bytes > 0 ? "≈ " + Format.Bytes(bytes) : "Unknown";
        _size = -1; // streams and site videos have no exact known size
    }

    private static string StreamName(string url)
    {
        var segment = Path.GetFileNameWithoutExtension(FileNames.FromUrl(url));
        // URL file names that carry no meaning are replaced by "video". For example, a stem of
        // "master" yields "video.mp4", while "episode-3" stays "episode-3.mp4".
        if (string.IsNullOrWhiteSpace(segment) ||
            new[] { "master", "index", "playlist", "manifest", "video", "main" }
                .Contains(segment.ToLowerInvariant()))
            segment = "video";
        return FileNames.Sanitize(segment) + ".mp4";
    }

    private void SetStatus(string text, bool isError)
    {
        ProbeStatus.Text = text;
        ProbeStatus.ToolTip = text;
        // A resource reference is used rather than a fixed brush, so the color follows the
        // DangerBrush or MutedBrush resource.
        ProbeStatus.SetResourceReference(TextBlock.ForegroundProperty,
            isError ? "DangerBrush" : "MutedBrush");
    }

    private void SetName(string name)
    {
        // The flag keeps NameBox_TextChanged from marking a programmatic name as a user edit.
        _updating = true;
        NameBox.Text = name;
        _updating = false;
        // Each programmatic name also drives the category suggestion, which in turn drives the
        // folder suggestion.
        SuggestCategory();
    }

    private void NameBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_updating) return;
        // Any typed change freezes the name against later probe results.
        _nameEdited = true;
        SuggestCategory();
    }

    private void SuggestCategory()
    {
        if (_categoryEdited) return;
        _updating = true;
        // The category follows the name's extension until the user picks one, and the folder then
        // follows the category.
        CategoryBox.SelectedItem = Categories.FromFileName(NameBox.Text);
        _updating = false;
        SuggestFolder();
    }

    private void CategoryBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updating) return;
        _categoryEdited = true;
        SuggestFolder();
    }

    private void SuggestFolder()
    {
        // Nothing is suggested when the user chose a folder or when no string category is
        // selected.
        if (_folderEdited || CategoryBox.SelectedItem is not string category) return;
        _updating = true;
        FolderBox.Text = _mgr.Settings.FolderFor(category);
        _updating = false;
    }

    private void FolderBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_updating) return;
        _folderEdited = true;
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Choose where to save" };
        // InitialDirectory is set only when the typed folder exists.
        if (Directory.Exists(FolderBox.Text)) dialog.InitialDirectory = FolderBox.Text;
        if (dialog.ShowDialog(this) == true)
        {
            FolderBox.Text = dialog.FolderName;
            _folderEdited = true;
        }
    }

    private void Start_Click(object sender, RoutedEventArgs e) => Submit(startNow: true);
    private void Later_Click(object sender, RoutedEventArgs e) => Submit(startNow: false);

    private void Submit(bool startNow)
    {
        var url = UrlBox.Text.Trim();
        if (!MainWindow.LooksLikeUrl(url))
        {
            SetStatus("Enter a valid http(s) link first", true);
            UrlBox.Focus();
            return;
        }
        var folder = FolderBox.Text.Trim();
        try
        {
            // GetFullPath resolves a relative entry against the current directory and throws on an
            // invalid path. Any such exception is shown as a status message.
            folder = Path.GetFullPath(folder);
        }
        catch
        {
            SetStatus("The save folder isn't a valid path", true);
            FolderBox.Focus();
            return;
        }

        // A Spotify result is used only if the URL is still the probed one. Otherwise the link
        // goes through the normal classification below.
        if (_spotify is not null && _spotifyUrl == url)
        {
            SubmitSpotify(_spotify, folder, startNow);
            return;
        }

        var fromBrowser = _request is not null && _request.Url == url;
        // The URL tests repeat Probe's classification, so a link submitted before its probe
        // finished still gets the right kind. A site classification wins over a stream one.
        var isSite = _site is not null || YtDlp.IsSitePage(url) || (fromBrowser && _request!.IsPage);
        var isStream = !isSite && (_stream is not null || HlsPlaylist.LooksLikeStreamUrl(url)
                                                        || (fromBrowser && _request!.IsStream));
        var quality = ChosenOption;
        var variant = quality?.Variant;
        var audio = AudioChosen;
        if (audio && Ffmpeg.Find(_mgr.Settings.FfmpegPath) is null)
        {
            // The check runs again after the dialog, because the user may close it without
            // installing, or the install may not produce ffmpeg.
            if (!HelperSetupWindow.Ask(this, "To save MP3 audio,")
                || Ffmpeg.Find(_mgr.Settings.FfmpegPath) is null)
            {
                SetStatus("MP3 needs ffmpeg. Install it, or pick a video quality instead.", true);
                return;
            }
        }

        // Keep the name's extension faithful to what will actually be saved.
        var fileName = NameBox.Text.Trim();
        // For example, with MP3 chosen "talk.mp4" is submitted as "talk.mp3". A stream named
        // "show.ts" is submitted as "show.mp4".
        if (audio)
        {
            if (!fileName.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase))
                fileName = Path.ChangeExtension(fileName, ".mp3");
        }
        else if ((isStream || isSite) && !fileName.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase))
        {
            fileName = Path.ChangeExtension(fileName, ".mp4");
        }

        // Stops any probe still running before the download is queued and the window closes.
        _probeCts?.Cancel();
        _mgr.Add(new NewDownload
        {
            Url = url,
            FileName = fileName,
            Folder = folder,
            Category = CategoryBox.SelectedItem as string,
            KnownSize = isStream || isSite ? -1 : _size,
            Referrer = _referrer,
            Cookies = _cookies,
            UserAgent = _userAgent,
            VisitorData = _visitorData,
            Kind = isSite ? DownloadKind.Site : isStream ? DownloadKind.Stream : DownloadKind.File,
            VideoPlaylist = audio ? variant?.AudioUrl ?? variant?.Url : variant?.Url,
            AudioPlaylist = audio ? null : variant?.AudioUrl,
            QualityLabel = !audio ? (!isSite ? variant?.Label : quality is { Height: > 0 } ? $"{quality.Height}p" : null)
                                  : "MP3 · 320 kbps",
            MaxHeight = isSite && !audio ? quality?.Height ?? 0 : 0,
            AudioOnly = audio,
        }, startNow);
        // Setting DialogResult closes the modal window and reports success to its caller.
        DialogResult = true;
    }

    /// <summary>Each song becomes one finished MP3 with its tags and cover.</summary>
    private void SubmitSpotify(SpotifyCollection collection, string folder, bool startNow)
    {
        // Spotify songs need every helper, so any missing one triggers the setup dialog, followed
        // by a second check of what is still missing.
        if (HelperSetup.Missing(_mgr.Settings).Count > 0)
        {
            if (!HelperSetupWindow.Ask(this, "To download songs from Spotify,")
                || HelperSetup.Missing(_mgr.Settings).Count > 0)
            {
                SetStatus("Songs from Spotify need IxdeTro's video helpers (yt-dlp and ffmpeg). Install them, then try again.", true);
                return;
            }
        }
        var single = collection.Tracks.Count == 1;
        var fileBase = NameBox.Text.Trim();
        // A collection gets its own folder, named after the playlist or album.
        var target = single ? folder
            : Path.Combine(folder, FileNames.Sanitize(fileBase.Length > 0 ? fileBase : collection.Name));
        _probeCts?.Cancel();
        foreach (var track in collection.Tracks)
        {
            // A single song keeps the user's name with its extension forced to .mp3. Each track of
            // a collection is named after the song.
            var name = single
                ? Path.ChangeExtension(fileBase.Length > 0 ? fileBase : track.DisplayName, ".mp3")
                : FileNames.Sanitize(track.DisplayName) + ".mp3";
            _mgr.Add(new NewDownload
            {
                Url = track.SearchUrl,
                FileName = FileNames.Sanitize(name),
                Folder = target,
                Category = "Music",
                Kind = DownloadKind.Site,
                AudioOnly = true,
                QualityLabel = "MP3 · 320 kbps · Spotify",
                Meta = track,
            }, startNow);
        }
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Cancelling first stops the running probe before the dialog closes with a false result.
        _probeCts?.Cancel();
        DialogResult = false;
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove is called only while the left button is held, because WPF throws when it is
        // called without a pressed button.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
