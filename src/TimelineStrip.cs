/*
 * Plots image files as cards on a horizontal date axis that can be zoomed with the wheel and
 * panned by dragging, and hands files or date ranges to listeners through events. Pins normally
 * come from the current timeline directory, which is a chosen subfolder of the configured root or
 * the root itself; Reload reads that directory on a background task and applies the result on the
 * UI thread. ShowFolder instead shows a caller-supplied list read-only, and while it is set,
 * Items, drawing and hit-testing use it in place of the pins. Dropped or added files are copied
 * into the timeline directory, and the user is asked for a date when a file has no Exif date. Each
 * on-screen Draw stores its clusters and axis periods, which the mouse handlers then hit-test;
 * Render reuses the same Draw to write a wide PNG.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.VisualBasic.FileIO;

namespace ImageViewer {
    sealed class TimelineStrip : FrameworkElement {
        /// <summary>
        /// Every day count (origin, Days, DateAt) is a fractional number of days from this date, so
        /// a date 105 days after it has Days = 105.
        /// </summary>
        static readonly DateTime Epoch = new DateTime(2000, 1, 1);

        static readonly Typeface face = new Typeface(UI.Text, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        static readonly Typeface bold = new Typeface(UI.Text, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
        static readonly Brush bg = UI.Brush("#FFFFFF");
        static readonly Brush ink = UI.Brush("#444444");
        static readonly Brush faint = UI.Brush("#999999");
        static readonly Brush accent = UI.Brush("#D8362B");
        static readonly Brush dropBg = UI.Brush("#FFF3CC");
        static readonly Pen axisPen = UI.Pen("#888888", 1.5), tickPen = UI.Pen("#BBBBBB", 1), minorPen = UI.Pen("#DDDDDD", 1),
            stemPen = UI.Pen("#999999", 1), framePen = UI.Pen("#FFFFFF", 3), edgePen = UI.Pen("#888888", 1), todayPen = UI.Pen("#D8362B", 1);

        /// <summary>
        /// The timeline directory's images, sorted by Date; Reload replaces the whole list, reusing
        /// thumbnails where it can.
        /// </summary>
        readonly List<TimelinePin> pins = new List<TimelinePin>();
        List<TimelinePin> folder;   // 보기 전용 모드 — null 이 아니면 타임라인 파일을 대신해 이걸 띄운다
        /// <summary>
        /// The clusters from the last on-screen Draw, in left-to-right order, used for hover, click
        /// and context-menu hit-testing.
        /// </summary>
        List<Cluster> drawn = new List<Cluster>();
        List<Period> periods = new List<Period>();       // 날짜축에 깔린 기간 표시(누르면 그 기간의 사진을 모아 준다)
        /// <summary>
        /// The y position at or below which a press counts as being on the date axis. It starts
        /// huge so that no axis hit is possible before the first render sets it.
        /// </summary>
        double axisBand = 1e9;
        /// <summary>
        /// ppd is pixels per day. Clamp keeps it between 0.012 and 600 and keeps origin between
        /// -36000 and 73000 days.
        /// </summary>
        double origin, ppd = 1;   // x(날짜) = (days(d) - origin) * ppd
        /// <summary>
        /// Tells whether FitAll last ran with a usable width. While it is false, SizeChanged keeps
        /// trying; zooming by hand sets it true so resizing does not undo the zoom.
        /// </summary>
        bool fitted;
        bool dropping;
        /// <summary>
        /// A press turns into a pan only after 4 px of horizontal movement, and a pan suppresses
        /// the click action on release.
        /// </summary>
        bool pressed, panned;
        Point pressAt;
        double pressOrigin;
        ToolTip tipBox = new ToolTip();
        List<Picked> picked = new List<Picked>();   // 날짜축에서 고른 기간들(여러 곳을 함께 고를 수 있다)

        /// <summary>
        /// Incremented by each Reload. A background result whose token no longer matches is
        /// dropped, so only the newest load is applied.
        /// </summary>
        int loadToken;
        bool pendingFit;   // 폴더를 바꾸는 동안 먼저 그린 옛 사진에 맞추지 않도록, 새 목록이 들어온 뒤에 맞춘다

        public event Action<string> OpenRequested;           // 사진 하나 누름 → 그 사진을 연다
        public event Action<string> LocateRequested;         // "이 사진이 있는 폴더에서 보기"
        public event Action<string, List<string>> PeriodRequested;   // 날짜축에서 고른 기간의 사진들을 아래에 늘어놓는다(label = 화면에 적힌 기간 말)

        // 타임라인은 폴더마다 따로 간직한다. Settings.TimelineFolder 하위의 폴더 이름별 목록
        public static string DefaultName { get { return L.T("기본"); } }   // 하위 폴더를 고르지 않았을 때 표시할 이름

        /// <summary>
        /// An empty string means no root is configured, and callers treat that as having no
        /// timeline directory at all.
        /// </summary>
        static string Root { get { return (Settings.Current.TimelineFolder ?? "").Trim(); } }

        /// <summary>
        /// Returns the stored name only when a root is set and that subfolder exists. Otherwise it
        /// returns "", and CurrentDir then falls back to the root itself.
        /// </summary>
        public string CurrentName {
            get {
                string n = (Settings.Current.TimelineName ?? "").Trim();
                if (n.Length == 0 || Root.Length == 0) return "";
                try { return Directory.Exists(Path.Combine(Root, n)) ? n : ""; } catch { return ""; }
            }
        }
        public string CurrentTitle { get { string n = CurrentName; return n.Length > 0 ? n : DefaultName; } }
        public string CurrentDir { get { string n = CurrentName; return n.Length > 0 ? Path.Combine(Root, n) : Root; } }

        /// <summary>
        /// Lists the names of the root's subfolders, skipping hidden and system ones. An exception
        /// is logged and whatever was gathered so far is returned, possibly unsorted.
        /// </summary>
        public List<string> Names() {
            var r = new List<string>();
            try {
                if (Root.Length == 0 || !Directory.Exists(Root)) return r;
                foreach (string d in Directory.GetDirectories(Root)) {
                    var a = File.GetAttributes(d);
                    if ((a & (FileAttributes.Hidden | FileAttributes.System)) != 0) continue;
                    r.Add(Path.GetFileName(d));
                }
                r.Sort(Native.StrCmpLogicalW);   // 탐색기와 같은 자연 정렬(1, 2, 10 순서)
            } catch (Exception ex) { UI.Log(ex); }
            return r;
        }

        /// <summary>
        /// Persists the choice, leaves folder mode and empties the pins at once so the previous
        /// timeline's cards are not drawn while the new list loads. Changed fires only if something
        /// was actually removed, and Reload(true) refits once the new list arrives.
        /// </summary>
        public void Select(string name) {
            Settings.Current.TimelineName = name ?? "";
            Settings.Current.Save();
            folder = null;
            int had = pins.Count;
            pins.Clear();
            if (had > 0) { var h = Changed; if (h != null) h(); }
            Reload(true, null);
        }

        /// <summary>
        /// CreateDirectory does nothing for a folder that already exists, so giving an existing
        /// name simply selects that timeline.
        /// </summary>
        public void Create(string name) {   // 새 타임라인(폴더)을 만들고 곧바로 들어간다
            if (!EnsureFolder()) return;
            Directory.CreateDirectory(Path.Combine(Root, name));
            Select(name);
        }

        public void RenameCurrent(string to) {   // 화면에 보이는 건 '타임라인' 그대로, 바뀌는 건 폴더 이름
            string from = CurrentName;
            if (from.Length == 0) return;   // 루트가 현재라면 바꾸는 폴더가 없다
            // Directory.Move throws if the target exists or the source is in use, and the
            // exception reaches the caller; Select runs only after a successful move.
            Directory.Move(Path.Combine(Root, from), Path.Combine(Root, to));
            Select(to);
        }

        /// <summary>
        /// Compares paths case-insensitively and ignores trailing backslashes, so "C:\T\" equals
        /// "c:\t". A null on either side never matches.
        /// </summary>
        static bool Same(string a, string b) {
            return a != null && b != null &&
                   string.Equals(a.TrimEnd('\\'), b.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// True for the root and for its direct subfolders only; a folder two levels down is not
        /// treated as a timeline directory.
        /// </summary>
        public static bool IsTimelineDir(string dir) {
            if (Root.Length == 0 || string.IsNullOrEmpty(dir)) return false;
            if (Same(dir, Root)) return true;
            try { return Same(Path.GetDirectoryName(dir.TrimEnd('\\')), Root); } catch { return false; }
        }
        public static bool IsTimelineFile(string file) {
            try { return IsTimelineDir(Path.GetDirectoryName(file)); } catch { return false; }
        }

        public TimelineStrip() {
            AllowDrop = true;
            ClipToBounds = true;
            Focusable = false;
            Reload(true, null);
            SizeChanged += (o, e) => { if (!fitted && ActualWidth > 50) FitAll(); };
            DragOver += (o, e) => {
                // 보기 전용 모드에서는 사진을 받지 않는다
                bool ok = !FolderMode && e.Data.GetDataPresent(DataFormats.FileDrop);
                e.Effects = ok ? DragDropEffects.Copy : DragDropEffects.None;
                if (dropping != ok) { dropping = ok; InvalidateVisual(); }
                e.Handled = true;
            };
            DragLeave += (o, e) => { if (dropping) { dropping = false; InvalidateVisual(); } };
            Drop += (o, e) => {
                dropping = false;
                e.Handled = true;
                string[] files = e.Data.GetDataPresent(DataFormats.FileDrop)
                    ? e.Data.GetData(DataFormats.FileDrop) as string[] : null;
                if (files != null && !FolderMode)
                    Dispatcher.BeginInvoke(new Action(() => AddFiles(files)));
                InvalidateVisual();
            };
        }

        // 사본을 만든다(원본은 그대로 둔다). 크기와 수정 시각이 같은 파일이 이미 있으면 그 파일을 그대로 쓴다
        static string CopyIn(string f, string dir, out bool existed) {
            // Tries "name.ext", then "name (2).ext", "name (3).ext" and so on. The first existing
            // file with the same length and UTC write time is reused with existed set, and
            // otherwise the source is copied to the first free name.
            existed = false;
            string name = Path.GetFileNameWithoutExtension(f), ext = Path.GetExtension(f);
            string to = Path.Combine(dir, name + ext);
            var src = new FileInfo(f);
            for (int n = 2; File.Exists(to); n++) {
                var old = new FileInfo(to);
                if (old.Length == src.Length && old.LastWriteTimeUtc == src.LastWriteTimeUtc) {
                    existed = true;
                    return to;
                }
                to = Path.Combine(dir, name + " (" + n + ")" + ext);
            }
            File.Copy(f, to);
            return to;
        }

        public void Reload(bool refit, DateTime? reveal) {
            // 목록(날짜 포함)을 백그라운드에서 읽고, 이미 만들어진 미리보기는 그대로 이어 쓴다.
            int token = ++loadToken;
            // pendingFit outlives a superseded load, so a later Reload(false) still performs a
            // refit that an earlier call requested.
            if (refit) pendingFit = true;
            // The directory and the old pins are captured on the UI thread before the task starts,
            // so the background work never touches the pins list.
            string dir = CurrentDir;
            var old = new Dictionary<string, TimelinePin>(StringComparer.OrdinalIgnoreCase);
            // Indexes the current pins by path so that unchanged files can keep their thumbnails.
            foreach (TimelinePin t in pins) old[t.File] = t;
            Task.Run(() => {
                var list = new List<TimelinePin>();
                try {
                    // Stamp is the file's UTC last-write time in ticks and is what decides later
                    // whether a cached thumbnail is still valid.
                    if (dir.Length > 0 && Directory.Exists(dir))
                        foreach (string f in Directory.GetFiles(dir))
                            if (ImageLoader.IsImage(f))
                                list.Add(new TimelinePin { File = f, Stamp = File.GetLastWriteTimeUtc(f).Ticks, Date = PhotoDate.Taken(f) });
                } catch (Exception ex) { UI.Log(ex); }
                list.Sort((a, b) => a.Date.CompareTo(b.Date));
                PhotoDate.Flush();
                Dispatcher.BeginInvoke(new Action(() => {
                    // A newer Reload has started since this one, so this result is discarded.
                    if (token != loadToken) return;
                    // The list counts as changed when its length differs or any position differs
                    // in path, write stamp or date.
                    bool changed = list.Count != pins.Count;
                    for (int i = 0; !changed && i < list.Count; i++)
                        changed = !(string.Equals(list[i].File, pins[i].File, StringComparison.OrdinalIgnoreCase)
                                    && list[i].Stamp == pins[i].Stamp && list[i].Date == pins[i].Date);
                    // grew marks the first fill of an empty timeline, which is combined with
                    // changed to force a fit.
                    bool grew = pins.Count == 0;
                    if (changed) {
                        foreach (TimelinePin n in list) {
                            TimelinePin t;
                            // A thumbnail is carried over only if the file's write stamp is
                            // unchanged; a modified file gets a fresh preview.
                            if (old.TryGetValue(n.File, out t) && t.Stamp == n.Stamp) n.Thumb = t.Thumb;   // 바뀌지 않은 사진은 다시 만들지 않는다
                        }
                        pins.Clear();
                        pins.AddRange(list);
                        var ch = Changed;
                        if (ch != null) ch();
                    }
                    // In folder mode the pins are updated quietly, and the view that shows the
                    // folder list is left alone.
                    if (folder != null) return;   // 맞추기는 화면 전용 모드가 끝난 뒤에 다룬다
                    if (pendingFit || !fitted || (grew && changed)) {
                        pendingFit = false;
                        FitAll();
                    } else if (reveal != null) Reveal((DateTime)reveal);
                    InvalidateVisual();
                }));
            });
        }

        bool EnsureFolder() {   // 타임라인 폴더가 아직 없으면 고르게 한다(취소하면 거짓)
            // With a root configured, creating it succeeds or is a no-op, and that returns true.
            // If creation fails, control falls through to the message and the folder picker.
            if (Root.Length > 0)
                try { Directory.CreateDirectory(Root); return true; } catch { }
            Msg.Show(Window.GetWindow(this),
                L.T("타임라인에 올린 사진을 모아 둘 폴더를 먼저 정해 주세요.\n올린 사진은 그 폴더로 복사되므로, 원본을 옮기거나 지워도 타임라인에 남습니다.\n\n(나중에 환경설정 > 일반 설정에서 바꿀 수 있습니다)"),
                L.T("타임라인 폴더"), MessageBoxButton.OK, MessageBoxImage.Information);
            using (var fb = new System.Windows.Forms.FolderBrowserDialog()) {
                fb.Description = L.T("타임라인 사진을 모아 둘 폴더를 고르세요.");
                fb.ShowNewFolderButton = true;   // 없는 폴더는 여기서 바로 만든다
                if (fb.ShowDialog() != System.Windows.Forms.DialogResult.OK ||
                    string.IsNullOrWhiteSpace(fb.SelectedPath)) return false;
                Settings.Current.TimelineFolder = fb.SelectedPath;
                Settings.Current.Save();
                return true;
            }
        }

        // files 는 이미지 파일 경로. 타임라인 폴더에 사본을 만들고, 찍은 날짜 자리에 표시한다.
        public int AddFiles(IEnumerable<string> files) {
            // Returns the number of new copies. Files that already had an identical copy, declined
            // files and failed copies are not counted.
            if (!EnsureFolder()) return 0;
            string dir = CurrentDir;
            Window owner = Window.GetWindow(this);
            try { Directory.CreateDirectory(dir); }
            catch (Exception ex) {
                Msg.Show(owner, L.T("타임라인 폴더를 쓸 수 없습니다.") + "\n" + ex.Message,
                    L.T("브릭뷰"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return 0;
            }
            // Keeps existing image files that are not already inside the target directory, so
            // dropping the timeline's own files does nothing.
            var list = files.Where(f => File.Exists(f) && ImageLoader.IsImage(f)
                                        && !Same(Path.GetDirectoryName(f), dir)).ToList();
            // 찍은 날짜가 없는 사진은 복사하기 전에 날짜를 묻는다
            var supplied = new Dictionary<string, DateTime?>(StringComparer.OrdinalIgnoreCase);   // null = 파일의 날짜를 쓴다
            var declined = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Only files with no Exif date are asked about. Files that have one keep it, because
            // nothing is written to their copies.
            var nodate = list.Where(f => PhotoDate.ExifOnly(f) == null).ToList();
            bool applyRest = false;
            DateTime? restDate = null;
            for (int i = 0; i < nodate.Count; i++) {
                string f = nodate[i];
                if (applyRest) { supplied[f] = restDate; continue; }   // 나머지 사진에도 같은 값을 쓴다
                // The dialog is given how many files remain after this one, so it can offer to
                // apply the same answer to all of them.
                var dlg = new DateAskDialog(owner, f, null, nodate.Count - i - 1, true);
                if (dlg.ShowDialog() != true) declined.Add(f);
                else {
                    // A null entry means keep the file's own date, and then nothing is stamped; a
                    // value is written into the copy later.
                    supplied[f] = dlg.UseFileDate ? null : dlg.Result;
                    if (dlg.ApplyToRest) { applyRest = true; restDate = supplied[f]; }
                }
            }
            int copied = 0;
            DateTime? moveTo = null;
            string err = null;
            foreach (string f in list) {
                // Files declined in the dialog are skipped entirely.
                if (declined.Contains(f)) continue;   // 날짜를 묻다가 취소한 사진은 올리지 않는다
                try {
                    bool existed;
                    string to = CopyIn(f, dir, out existed);
                    DateTime? date;
                    // A date is stamped only into a fresh copy; an identical copy that already
                    // existed is left untouched.
                    if (!existed && supplied.TryGetValue(f, out date) && date.HasValue)
                        DateStamp.Write(to, date.Value);
                    // The date of the first file handled becomes the spot Reload scrolls to, so
                    // the new card is visible.
                    if (moveTo == null) moveTo = PhotoDate.Taken(to);
                    if (!existed) copied++;
                } catch (Exception ex) { UI.Log(ex); err = ex.Message; }
            }
            if (err != null)
                Msg.Show(owner, L.T("타임라인에 올리지 못한 사진이 있습니다.") + "\n" + err,
                    L.T("브릭뷰"), MessageBoxButton.OK, MessageBoxImage.Warning);
            if (folder != null) { folder = null; fitted = false; }   // 보기 전용 모드였다면 타임라인 화면으로 돌아간다
            // Refits only if the timeline was empty before; otherwise the current zoom is kept and
            // the first new date is revealed.
            Reload(pins.Count == 0, moveTo);
            return copied;
        }

        /// <summary>
        /// Drops only the entries that are both in the given set and already missing on disk. The
        /// returned count covers the pins only, not the folder-mode list.
        /// </summary>
        public int Forget(IEnumerable<string> deleted) {
            var gone = new HashSet<string>(deleted, StringComparer.OrdinalIgnoreCase);
            int n = pins.RemoveAll(p => gone.Contains(p.File) && !File.Exists(p.File));
            if (folder != null) folder.RemoveAll(p => gone.Contains(p.File) && !File.Exists(p.File));
            if (n > 0) { var h = Changed; if (h != null) h(); }
            InvalidateVisual();
            return n;
        }

        /// <summary>
        /// Updates the paths in place without raising Changed or redrawing.
        /// </summary>
        public void Renamed(string from, string to) {   // 뷰어에서 이름을 바꿨으면 여기도 맞춘다
            foreach (TimelinePin t in pins)
                if (string.Equals(t.File, from, StringComparison.OrdinalIgnoreCase)) t.File = to;
            if (folder != null)
                foreach (TimelinePin t in folder)
                    if (string.Equals(t.File, from, StringComparison.OrdinalIgnoreCase)) t.File = to;
        }

        /// <summary>
        /// Sends each copy to the recycle bin with dialogs shown only on errors. A pin leaves the
        /// list only if its file is really gone, and Changed fires even when nothing was removed.
        /// </summary>
        void Remove(IEnumerable<TimelinePin> gone) {   // 사본을 휴지통으로 보낸다(오류가 날 때만 창을 띄운다)
            foreach (TimelinePin t in gone.ToList()) {
                try {
                    if (File.Exists(t.File))
                        FileSystem.DeleteFile(t.File, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                } catch (Exception ex) { UI.Log(ex); }
                if (!File.Exists(t.File)) pins.Remove(t);   // 못 지웠으면 목록에도 남겨 다시 시도하게 둔다
            }
            var h = Changed;
            if (h != null) h();
            InvalidateVisual();
        }

        // 다른 폴더의 사진들을 보기 전용으로 보여 준다. files 에 null 을 넘기면 다시 타임라인으로 돌아간다.
        // 먼저 수정 날짜로 놓고, 찍은 날짜를 다 읽은 뒤 날짜순으로 다시 놓는다
        public void ShowFolder(IEnumerable<string> files) {
            // Works in two phases: the folder is first shown sorted by modified time, then a
            // background task reads the taken dates and the list is re-sorted and refitted.
            // Passing null returns to the pins and fits them.
            if (files == null) { folder = null; FitAll(); return; }
            var list = files.Where(ImageLoader.IsImage).Select(f => new TimelinePin { File = f, Date = SafeModified(f) }).ToList();
            list.Sort((a, b) => a.Date.CompareTo(b.Date));
            folder = list;
            FitAll();
            // The list's identity marks this request; a later ShowFolder or leaving folder mode
            // replaces folder, and the background result is then ignored.
            var mine = list;
            TimelinePin[] snap = list.ToArray();
            Task.Run(() => {
                DateTime[] taken = snap.Select(p => PhotoDate.Taken(p.File)).ToArray();   // 그리는 쪽과 겹치지 않게 날짜는 화면 스레드에서 바꾼다
                PhotoDate.Flush();
                Dispatcher.BeginInvoke(new Action(() => {
                    if (!ReferenceEquals(folder, mine)) return;   // 그사이 다른 폴더로 옮겨 갔으면 그대로 둔다
                    // snap holds the same pin objects as mine, so setting dates through it updates
                    // the list that is displayed.
                    for (int i = 0; i < snap.Length; i++) snap[i].Date = taken[i];
                    mine.Sort((a, b) => a.Date.CompareTo(b.Date));
                    FitAll();
                }));
            });
        }
        /// <summary>
        /// Falls back to the current time when the file cannot be read, so the pin still gets a
        /// place on the axis.
        /// </summary>
        static DateTime SafeModified(string f) { try { return File.GetLastWriteTime(f); } catch { return DateTime.Now; } }

        static double Days(DateTime d) { return (d - Epoch).TotalDays; }
        /// <summary>
        /// Clamps to -36000..73000 days so that AddDays stays well inside DateTime's range even for
        /// extreme scroll positions.
        /// </summary>
        static DateTime DateAt(double days) { return Epoch.AddDays(Math.Max(-36000, Math.Min(73000, days))); }
        /// <summary>
        /// Example: with origin = 100 and ppd = 10, a date 105 days after Epoch lands at x = (105 -
        /// 100) * 10 = 50.
        /// </summary>
        double X(DateTime d) { return (Days(d) - origin) * ppd; }

        public event Action Changed;   // 사진이 들어오거나 빠졌을 때
        public bool FolderMode { get { return folder != null; } }
        public int PinCount { get { return pins.Count; } }
        public IEnumerable<string> PinnedFiles { get { return pins.Select(p => p.File); } }
        /// <summary>
        /// Returns a fresh list, so callers can keep or modify it without affecting the strip.
        /// </summary>
        public List<string> AllFiles { get { return Items.Select(p => p.File).ToList(); } }   // 타임라인에 걸린 사진 자체(폴더 모드면 담고 있는 사진)
        List<TimelinePin> Items { get { return folder != null ? folder : pins; } }

        // ------------------------------------------------ 배율과 위치
        void Clamp() {
            // At 600 px per day an hour is 25 px wide; at 0.012 a year is about 4.4 px.
            ppd = Math.Max(0.012, Math.Min(600, ppd));
            origin = Math.Max(-36000, Math.Min(73000, origin));   // 날짜 계산이 범위를 벗어나지 않도록
        }
        public void FitAll() {
            double w = ActualWidth;
            // Leaves fitted false so the SizeChanged handler fits once the control has a real
            // width.
            if (w < 50) { fitted = false; return; }   // 첫 레이아웃 전에는 하지 않는다 — SizeChanged 에서 다시 맞춘다
            fitted = true;
            var items = Items;
            // With nothing to show, ppd = w/1155 makes the view about 1155 days wide, and origin
            // puts today at about 95% of the width.
            if (items.Count == 0) { ppd = w / 1155.0; origin = Days(DateTime.Today) - 1095; }
            else {
                double a = Days(items[0].Date), b = Days(items[items.Count - 1].Date);
                double span = Math.Max(20, b - a);   // 최소 20일
                // Example: w = 1320 and items 100 days apart give ppd = (1320 - 220)/100 = 11,
                // leaving 110 px of room on each side.
                ppd = (w - 220) / span;
                // Clamp runs before origin is computed because origin depends on the final ppd.
                Clamp();
                origin = (a + b) / 2 - w / 2 / ppd;
            }
            Clamp();
            InvalidateVisual();
        }
        void Reveal(DateTime d) {   // 방금 온 사진이 보이도록(화면 밖이면 가운데로만 옮긴다. 배율은 그대로)
            double x = X(d);
            // Recenters only when the date falls within 70 px of either edge or outside the view.
            // There is no redraw here; Reload invalidates right after.
            if (x < 70 || x > ActualWidth - 70) origin = Days(d) - ActualWidth / 2 / ppd;
            Clamp();
        }

        // ------------------------------------------------ 그리기
        static FormattedText Text(string s, double size, Brush b, Typeface f) {
            // Builds text at pixels-per-dip 1 with the current UI culture, for both the screen and
            // the export.
            return new FormattedText(s, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, f, size, b, 1);
        }

        void LoadThumb(TimelinePin p, bool wait) {
            // Each pin gets at most one load: a cached thumbnail, an earlier failure or a load in
            // progress returns at once.
            if (p.Thumb != null || p.Failed || p.Loading) return;
            // wait loads synchronously, which export needs so that the saved image contains every
            // thumbnail.
            if (wait) { try { p.Thumb = ImageLoader.Load(p.File, 200, true, true); } catch { p.Failed = true; } return; }
            p.Loading = true;
            Task.Run(() => {
                BitmapSource b = null;
                try { b = ImageLoader.Load(p.File, 200, true, true); } catch { }
                Dispatcher.BeginInvoke(new Action(() => {
                    p.Loading = false;
                    // The result is applied on the UI thread, and the redraw then shows either the
                    // thumbnail or the failure colour.
                    if (b == null) p.Failed = true; else p.Thumb = b;
                    InvalidateVisual();
                }));
            });
        }

        protected override void OnRender(DrawingContext dc) {
            // Stores the clusters it draws so the mouse handlers hit-test exactly what is on
            // screen.
            drawn = Draw(dc, ActualWidth, ActualHeight, origin, ppd, false);
        }

        // export 이면 현재 화면이 아니라 주어진 범위로 w×h 에 그린다(파일 저장용). 돌려주는 것은 사진 그림 범위(클릭 판정용)
        List<Cluster> Draw(DrawingContext dc, double w, double h, double org, double scale, bool export) {
            // Screen and export share this one drawing routine. Export passes its own org and
            // scale, skips the picked ranges, the today line and the hint, and leaves periods and
            // axisBand untouched.
            var clusters = new List<Cluster>();
            if (w <= 0 || h <= 0) return clusters;
            dc.DrawRectangle(dropping && !export ? dropBg : bg, null, new Rect(0, 0, w, h));
            double A = h - 24;                      // 날짜축(바닥에서 24 위)
            double top = 7, thumbH = A - top - 9;   // 사진은 위 여백과 날짜축 사이에 놓인다
            // This local X shadows the member method so that export can draw with its own origin
            // and scale.
            Func<DateTime, double> X = d => (Days(d) - org) * scale;
            // t0 and t1 are the dates at the left and right edges, and they bound the tick loops
            // below.
            DateTime t0 = DateAt(org), t1 = DateAt(org + w / scale);

            // 고른 기간이 있으면 날짜축 아래에 그 기간을 눈에 띄게 깔아 둔다
            var labels = new List<Period>();
            if (!export)
                foreach (Picked pk in picked) {
                    // Each picked range is clipped to the view and kept at least 3 px wide, so a
                    // very short range stays visible.
                    double x0 = Math.Max(-2, X(pk.Start)), x1 = Math.Min(w + 2, Math.Max(X(pk.End), X(pk.Start) + 3));
                    if (x1 > x0) dc.DrawRectangle(UI.AccentSoft, null, new Rect(x0, A, x1 - x0, h - A));
                }
            double monthPx = 30.44 * scale, yearPx = 365.25 * scale;
            // Tick levels are chosen by scale: at least 26 px per day gives day ticks, otherwise
            // months at least 46 px wide give month ticks, and anything smaller gives year ticks.
            if (scale >= 26) {   // 일 단위
                // Every visible day adds a Period; these later become the clickable bands on the
                // axis.
                for (DateTime d = t0.Date; d <= t1; d = d.AddDays(1)) {
                    double x = X(d); bool m1 = d.Day == 1;
                    labels.Add(new Period { X0 = x, X1 = X(d.AddDays(1)), Start = d, End = d.AddDays(1), Label = L.Date(d, "yyyy년 M월 d일") });
                    dc.DrawLine(m1 ? tickPen : minorPen, new Point(x, m1 ? top : A - 5), new Point(x, A + 4));
                    dc.DrawText(Text(m1 ? d.ToString("yyyy.M.d") : d.ToString("M.d"), 11, m1 ? ink : faint, m1 ? bold : face),
                        new Point(x + 3, A + 5));
                }
            } else if (monthPx >= 46) {   // 월 단위
                for (DateTime d = new DateTime(t0.Year, t0.Month, 1); d <= t1; d = d.AddMonths(1)) {
                    double x = X(d); bool m1 = d.Month == 1;
                    labels.Add(new Period { X0 = x, X1 = X(d.AddMonths(1)), Start = d, End = d.AddMonths(1), Label = L.Date(d, "yyyy년 M월") });
                    dc.DrawLine(tickPen, new Point(x, m1 ? top : A - 6), new Point(x, A + 4));
                    // The leftmost visible month (x < 40) is labelled with its year as well, so
                    // the year stays readable after a scroll.
                    dc.DrawText(Text(m1 || x < 40 ? d.ToString("yyyy.M") : L.Date(d, "M월"),
                        11, m1 ? ink : faint, m1 ? bold : face), new Point(x + 3, A + 5));
                    if (scale >= 5) {   // 각 달 안에 일 단위 작은 눈금을 긋는다
                        for (DateTime day = d.AddDays(1); day.Month == d.Month; day = day.AddDays(1))
                            dc.DrawLine(minorPen, new Point(X(day), A - 3), new Point(X(day), A));
                    }
                }
            } else {   // 연 단위
                // Picks the smallest step from 1, 2, 5, 10, 20, 50 whose span is at least 46 px,
                // or 50 if none is. Example: scale 0.03 gives yearPx ≈ 11, so 5 years ≈ 55 px and
                // every = 5.
                int every = 1; foreach (int nn in new[] { 1, 2, 5, 10, 20, 50 }) { every = nn; if (nn * yearPx >= 46) break; }
                // Aligns the first label to a multiple of the step, so 2013 with every = 5 starts
                // at 2010.
                int y0 = t0.Year - t0.Year % every;
                for (int y = Math.Max(1, y0); y <= t1.Year; y += every) {
                    DateTime d = new DateTime(y, 1, 1); double x = X(d);
                    // The cap keeps the DateTime constructor valid at the far end of the range.
                    var end = new DateTime(Math.Min(9990, y + every), 1, 1);
                    labels.Add(new Period { X0 = x, X1 = X(end), Start = d, End = end, Label = every == 1 ? L.F("{0}년", y) : L.F("{0}년", y + "~" + (y + every - 1)) });
                    dc.DrawLine(tickPen, new Point(x, top), new Point(x, A + 4));
                    dc.DrawText(Text(y.ToString(), 11, ink, bold), new Point(x + 3, A + 5));
                    if (every == 1 && monthPx >= 7)   // 달이 구분될 만큼 커지면 한 해 안에 달 단위 눈금을 넣는다
                        for (int m = 2; m <= 12; m++)
                            dc.DrawLine(minorPen, new Point(X(new DateTime(y, m, 1)), A - 4), new Point(X(new DateTime(y, m, 1)), A));
                }
            }
            dc.DrawLine(axisPen, new Point(0, A), new Point(w, A));
            if (!export) { // 기간을 누를 수 있는 띠 = 날짜축 줄부터 아래
                // Only the on-screen drawing replaces the clickable periods and the axis band.
                periods = labels; axisBand = A - 2;
            }
            // '오늘' 선과 글자
            double today = X(DateTime.Today);
            // The today line is drawn only when today falls inside the view.
            if (!export && today >= 0 && today <= w) {
                dc.DrawLine(todayPen, new Point(today, top), new Point(today, A));
                var tt = Text(L.T("오늘"), 10, accent, face);
                dc.DrawText(tt, new Point(Math.Min(today + 3, w - tt.Width - 2), top - 3));
            }
            var items = Items;
            if (items.Count == 0) {
                if (!export) {
                    var hint = Text(folder != null
                        ? L.T("이 폴더에는 사진이 없습니다.")
                        : L.T("기억에 남는 사진을 여기로 끌어다 놓으면 찍은 날짜 자리에 꽂힙니다.   (휠: 확대/축소,  끌기: 좌우 이동)"),
                        12.5, faint, face);
                    dc.DrawText(hint, new Point(Math.Max(8, (w - hint.Width) / 2), top + (thumbH - hint.Height) / 2));
                }
                return clusters;
            }

            // 가까이 붙은 사진은 하나로 묶어 표시한다(+N 으로 개수)
            {   // ① 가까이 있는 사진을 묶는다
                // Items are sorted by date, so x only grows. A pin joins the current cluster while
                // its x is closer to the cluster centre than half the first card's width plus half
                // its own plus 7 px. Example: thumbH = 100, centre 200, W = 100; a pin at 250
                // joins because 50 < 107, and the centre moves to 225.
                Cluster cur = null;
                foreach (TimelinePin p in items) {
                    double px = X(p.Date);
                    // Pins more than two card heights off screen are skipped; they do not start or
                    // end a cluster.
                    if (px < -thumbH * 2 || px > w + thumbH * 2) continue;
                    double pw = thumbH;   // 비율을 모르는 사진은 정사각형 한 칸을 잡아 둔다
                    // Width follows the thumbnail's aspect ratio, clamped to between 0.62 and 1.5
                    // times the height.
                    if (p.Thumb != null) pw = Math.Max(thumbH * 0.62, Math.Min(thumbH * 1.5, thumbH * p.Thumb.PixelWidth / p.Thumb.PixelHeight));
                    if (cur != null && px - cur.Cx < cur.W / 2 + pw / 2 + 7) {
                        cur.Members.Add(p);
                        cur.Sum += px;
                        cur.Cx = cur.Sum / cur.Members.Count;   // 묶음의 위치는 속한 사진들의 평균
                    } else {
                        cur = new Cluster { Cx = px, W = pw, Sum = px };
                        cur.Members.Add(p);
                        clusters.Add(cur);
                    }
                }
                foreach (Cluster c in clusters) {   // ② 카드를 그린다(화면에서는 미리보기를 백그라운드로, 저장할 때는 기다려서 읽는다)
                    TimelinePin p = c.Members[0];
                    // Only the first member's thumbnail is loaded and shown; the other members
                    // appear only through the +N badge.
                    LoadThumb(p, export);
                    // Width is recomputed because the thumbnail may have arrived after clustering,
                    // for example during a synchronous export load.
                    if (p.Thumb != null) c.W = Math.Max(thumbH * 0.62, Math.Min(thumbH * 1.5, thumbH * p.Thumb.PixelWidth / p.Thumb.PixelHeight));
                    c.Box = new Rect(c.Cx - c.W / 2, top, c.W, thumbH);
                    // 날짜축 위의 표식
                    if (c.Members.Count == 1) Mark(dc, c.Cx, A);
                    else {   // 묶음은 사진마다 표식을 두되, 겹치는 것은 하나로 친다(처음·끝 사진의 표식은 빼놓지 않는다)
                        double prev = double.MinValue;
                        for (int k = 0; k < c.Members.Count; k++) {
                            double mx = X(c.Members[k].Date);
                            bool edge = k == 0 || k == c.Members.Count - 1;
                            // Skips a mark less than 3 px from the previous one, except for the
                            // first and last members.
                            if (mx - prev < 3 && !edge) continue;
                            Mark(dc, mx, A); prev = mx;
                        }
                        // The offset back card is drawn before the image, so the front card covers
                        // it.
                        var s = c.Box; s.Offset(4, -3);   // 겹친 느낌(뒤에 한 장 더)
                        dc.DrawRectangle(Brushes.White, edgePen, s);
                    }
                    if (p.Thumb != null) {
                        var ib = new ImageBrush(p.Thumb) { Stretch = Stretch.UniformToFill };
                        dc.DrawRectangle(ib, null, c.Box);   // 비율을 지켜 채운다
                    }
                    else dc.DrawRectangle(p.Failed ? UI.Brush("#F3D6D6") : UI.Brush("#EEEEEE"), null, c.Box);
                    if (c.Members.Count > 1) {   // +N
                        var nb = Text("+" + (c.Members.Count - 1), 10.5, Brushes.White, bold);
                        var bx = new Rect(c.Box.Right - nb.Width - 9, c.Box.Top + 3, nb.Width + 8, nb.Height + 2);
                        dc.DrawRoundedRectangle(accent, null, bx, 7, 7);
                        dc.DrawText(nb, new Point(bx.X + 4, bx.Y + 1));
                    }
                }
            }
            return clusters;
        }

        static void Mark(DrawingContext dc, double x, double axisY) {   // 날짜축 위의 작은 표식
            // The mark is centred on the rounded x, 2 px wide and 6 px tall across the axis.
            dc.DrawRoundedRectangle(accent, null, new Rect(Math.Round(x) - 1, axisY - 3, 2, 6), 1, 1);
        }

        // 같은 툴팁 개체를 계속 쓴다
        void SetTip(string tip) {
            // A null tip closes and detaches the shared tooltip; otherwise the content is replaced
            // only when the text differs, so the open tooltip does not flicker on each mouse move.
            if (tip == null) { tipBox.IsOpen = false; if (ToolTip != null) ToolTip = null; return; }
            if (!Equals(tipBox.Content, tip)) tipBox.Content = tip;
            if (ToolTip != tipBox) ToolTip = tipBox;
        }

        Period PeriodAt(double x) {   // 날짜축의 기간 구간
            // Periods are half-open, [X0, X1), so a click on a boundary belongs to the later
            // period.
            foreach (Period pp in periods) if (x >= pp.X0 && x < pp.X1) return pp;
            return null;
        }
        void RaisePeriod(string label, List<string> files) {   // 고른 사진을 아래에 늘어놓는다
            var ev = PeriodRequested;
            if (ev != null) ev(label, files);
        }

        void ZoomInto(Cluster c) {   // 묶음이 펼쳐지도록 축을 당긴다(배율은 키우고, 가운데는 묶음에 둔다)
            double a = Days(c.Members[0].Date), b = Days(c.Members[c.Members.Count - 1].Date);
            // Members sharing one timestamp would give a span of 0; the 0.02-day floor keeps the
            // target scale finite.
            double span = Math.Max(b - a, 0.02);                   // 같은 시각의 묶음이라도 배율이 끝없이 커지지 않도록 최소 0.02일
            // Zooms so the cluster fills about 70% of the width, and always at least doubles ppd.
            // Example: width 1000, span 2 days, ppd 10 gives max(20, 350) = 350.
            ppd = Math.Max(ppd * 2, Math.Min(600, ActualWidth * 0.7 / span));
            Clamp();
            origin = (a + b) / 2 - ActualWidth / 2 / ppd;
            Clamp();
            InvalidateVisual();
        }

        // --------------------------------------------------------- 마우스: 휠 확대·축소, 끌기 이동, 클릭으로 열기·기간 고르기
        Cluster HitTest(Point p) {
            // Searches from the last cluster backward; since clusters are drawn in this order, a
            // later card sits on top and wins where two overlap.
            for (int i = drawn.Count - 1; i >= 0; i--) {
                var r = drawn[i].Box; r.Inflate(3, 3);   // 가장자리를 살짝 벗어나 누른 것도 그 묶음으로 친다
                if (r.Contains(p)) return drawn[i];
            }
            return null;
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e) {
            double px = e.GetPosition(this).X;
            // anchorDate is the day under the cursor, and origin is reset afterwards so that day
            // stays under it. Example: px 300, ppd 10, origin 1000 gives anchor 1030; zooming in
            // to ppd 13 gives origin ≈ 1006.9.
            double anchorDate = origin + px / ppd;
            SetTip(null);   // 배율이 바뀌면 표식 위치도 바뀐다
            ppd *= e.Delta > 0 ? 1.3 : 1 / 1.3;
            Clamp();
            origin = anchorDate - px / ppd;
            Clamp();
            fitted = true;   // 손으로 조정한 배율을 창 크기 변화로 덮어쓰지 않는다
            InvalidateVisual();
            e.Handled = true;
        }
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e) {
            pressed = true; panned = false;
            // The press point and origin are kept so that a drag can move the view relative to
            // where it started.
            pressAt = e.GetPosition(this);
            pressOrigin = origin;
            // Mouse capture keeps drag moves and the release arriving even outside the control.
            CaptureMouse();
            e.Handled = true;
        }
        protected override void OnMouseMove(MouseEventArgs e) {
            var p = e.GetPosition(this);
            if (pressed) {
                // Below a 4 px horizontal movement the press is still treated as a possible click.
                if (!panned && Math.Abs(p.X - pressAt.X) < 4) return;
                panned = true;
                SetTip(null);
                // Dragging right makes origin smaller, so earlier dates move into view.
                origin = pressOrigin - (p.X - pressAt.X) / ppd;
                Clamp();
                Cursor = Cursors.SizeWE;
                InvalidateVisual();
                return;
            }
            // Without a press, the handler only updates the hover cursor and tooltip, from the
            // card under the mouse or else the axis period.
            var c = HitTest(p);
            Cursor = c != null ? Cursors.Hand : Cursors.Arrow;
            string tip = null;
            if (c != null) {
                TimelinePin first = c.Members[0];
                tip = c.Members.Count == 1
                    ? L.Date(first.Date, "yyyy년 M월 d일 (ddd) HH:mm") + "\n" + Path.GetFileName(first.File)
                    : L.Date(first.Date, "yyyy년 M월 d일") + " ~ " + L.Date(c.Members[c.Members.Count - 1].Date, "yyyy년 M월 d일")
                      + "\n" + L.N(c.Members.Count, "사진 {0}장 (누르면 아래에 보여 줍니다)");
            } else if (p.Y >= axisBand) {   // 날짜축 — 그 기간의 사진을 모아 준다
                Period period = PeriodAt(p.X);
                if (period != null) {
                    Cursor = Cursors.Hand;
                    tip = period.Label + "\n" + L.T("누르면 이 기간의 사진을 아래에 보여 줍니다\nCtrl 을 누른 채 누르면 여러 기간을 함께 고릅니다");
                }
            }
            SetTip(tip);
        }
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) {
            if (!pressed) return;
            pressed = false;
            ReleaseMouseCapture();
            Cursor = Cursors.Arrow;
            // A drag ends without opening or picking anything.
            if (panned) return;
            var p = e.GetPosition(this);
            Cluster c = HitTest(p);
            bool add = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            if (c == null) {   // 날짜축(여러 곳을 함께 고를 수 있다)
                // Empty space above the axis does nothing on click.
                if (p.Y < axisBand) return;   // 날짜축 위의 빈 곳은 무시한다
                Period period = PeriodAt(p.X);
                if (period != null) Pick(period.Label, period.Start, period.End, add);
                return;
            }
            // A single card opens its file unless Ctrl is held; a cluster, or any Ctrl-click,
            // picks a range instead.
            if (c.Members.Count == 1 && !add) {
                var h = OpenRequested;
                if (h != null) h(c.Members[0].File);
                return;
            }
            // 묶음 — 그 묶음의 사진들로 고른다
            DateTime s = c.Members[0].Date, t = c.Members[c.Members.Count - 1].Date;   // 시각까지 담은 범위(그날 전체가 되지 않도록)
            string label = s.Date == t.Date ? L.Date(s, "yyyy년 M월 d일") : s.ToString("yyyy.M.d") + " ~ " + t.ToString("yyyy.M.d");
            Pick(label, s, t.AddTicks(1), add);
        }

        // 고른 기간을 더하거나(Ctrl) 혼자 고른다. 같은 곳을 다시 고르면 그 기간을 뺀다.
        void Pick(string label, DateTime start, DateTime end, bool add) {
            // Without Ctrl the list is cleared first, so the same range is added again alone; only
            // with Ctrl does clicking an already picked range remove it.
            if (!add) picked.Clear();
            int at = picked.FindIndex(x => x.Start == start && x.End == end);
            if (at >= 0) picked.RemoveAt(at); else picked.Add(new Picked { Label = label, Start = start, End = end });
            InvalidateVisual();
            // With nothing left picked, no PeriodRequested is raised.
            if (picked.Count == 0) return;   // 전부 뺐다
            var sorted = picked.OrderBy(x => x.Start).ToList();
            // A file is collected if its date falls in any picked range. The files keep the order
            // of Items, which is date order.
            var files = Items.Where(p => sorted.Any(x => p.Date >= x.Start && p.Date < x.End)).Select(p => p.File).ToList();
            // Up to four labels are joined; beyond that the label shows the first two plus a count
            // of the rest.
            string lab = sorted.Count <= 4
                ? string.Join(", ", sorted.Select(x => x.Label))
                : sorted[0].Label + ", " + sorted[1].Label + " " + L.N(sorted.Count - 2,"외 {0}곳");
            RaisePeriod(lab, files);
        }

        // ---------------------------------------------------- 자동 시험
        internal void TestPickYear(int year, bool add) { Pick(L.F("{0}년", year), new DateTime(year, 1, 1), new DateTime(year + 1, 1, 1), add); }
        internal bool TestZoomBiggest() {
            // Zooms into the drawn cluster with the most members and returns false when no
            // multi-photo cluster is on screen.
            var c = drawn.Where(x => x.Members.Count > 1).OrderByDescending(x => x.Members.Count).FirstOrDefault();
            if (c == null) return false;
            ZoomInto(c);
            return true;
        }
        internal List<KeyValuePair<int, int>> TestYears() {
            // Returns the count of items per year, largest count first.
            return Items.GroupBy(p => p.Date.Year).Select(g => new KeyValuePair<int, int>(g.Key, g.Count())).OrderByDescending(k => k.Value).ToList();
        }

        public void ClearPicked() {   // 다른 곳을 고를 때 예전 선택은 풀어 놓는다
            // Clears the picked ranges and redraws without raising PeriodRequested.
            if (picked.Count == 0) return;
            picked.Clear();
            InvalidateVisual();
        }

        protected override void OnMouseRightButtonUp(MouseButtonEventArgs e) {
            // The menu is built fresh for each right-click. Cluster entries appear only when a
            // card was hit, and removal is offered only outside folder mode.
            var c = HitTest(e.GetPosition(this));
            var m = new ContextMenu();
            Action<string, Action, bool> add = (text, act, on) => {
                var item = new MenuItem { Header = text, IsEnabled = on };
                item.Click += (o, a) => act();
                m.Items.Add(item);
            };
            if (c != null) {
                TimelinePin first = c.Members[0];
                add(L.T("이 사진이 있는 폴더에서 보기"), () => { var h = LocateRequested; if (h != null) h(first.File); }, true);
                if (c.Members.Count > 1)
                    add(L.T("이 묶음이 펼쳐지게 확대"), () => ZoomInto(c), true);
                if (folder == null) add((c.Members.Count == 1 ? L.T("타임라인에서 빼기") : L.N(c.Members.Count,"이 묶음 {0}장을 타임라인에서 빼기"))
                    + "  " + L.T("(휴지통으로)"), () => Remove(c.Members), true);
                m.Items.Add(new Separator());
            }
            add(L.T("전체가 보이게 맞추기"), FitAll, Items.Count > 0);
            // Puts today in the middle of the view at the current zoom.
            add(L.T("오늘로 가기"), () => { origin = Days(DateTime.Today) - ActualWidth / 2 / ppd; Clamp(); InvalidateVisual(); }, true);
            add(L.T("긴 그림 한 장으로 저장..."), ExportImage, Items.Count > 0);
            m.PlacementTarget = this;
            m.IsOpen = true;
            e.Handled = true;
        }

        // 타임라인 전체 모습을 한 장의 PNG 로 남긴다
        void ExportImage() {
            // The default file name carries the current date as yyyyMMdd.
            if (Items.Count == 0) return;
            var dlg = new Microsoft.Win32.SaveFileDialog {
                Filter = L.T("PNG 그림|*.png"), FileName = L.T("타임라인") + "_" + DateTime.Now.ToString("yyyyMMdd") + ".png"
            };
            if (dlg.ShowDialog() != true) return;
            // The previous override cursor is restored in finally, even when saving throws.
            var prev = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;
            try { Render(dlg.FileName); }
            catch (Exception ex) {
                UI.Log(ex);
                Msg.Show(L.T("저장하지 못했습니다.") + "\n" + ex.Message, L.T("브릭뷰"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally { Mouse.OverrideCursor = prev; }
        }

        public void Render(string file) {
            var items = Items;
            // Expects at least one item, which ExportImage checks; t0 and t1 are the first and
            // last dates because Items is sorted.
            double t0 = Days(items[0].Date), t1 = Days(items[items.Count - 1].Date);
            // Example: ActualHeight 200 gives h = 300 and k = 1.5, so cards and the scale grow by
            // 1.5, and w = 300 px of margin is kept on each side.
            double h = Math.Max(150, ActualHeight * 1.5);          // 높이를 키우면 카드도 비례해서 커진다
            double k = h / Math.Max(60, ActualHeight);
            double scale = ppd * k, w = h;                         // 배율은 높이에 비례 + 양쪽에 여유
            double W = (t1 - t0) * scale + w * 2;
            // Example: ppd 2 → scale 3; a 10000-day span would need 30600 px, so scale drops to
            // (14000 - 600)/10000 = 1.34 and the width is capped at 14000.
            if (W > 14000) { scale = (14000 - w * 2) / Math.Max(1, t1 - t0); W = 14000; }   // 비트맵 크기 한도
            if (W < 700) W = 700;   // 최소 폭(사진은 가운데로 모인다)
            // Centres the items' midpoint in the image.
            double org = (t0 + t1) / 2 - W / 2 / scale;

            var v = new DrawingVisual();
            using (DrawingContext dc = v.RenderOpen()) Draw(dc, W, h, org, scale, true);
            // Renders at 192 DPI into twice the pixel count, so the W × h layout comes out at
            // double resolution.
            var rtb = new RenderTargetBitmap((int)(W * 2), (int)(h * 2), 192, 192, PixelFormats.Pbgra32);   // 2배 해상도
            rtb.Render(v);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(rtb));
            using (var fs = new FileStream(file, FileMode.Create, FileAccess.Write)) enc.Save(fs);
        }

        /// <summary>
        /// A picked range is half-open, [Start, End), which Pick relies on when matching dates.
        /// </summary>
        sealed class Picked { public string Label; public DateTime Start, End; }   // 날짜축에서 고른 기간
        /// <summary>
        /// Screen span and date span of one axis period, rebuilt on each on-screen draw.
        /// </summary>
        sealed class Period { public double X0, X1; public DateTime Start, End; public string Label; }
        /// <summary>
        /// Cx is the mean x of the members and Sum the running total behind it. W is the card width
        /// and Box is the card rect used for hit-testing.
        /// </summary>
        sealed class Cluster { public double Cx, W, Sum; public Rect Box; public List<TimelinePin> Members = new List<TimelinePin>(); }
        /// <summary>
        /// Stamp is the last-write ticks used for thumbnail reuse. Failed stops further load
        /// attempts, and Loading guards against starting a second background load.
        /// </summary>
        sealed class TimelinePin { public string File; public long Stamp; public DateTime Date; public BitmapSource Thumb; public bool Failed, Loading; }
    }
}
