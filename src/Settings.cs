namespace ImageViewer;

using System;
using System.Globalization;
using System.IO;
using System.Reflection;

/// <summary>
/// Load and Save go through every public instance field by reflection, as "Name=value" lines. A new
/// field is stored automatically, and a renamed one loses its saved value.
/// </summary>
public sealed class Settings
{
    // ───────── 보기 ─────────
    // 이 뷰어는 파일을 지우거나 옮기지 않는다 (사진 편집은 복사본을 따로 만든다).
    // 아래 두 값은 예전 설정 파일 호환용으로만 읽고, 동작에는 쓰지 않는다.
    public bool DeleteWithoutConfirm = false;
    public bool UseRecycleBin = true;
    public bool ShowHidden = false;
    public bool ShowFolders = true;
    public bool RotateKeepOriginal = true;
    public bool LoopAtEnds = true;
    public bool AutoRotate = true;          // EXIF Orientation 적용
    public bool SmoothScaling = true;       // 보간: 켜짐=고품질, 꺼짐=최근접(픽셀이 또렷하게)
    public bool UseImageCache = true;       // 인접 이미지 선로딩
    public string ViewerBackground = "#000000";
    public double SlideInterval = 3;        // 초
    public bool SlideFade = true;
    public int SlideFadeLevel = 3;          // 1 ~ 10
    public int ThumbSize = 140;
    public bool UseDiskCache = true;
    public int DiskCacheLimitMB = 500;
    public string LastFolder = "";

    // ───────── 창·레이아웃 ─────────
    public double WindowWidth = 1400, WindowHeight = 860;
    public bool Maximized = false;
    public bool ShowTimeline = true;
    public bool ShowNameInFullscreen = false;
    public int FitMode = 0;
    public bool ShowThumbDate = true;
    public bool WheelZoom = false;          // false=Ctrl+휠로 확대

    // 새 앨범을 만드는 기본 위치. 비어 있으면 사진 폴더 아래에 만든다.
    public string AlbumFolder = "";
    // 휴대폰에서 받은 사진을 놓아둘 폴더.
    public string PhoneFolder = "";
    // 화면 언어.
    public string Language = "auto";
    public double TreeWidth = 250;
    public double PreviewWidth = 300;

    public string TimelineFolder = "";
    public string TimelineName = "";

    public bool ShowPreview = true;
    public bool AlwaysOnTop = false;

    public bool StickersExported = false;

    // 인쇄 — 마지막으로 쓴 값.
    public string PrintPrinter = "";
    public string PrintPaper = "";
    public int PrintLayout = 1;
    public double PrintScale = 100;
    public double PrintMargin = 10;
    public int PrintTurn = 0;
    public bool PrintFill = false;
    public bool PrintName = false;
    public bool PrintDate = false;

    public int SortKey = 0;
    public bool SortDescending = false;

    /// <summary>
    /// A shallow copy is enough because every field is a value type or a string.
    /// </summary>
    public Settings Clone() => (Settings)MemberwiseClone();

    /// <summary>
    /// Set only when an existing file throws while being read. Save then leaves that file alone.
    /// </summary>
    static bool unread;   // 있는 설정 파일을 읽지 못했으면 기본값으로 덮어쓰지 않는다

    public static void Load()
    {
        var s = new Settings();
        unread = false;
        try
        {
            if (File.Exists(AppPaths.SettingsFile))
                foreach (var raw in File.ReadAllLines(AppPaths.SettingsFile, System.Text.Encoding.UTF8))
                {
                    var i = raw.IndexOf('=');
                    // Lines with no '=' or with an empty name are skipped.
                    if (i <= 0) continue;
                    // Unknown or removed names are ignored. The static Current is never matched.
                    var f = typeof(Settings).GetField(raw.Substring(0, i).Trim(), BindingFlags.Public | BindingFlags.Instance);
                    if (f == null) continue;
                    var v = raw.Substring(i + 1);
                    try
                    {
                        // Strings keep their text as written, spaces included. Other types are
                        // trimmed and parsed with the invariant culture, and a value that fails to
                        // parse keeps its default.
                        if (f.FieldType == typeof(string)) f.SetValue(s, v);
                        else f.SetValue(s, Convert.ChangeType(v.Trim(), f.FieldType, CultureInfo.InvariantCulture));
                    }
                    catch { }
                }
        }
        catch { unread = true; }
        // 안전 기본값 보정 (구버전 부작용 제거)
        s.DeleteWithoutConfirm = false;
        // These values are forced whatever the file says.
        s.UseRecycleBin = true;
        s.ShowHidden = false;
        s.UseDiskCache = true;               // 같은 폴더를 다시 열 때 캐시를 쓴다 (용량 상한으로 지킨다)
        // Clamped to 60..400, so 20 becomes 60 and 900 becomes 400.
        s.ThumbSize = Math.Max(60, Math.Min(400, s.ThumbSize));
        s.DiskCacheLimitMB = Math.Max(10, s.DiskCacheLimitMB);
        // Intervals below half a second become 0.5.
        s.SlideInterval = Math.Max(0.5, s.SlideInterval);
        s.SlideFadeLevel = Math.Max(1, Math.Min(10, s.SlideFadeLevel));
        Current = s;
    }

    public void Save()
    {
        // Saving is skipped when the file exists but could not be read, so its contents are not
        // replaced by defaults.
        if (unread) return;
        try
        {
            var sb = new System.Text.StringBuilder();
            foreach (var f in typeof(Settings).GetFields(BindingFlags.Public | BindingFlags.Instance))
                sb.Append(f.Name).Append('=').AppendLine(Convert.ToString(f.GetValue(this), CultureInfo.InvariantCulture));
            // Write failures are silently ignored.
            File.WriteAllText(AppPaths.SettingsFile, sb.ToString(), System.Text.Encoding.UTF8);
        }
        catch { }
    }

    public static Settings Current = new Settings();
}
