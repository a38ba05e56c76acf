using IxdeTro.Core.Models;
using IxdeTro.Core.Video;

namespace IxdeTro.Core.Ipc;

/// <summary>UI actions the IPC host needs. Implemented by the desktop UI.</summary>
public interface IAppUi
{
    void ShowMainWindow();
    void ShowAddDialog(AddRequest request);
    /// <summary>Open the add dialog pre-filled with a single URL.</summary>
    void ShowAddDialogForUrl(string url);
    /// <summary>
    /// Takes the original add request with the probed video and the chosen option and container.
    /// </summary>
    void ShowVideoDialog(AddRequest context, VideoProbe probe, string optionId, string container);
    /// <summary>Called after a video job is enqueued so the UI can select and focus it.</summary>
    void OnVideoQueued(DownloadItem item);
    /// <summary>A matching download's link was refreshed; the UI should recheck it.</summary>
    void OnLinkRefreshed(DownloadItem item);
    /// <summary>A refreshed link for a download points to a different file.</summary>
    void OnRefreshDifferentFile(DownloadItem item);
}
