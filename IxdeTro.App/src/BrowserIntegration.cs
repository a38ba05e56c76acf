using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace IxdeTro.App;

/// <summary>one installed Chromium browser worth talking to</summary>
public sealed record BrowserInfo(
    string Name,                 // "Chrome" | "Edge" | "Brave"
    string ExePath,
    string ExtensionsPage,       // chrome://extensions/ etc. (can't be opened from outside)
    string? StoreId = null,      // published Web Store extension id (null until listed)
    string? StoreUrl = null,
    string? RegistryKey = null,  // the browser's external-extensions registry root
    string? UpdateUrl = null);   // the browser's extension update service

/// <summary>
/// How the browser extension gets into the user's browser.
///
/// Two paths:<list type="bullet">
/// <item><description>Web Store: the extension is registered with the browser from its store listing.</description></item>
/// <item><description>Unpacked: the extension is written to disk and loaded from the browser's
/// extensions page ("Developer mode", "Load unpacked"). It works before the extension is
/// published, and the folder stays in a fixed place so later extractions update it.</description></item></list>
/// <para>
/// <see cref="BrowserSetupWindow"/> decides which path to take and drives it.</para>
/// </summary>
public static class BrowserIntegration
{
    /// <summary>Chrome's Web Store id — found in its listing URL:
    /// chromewebstore.google.com/detail/ixdetro/<b>{id}</b>. 32 letters a-p.</summary>
    public const string ChromeStoreId = "ghikogpegdibjoghhpmahbkpdffmhmon";            // Chrome Web Store item id
    /// <summary>
    /// An empty id makes NullIfEmpty return null, which turns off the store path for that browser.
    /// </summary>
    public const string EdgeStoreId   = "pkaokgikkmadcabbofadlpgemoodlfab";            // Edge Add-ons id

    // the browsers' extension update services (the registry entry points here)
    private const string ChromeUpdateUrl = "https://clients2.google.com/service/update2/crx";
    private const string EdgeUpdateUrl   = "https://edge.microsoft.com/extensionwebstorebase/v1/crx";

    // where the unpacked extension is unpacked to — %LocalAppData%\IxdeTro\extension (the temp
    // folder if there is none). Deliberately a fixed spot, not next to the exe: this is what
    // "Load unpacked" points at, so it must survive updates, reinstalls and a move of the install folder.
    public static string ExtensionDir
    {
        get
        {
            var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // GetFolderPath returns an empty string when the folder cannot be resolved, hence the
            // temp fallback.
            if (string.IsNullOrEmpty(root))
                root = Path.GetTempPath();
            return Path.Combine(root, "IxdeTro", "extension");
        }
    }

    /// <summary>
    /// Published on the Web Store - for this browser the button installs from the store.
    /// </summary>
    public static bool StorePublished(BrowserInfo b) => !string.IsNullOrEmpty(b.StoreId);

    // The extension ships as an embedded resource in this assembly. "Load unpacked" wants
    // a folder, so we write the embedded copy out to AppData — a self-contained single-file
    // exe has no extension directory for the browser to point at.
    private const string ResourcePrefix = "IxdeTro.ext/";    // where the .ext files sit in the assembly

    /// <summary>
    /// Write the bundled extension to disk so the browser can load it. Only rewrites
    /// when the bundled files differ from what is extracted (or the extraction is missing),
    /// so repeated calls don't hammer the disk. Returns the extracted folder, or throws if
    /// there's no bundled extension in this build.
    /// </summary>
    public static string EnsureExtensionExtracted(System.Reflection.Assembly? from = null, string? targetDir = null)
    {
        from ??= typeof(BrowserIntegration).Assembly;
        var target = targetDir ?? ExtensionDir;

        // Prefix matching is ordinal, and resource names are case-sensitive.
        var names = from.GetManifestResourceNames()
                        .Where(n => n.StartsWith(ResourcePrefix, StringComparison.Ordinal))
                        .ToList();
        if (names.Count == 0)
            throw new InvalidOperationException("This IxdeTro build doesn't include the browser extension.");

        // Skip work if the bundle stamp hasn't changed.
        var stamp = BundleStamp(from, names);
        var stampFile = Path.Combine(target, ".ixdetro-version");
        // manifest.json is checked too, so a folder whose stamp survived but whose files were
        // deleted is rewritten.
        if (File.Exists(stampFile) && File.ReadAllText(stampFile) == stamp && File.Exists(Path.Combine(target, "manifest.json")))
            return target;

        Directory.CreateDirectory(target);
        foreach (var n in names)
        {
            // Everything after the prefix becomes a relative path. A name containing ".."
            // anywhere, even inside a file name, is skipped.
            var rel = n[ResourcePrefix.Length..].Replace('\\', '/');   // path inside the extension folder
            if (rel.Contains(".."))
                continue;                                              // never honour traversal
            var dest = Path.Combine(target, rel.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            using var src = from.GetManifestResourceStream(n)!;
            // FileMode.Create truncates existing files. Files on disk that are no longer bundled
            // are left in place.
            using var fs = new FileStream(dest, FileMode.Create, FileAccess.Write);
            src.CopyTo(fs);
        }
        // The stamp is written last, so a partial extraction has no matching stamp and is redone
        // on the next call.
        File.WriteAllText(stampFile, stamp);
        return target;
    }

    /// <summary>The version from the bundled manifest.json, or null if it can't be read.
    /// Used by the running app to tell a browser it has a stale extension loaded.</summary>
    public static string? BundledExtensionVersion
    {
        get
        {
            try
            {
                var asm = typeof(BrowserIntegration).Assembly;
                var name = asm.GetManifestResourceNames()
                              .FirstOrDefault(n => n == "IxdeTro.ext/manifest.json");
                if (name == null) return null;
                using var s = asm.GetManifestResourceStream(name)!;
                using var doc = System.Text.Json.JsonDocument.Parse(s);
                // GetProperty throws when "version" is missing. The catch turns that into null.
                return doc.RootElement.GetProperty("version").GetString();
            }
            catch { return null; }
        }
    }

    /// <summary>A small signature of the bundled files (assembly version + count + total size)
    /// used to decide whether the on-disk extraction is stale. Content itself isn't hashed.</summary>
    private static string BundleStamp(System.Reflection.Assembly asm, List<string> names)
    {
        long total = 0;
        foreach (var n in names)
        {
            using var s = asm.GetManifestResourceStream(n);
            total += s?.Length ?? 0;
        }
        var ver = asm.GetName().Version?.ToString() ?? "0";
        return $"{ver}|{names.Count}|{total}";
    }

    // ---------------- browser detection ----------------

    /// <summary>
    /// Find the browsers to install the extension into.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static List<BrowserInfo> DetectBrowsers()
    {
        var list = new List<BrowserInfo>();
        // Brave uses Chrome's store id and update service, since it installs from the Chrome Web
        // Store. Only browsers whose exe is found are listed.
        Add("Chrome", "chrome.exe", "chrome://extensions/", NullIfEmpty(ChromeStoreId),
            string.IsNullOrEmpty(ChromeStoreId) ? null : "https://chromewebstore.google.com/detail/",
            @"Software\Google\Chrome\Extensions", ChromeUpdateUrl);
        Add("Edge", "msedge.exe", "edge://extensions/", NullIfEmpty(EdgeStoreId),
            string.IsNullOrEmpty(EdgeStoreId) ? null : "https://microsoftedge.microsoft.com/addons/detail/",
            @"Software\Microsoft\Edge\Extensions", EdgeUpdateUrl);
        Add("Brave", "brave.exe", "brave://extensions/", NullIfEmpty(ChromeStoreId),
            string.IsNullOrEmpty(ChromeStoreId) ? null : "https://chromewebstore.google.com/detail/",
            @"Software\BraveSoftware\Brave-Browser\Extensions", ChromeUpdateUrl);
        return list;

        void Add(string name, string exe, string page, string? storeId, string? storeUrl, string regKey, string updateUrl)
        {
            var path = FindExe(exe);
            if (path != null) list.Add(new BrowserInfo(name, path, page, storeId, storeUrl, regKey, updateUrl));
        }
    }

    /// <summary>null for the unpublished id, so the Web Store paths are skipped.</summary>
    private static string? NullIfEmpty(string s) => string.IsNullOrEmpty(s) ? null : s;

    [SupportedOSPlatform("windows")]
    private static string? FindExe(string exe)
    {
        // HKCU is tried before HKLM, so a per-user install wins over a machine-wide one.
        foreach (var root in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            try
            {
                using var key = root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\" + exe);
                // App Paths values may be quoted. The quotes are trimmed before the existence
                // check and in the returned path.
                if (key?.GetValue(null) is string p && File.Exists(p.Trim('"'))) return p.Trim('"');
            }
            catch { }
        }
        var roots = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
        };
        var subs = exe switch
        {
            "chrome.exe"   => new[] { @"Google\Chrome\Application" },
            "msedge.exe"   => new[] { @"Microsoft\Edge\Application" },
            "brave.exe"    => new[] { @"BraveSoftware\Brave-Browser\Application" },
            _ => Array.Empty<string>()
        };
        // Empty special-folder paths are dropped. Without that, Path.Combine would produce a
        // relative path resolved against the working directory.
        return roots.Where(r => r.Length > 0)
                    .SelectMany(r => subs.Select(s => Path.Combine(r, s, exe)))
                    .FirstOrDefault(File.Exists);
    }

    // ---------------- actions ----------------

    /// <summary>Launch the browser on the given URL.</summary>
    public static bool Open(BrowserInfo b, string url)
    {
        // ArgumentList passes the URL as a single argument, with no shell and no manual quoting.
        try { Process.Start(new ProcessStartInfo(b.ExePath) { UseShellExecute = false, ArgumentList = { url } }); return true; }
        catch { return false; }
    }

    /// <summary>
    /// Register the extension's Web Store listing with this browser.
    ///
    /// This writes the browser's external-extension entry under the current user's key,
    /// which Chromium browsers read at startup:
    ///   {RegistryKey}\{storeId} = { update_url }
    /// The browser then fetches the extension from its store.
    ///
    /// Returns false when the extension isn't on the Web Store yet (no store id) or the
    /// write fails — the caller then falls back to a manual install.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static bool RegisterStoreExtension(BrowserInfo b)
    {
        // Any missing piece means no store path. The caller treats false as the cue for the
        // unpacked install.
        if (b.StoreId == null || b.RegistryKey == null || b.UpdateUrl == null) return false;
        try
        {
            // CreateSubKey opens the key if it exists, so repeated registration just rewrites
            // update_url.
            using var key = Registry.CurrentUser.CreateSubKey(b.RegistryKey + "\\" + b.StoreId);
            key.SetValue("update_url", b.UpdateUrl, RegistryValueKind.String);
            return true;
        }
        catch { return false; }
    }

    /// <summary>Is this Chromium browser already running? Used to explain that an installed extension may need a restart to load.</summary>
    public static bool IsRunning(BrowserInfo b)
    {
        // Matches by process name only, so any process named like the exe counts as running.
        try { return Process.GetProcessesByName(Path.GetFileNameWithoutExtension(b.ExePath)).Length > 0; }
        catch { return false; }
    }
}
