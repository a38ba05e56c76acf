/*
 * Maps file extensions to the category names listed in All, ignoring case. The table is filled
 * once by the static constructor, and FromFileName returns "Other" for any extension that isn't
 * mapped.
 */
namespace IxdeTro.Core.Engine;

public static class Categories
{
    public static readonly string[] All =
    {
        "Compressed", "Documents", "Music", "Video", "Programs", "Images", "Other"
    };

    static readonly Dictionary<string, string> ByExt = new(StringComparer.OrdinalIgnoreCase);

    static Categories()
    {
        // If an extension appeared in two lists, the later Map call would win, because it
        // overwrites the earlier entry.
        Map("Compressed", "zip rar 7z tar gz tgz bz2 xz zst iso cab lz lzh arj");
        Map("Documents", "pdf doc docx xls xlsx ppt pptx txt rtf odt ods odp epub mobi csv md");
        Map("Music", "mp3 wav flac aac ogg oga m4a wma opus aiff");
        Map("Video", "mp4 mkv avi mov wmv flv webm m4v 3gp mpg mpeg ts vob");
        Map("Programs", "exe msi msix appx apk xapk dmg pkg deb rpm appimage bat jar");
        Map("Images", "jpg jpeg png gif webp bmp svg tif tiff heic ico psd");
    }

    static void Map(string category, string exts)
    {
        foreach (var ext in exts.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            ByExt[ext] = category;
    }

    public static string FromFileName(string fileName)
    {
        // For example, "Report.PDF" gives "PDF", which maps to Documents. A name with no extension
        // gives "", which misses the table and returns "Other".
        var ext = Path.GetExtension(fileName).TrimStart('.');
        return ByExt.TryGetValue(ext, out var cat) ? cat : "Other";
    }
}
