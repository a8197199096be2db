/*
 * Decides where user data (settings, album list, presets) and machine-local data (cache, error
 * log) live. Init must run before any path is read; until then, in portable mode, or after a setup
 * failure, both point at the executable's directory. Otherwise they use per-user ApplicationData
 * and LocalApplicationData folders, or Roaming and Local under BRICKVIEW_HOME, and user files
 * found next to the executable are moved there once.
 */
namespace ImageViewer;

using System;
using System.IO;

static class AppPaths
{
    public static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;

    public static bool Portable { get; private set; }

    /// <summary>
    /// Null until Init runs, so DataDir falls back to BaseDir.
    /// </summary>
    static string? dataDir;
    public static string DataDir => dataDir ?? BaseDir;

    static string? localDir;
    public static string LocalDir => localDir ?? BaseDir;

    public static string SettingsFile => Path.Combine(DataDir, "settings.ini");
    public static string CacheDir => Path.Combine(LocalDir, "cache");
    public static string LogFile => Path.Combine(LocalDir, "error.log");

    public static string Data(string name) => Path.Combine(DataDir, name);

    static readonly string[] userFiles = { "settings.ini", "albums.ini", "timeline.ini", "edit.ini", "organize_undo.txt" };
    static readonly string[] userDirs = { "decor", "presets" };

    public static void Init(bool forcePortable)
    {
        var env = Environment.GetEnvironmentVariable("BRICKVIEW_HOME");
        // A "portable" file next to the executable forces portable mode. The forcePortable flag
        // counts only when BRICKVIEW_HOME is unset.
        Portable = (forcePortable && string.IsNullOrEmpty(env))
                || File.Exists(Path.Combine(BaseDir, "portable"));

        if (Portable)
        {
            dataDir = localDir = BaseDir;
            return;
        }

        dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LanmeLix", "BrickView");
        localDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanmeLix", "BrickView");
        // When BRICKVIEW_HOME is set, its Roaming and Local subfolders replace both per-user
        // locations.
        if (!string.IsNullOrEmpty(env))
        {
            dataDir = Path.Combine(env, "Roaming");
            localDir = Path.Combine(env, "Local");
        }
        try
        {
            Directory.CreateDirectory(dataDir);
            Directory.CreateDirectory(localDir);
            Migrate();
        }
        catch (Exception ex)
        {
            // If the folders cannot be created or migration throws, both fall back to the
            // executable's directory so the app still starts.
            dataDir = localDir = BaseDir;
            UI.Log(ex);
        }
    }

    static void Migrate()
    {
        var baseFull = Path.GetFullPath(BaseDir).TrimEnd('\\');
        var dataFull = Path.GetFullPath(dataDir!).TrimEnd('\\');
        // Nothing to migrate when the data directory already is the executable's directory.
        if (string.Equals(baseFull, dataFull, StringComparison.OrdinalIgnoreCase)) return;
        // 새 위치에 이미 데이터가 있으면 건드리지 않는다.
        if (File.Exists(Path.Combine(dataDir!, "settings.ini")) || !File.Exists(Path.Combine(BaseDir, "settings.ini"))) return;

        // Each file is copied, then its source is deleted. A file that already exists at the
        // destination is left at the source.
        foreach (var f in userFiles)
        {
            var src = Path.Combine(BaseDir, f);
            var dst = Path.Combine(dataDir!, f);
            try
            {
                if (File.Exists(src) && !File.Exists(dst)) { File.Copy(src, dst); File.Delete(src); }
            }
            catch (Exception ex) { UI.Log(ex); }
        }
        foreach (var d in userDirs) MoveDir(Path.Combine(BaseDir, d), Path.Combine(dataDir!, d));
        MoveDir(Path.Combine(BaseDir, "cache"), Path.Combine(localDir!, "cache"));
    }

    /// <summary>
    /// Copies every file to the same relative path under to, skipping files already there, so
    /// "from\a\b.json" becomes "to\a\b.json". The source tree is deleted only if no file failed, so
    /// a failed copy leaves the source in place.
    /// </summary>
    static void MoveDir(string from, string to)
    {
        if (!Directory.Exists(from)) return;
        bool all = true;
        try
        {
            foreach (var f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                var dst = Path.Combine(to, f.Substring(from.Length).TrimStart('\\'));
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                    if (!File.Exists(dst)) File.Copy(f, dst);
                }
                catch (Exception ex) { all = false; UI.Log(ex); }
            }
            if (all) Directory.Delete(from, true);
        }
        catch (Exception ex) { UI.Log(ex); }
    }
}
