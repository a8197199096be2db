/*
 * Holds the main window's file commands, its keyboard and mouse shortcuts, and three automated
 * capture routines. Each Run method parks the window off-screen at a fixed 1400x900 and starts a
 * DispatcherTimer from Loaded. Each timer tick does one scripted action or one PNG render of the
 * window content into outDir, and the run ends by writing result.txt and closing the window. The
 * command methods start from grid.SelectedItems, and most return at once while busy is set. They
 * do their work through FileOps or a dialog, then update the grid, timeline, tree, albums and
 * status line. OnKeyDown and OnPreviewMouseDown route input to these commands.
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
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace ImageViewer
{
    public sealed partial class MainWindow : Window
    {
        static readonly object Dummy = new object();

        /// <summary>
        /// Runs one step per 3-second tick, so loading and layout can settle between steps. Most
        /// steps first capture the state the previous step set up, then set up the next one.
        /// </summary>
        public void RunManualShots(string folder, string outDir)
        {
            WindowStartupLocation = WindowStartupLocation.Manual; WindowState = WindowState.Normal;
            // At -30000 the window lies outside any normal monitor, so it renders without being
            // seen. The fixed size keeps the screenshots the same from run to run.
            Left = -30000; Top = -30000; Width = 1400; Height = 900;
            ShowActivated = false; ShowInTaskbar = false;
            var log = new System.Text.StringBuilder();
            // UpdateLayout runs first so that ActualWidth and ActualHeight are current. At 96 DPI
            // one device-independent unit becomes one pixel. File.Create replaces any file that
            // already has the same name.
            Action<FrameworkElement, string> save = (el, name) =>
            {
                el.UpdateLayout();
                var bmp = new RenderTargetBitmap((int)el.ActualWidth, (int)el.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                bmp.Render(el);
                var png = new PngBitmapEncoder(); png.Frames.Add(BitmapFrame.Create(bmp));
                using (var fs = File.Create(Path.Combine(outDir, name))) png.Save(fs);
            };
            Action<string> shot = name =>
            {
                UpdateLayout();
                save((FrameworkElement)Content, name);
            };
            // Shows the dialog modelessly rather than with ShowDialog, so the timer keeps ticking.
            // It captures the window's first visual child and falls back to Content, then closes
            // the dialog.
            Action<Window, string> shotWindow = (w, name) =>
            {
                w.WindowStartupLocation = WindowStartupLocation.Manual; w.Left = -30000; w.Top = -30000;
                w.ShowActivated = false; w.ShowInTaskbar = false;
                w.Show(); w.UpdateLayout();
                var el = VisualTreeHelper.GetChildrenCount(w) > 0 ? VisualTreeHelper.GetChild(w, 0) as FrameworkElement : null;
                save(el ?? (FrameworkElement)w.Content, name);
                w.Close();
            };
            // Filled in by the second step and read by the fourth and fifth. The lambdas capture
            // the variable itself, so they see the list assigned later.
            var years = new List<KeyValuePair<int, int>>();
            var steps = new List<Action>
            {
                () => { timelineRow.Visibility = Visibility.Visible; if (!Settings.Current.ShowPreview) TogglePreview();
                    // The first non-folder item, if there is one, is selected so the preview has
                    // something to show.
                    var f = current.FirstOrDefault(i => !i.IsFolder);
                    if (f != null) grid.SelectPath(f.FullPath); },
                () => { shot("t1_overview.png"); years = timeline.TestYears(); log.AppendLine("years: " + string.Join(", ", years.Select(k => k.Key + "=" + k.Value)));
                    log.AppendLine("zoom: " + timeline.TestZoomBiggest()); },
                () => { shot("t2_zoom.png"); timeline.FitAll(); },
                () => { if (years.Count > 0) timeline.TestPickYear(years[0].Key, false); },
                () => { shot("t3_period.png"); if (years.Count > 1) timeline.TestPickYear(years[1].Key, true); },
                () => { shot("t4_multi.png"); timeline.ClearPicked(); Navigate(folder, true, null, true); },
                () => { SetTimelineMode(true); },
                () => { shot("t5_folderview.png"); SetTimelineMode(false); },
                () => { var items = current.Where(i => !i.IsFolder).Select(i => i.FullPath).ToList()
                        .Select(f => new KeyValuePair<DateTime, string>(PhotoDate.Taken(f), f)).OrderBy(k => k.Key).ToList();
                    // The calendar gets every file of the current folder paired with
                    // PhotoDate.Taken, sorted by that date.
                    shotWindow(new CalendarWindow(this, items, Path.GetFileName(folder)), "t6_calendar.png"); },
                () => { var f = current.FirstOrDefault(i => !i.IsFolder);
                    if (f != null) shotWindow(new DateAskDialog(this, f.FullPath, null, 0, true), "t7_dateask.png"); },
                () => { shotWindow(new SettingsWindow(this), "t8_settings.png"); },
            };
            int step = 0;
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(3000) };
            timer.Tick += (o, e) =>
            {
                // step++ advances before the step runs, so a throwing step is logged one past its
                // zero-based index; a failure in the first step logs "ERROR step 1". After the
                // last step, or a failure in it, control falls through to stop, save the log and
                // close.
                try { if (step < steps.Count) { steps[step++](); return; } }
                catch (Exception ex) { log.AppendLine("ERROR step " + step + ": " + ex); if (step < steps.Count) return; }
                timer.Stop();
                File.WriteAllText(Path.Combine(outDir, "result.txt"), log.ToString());
                Close();
            };
            // The output folder is created before any tick writes to it. The first step runs one
            // interval after Loaded.
            Loaded += (o, e) => { Directory.CreateDirectory(outDir); timer.Start(); };
        }

        /// <summary>
        /// Captures a batch date edit. The EXIF date and last-write time of every image are logged
        /// before and after the edit, with screenshots along the way.
        /// </summary>
        public void RunDateTest(string folder, string outDir, string ymd)
        {
            WindowStartupLocation = WindowStartupLocation.Manual; WindowState = WindowState.Normal;
            Left = -30000; Top = -30000; Width = 1400; Height = 900;
            ShowActivated = false; ShowInTaskbar = false;
            var log = new System.Text.StringBuilder();
            Action<string> shot = name =>
            {
                UpdateLayout();
                var el = (FrameworkElement)Content;
                var bmp = new RenderTargetBitmap((int)el.ActualWidth, (int)el.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                bmp.Render(el);
                var png = new PngBitmapEncoder(); png.Frames.Add(BitmapFrame.Create(bmp));
                using (var fs = File.Create(Path.Combine(outDir, name))) png.Save(fs);
            };
            // Images are listed in case-insensitive path order, so the before and after lists line
            // up. A file with no EXIF date gets a localized placeholder.
            Action<string> dates = title =>
            {
                log.AppendLine("-- " + title);
                foreach (string f in Directory.GetFiles(folder).Where(ImageLoader.IsImage).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                {
                    DateTime? ex = PhotoDate.ExifOnly(f);
                    log.AppendLine(Path.GetFileName(f) + "\t" + (ex.HasValue ? ex.Value.ToString("yyyy-MM-dd HH:mm:ss") : L.T("(없음)")) + "\tfile=" + File.GetLastWriteTime(f).ToString("yyyy-MM-dd HH:mm"));
                }
            };
            // ymd is read by position: characters 0–3 give the year, 4–5 the month and 6–7 the
            // day. A shorter string throws ArgumentOutOfRangeException, and non-digits throw
            // FormatException. Either one is thrown right here, before the timer is set up.
            int y = int.Parse(ymd.Substring(0, 4)), m = int.Parse(ymd.Substring(4, 2)), d = int.Parse(ymd.Substring(6, 2));
            var steps = new List<Action>
            {
                () => { grid.ShowDates = true; FillExtras(current); },
                () => { dates("before"); shot("d1_before.png"); EnterEdit(); },
                () => { editPane.AddToBin(current.Where(i => !i.IsFolder).Select(i => i.FullPath));
                    editPane.TestExpand(4); },
                () => { editPane.TestScrollMenuEnd(); },
                () => { shot("d2_menu.png"); editPane.TestDateBatch(y, m, d, true); },
                () => { },
                () => { shot("d3_done.png"); log.AppendLine("status: " + editPane.StatusText);
                    dates("after"); ExitEdit(); },
                () => { grid.ShowDates = true; FillExtras(current); },
                () => { shot("d4_thumbs_after.png"); },
            };
            int step = 0;
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(3000) };
            timer.Tick += (o, e) =>
            {
                try { if (step < steps.Count) { steps[step++](); return; } }
                catch (Exception ex) { log.AppendLine("ERROR step " + step + ": " + ex); if (step < steps.Count) return; }
                // The same ending as in RunManualShots: the run stops after the last step, or
                // after a failure in it.
                timer.Stop(); File.WriteAllText(Path.Combine(outDir, "result.txt"), log.ToString()); Close();
            };
            Loaded += (o, e) => { Directory.CreateDirectory(outDir); timer.Start(); };
        }

        /// <summary>
        /// The flags are checked in the order sizeTest, bandTest, enterTest, so if several are set
        /// only the first one runs. With none of the three set, the run measures thumbnail loading,
        /// and allBelow only adds its first ticks. Ticks come every 500 ms.
        /// </summary>
        public void RunThumbTest(string folder, string outDir, bool allBelow = false, bool sizeTest = false,
            bool enterTest = false, bool bandTest = false)
        {
            WindowStartupLocation = WindowStartupLocation.Manual; WindowState = WindowState.Normal;
            Left = -30000; Top = -30000; Width = 1400; Height = 900;
            ShowActivated = false; ShowInTaskbar = false;
            var log = new System.Text.StringBuilder();
            var sw = new Stopwatch();
            Action<string> shot = name =>
            {
                UpdateLayout();
                var content = (FrameworkElement)Content;
                var bmp = new RenderTargetBitmap((int)content.ActualWidth, (int)content.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                bmp.Render(content);
                var enc = new PngBitmapEncoder(); enc.Frames.Add(BitmapFrame.Create(bmp));
                using (var fs = File.Create(Path.Combine(outDir, name))) enc.Save(fs);
            };
            int ticks = 0;
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            timer.Tick += (o, e) =>
            {
                ticks++;
                if (sizeTest)
                {
                    // Scrolls to the middle at tick 3. Ticks 4 to 6 then log ThumbSize and
                    // TestMiddleIndex, with the slider set to 100 and then to 220 in between. The
                    // run ends at tick 7, about 3.5 s.
                    if (ticks == 3) grid.TestScrollTo(0.5);
                    if (ticks == 4) { log.AppendLine("before size=" + grid.ThumbSize + " middle=" + grid.TestMiddleIndex); shot("sz_a.png"); slider.Value = 100; }
                    if (ticks == 5) { log.AppendLine("small  size=" + grid.ThumbSize + " middle=" + grid.TestMiddleIndex); shot("sz_b.png"); slider.Value = 220; }
                    if (ticks == 6) { log.AppendLine("large  size=" + grid.ThumbSize + " middle=" + grid.TestMiddleIndex); shot("sz_c.png"); }
                    if (ticks >= 7) { timer.Stop(); File.WriteAllText(Path.Combine(outDir, "result.txt"), log.ToString()); Close(); }
                    return;
                }
                if (bandTest)
                {
                    // Drags a selection band from (4,4) to (560,420). The next tick logs what was
                    // selected, and EndBand releases the band.
                    if (ticks == 3) grid.TestBand(new Point(4, 4), new Point(560, 420));
                    if (ticks == 4) { log.AppendLine("band selected=" + grid.SelectedItems.Count + " : " + string.Join(", ", grid.SelectedItems.Select(i => i.Name))); shot("band.png"); grid.EndBand(); }
                    if (ticks >= 5) { timer.Stop(); File.WriteAllText(Path.Combine(outDir, "result.txt"), log.ToString()); Close(); }
                    return;
                }
                if (enterTest)
                {
                    // Scrolls to the bottom, then opens the last folder in the listing. Two ticks
                    // later it logs the child's scroll offset and item count.
                    if (ticks == 3) grid.TestScrollTo(1.0);
                    if (ticks == 4)
                    {
                        log.AppendLine("parent offset=" + grid.TestOffset);
                        var fld = current.LastOrDefault(i => i.IsFolder);
                        if (fld != null) { log.AppendLine("enter " + fld.Name); OnActivated(fld); }
                    }
                    if (ticks == 6) { log.AppendLine("child offset=" + grid.TestOffset + " items=" + current.Count); shot("enter.png"); }
                    if (ticks >= 7) { timer.Stop(); File.WriteAllText(Path.Combine(outDir, "result.txt"), log.ToString()); Close(); }
                    return;
                }
                // Returns on tick 1 so the all-below listing can load before any counting starts.
                // Because of this, the log has no count line for that tick.
                if (allBelow && ticks == 1) { ShowAllBelow(); return; }
                if (allBelow && ticks == 3) log.AppendLine("title=" + address.Text + "  status=" + statusInfo.Text);
                var photos = current.Where(i => !i.IsFolder).ToList();
                // A thumbnail counts as full, as preview (ThumbIsPreview), or as empty. The three
                // counts add up to photos.Count.
                int full = photos.Count(i => i.Thumb != null && !i.ThumbIsPreview);
                int prev = photos.Count(i => i.Thumb != null && i.ThumbIsPreview);
                log.AppendLine(string.Format("{0,6} ms  full {1,5}  preview {2,5}  empty {3,5}",
                    sw.ElapsedMilliseconds, full, prev, photos.Count - full - prev));
                grid.Redraw();
                if (ticks == 2) shot("th_1s.png");
                if (ticks == 6) shot("th_3s.png");
                // Stops at tick 40, about 20 s. It stops sooner once every photo has a full
                // thumbnail, but never before tick 7, which leaves th_3s.png taken at tick 6. An
                // empty folder has full == 0 == Count, so it ends at tick 7.
                if (ticks >= 40 || (full == photos.Count && ticks > 6))
                {
                    timer.Stop();
                    File.WriteAllText(Path.Combine(outDir, "result.txt"), log.ToString());
                    Close();
                }
            };
            // The Stopwatch starts together with the timer, so the ms column counts from Loaded.
            Loaded += (o, e) => { Directory.CreateDirectory(outDir); sw.Start(); timer.Start(); };
        }
        static readonly Brush lineBrush = UI.Brush("#D5D5D5");
        static readonly Brush folderGlyph = UI.Brush("#E3A72F");
        static readonly Brush driveGlyph = UI.Brush("#5A6B7B");

        /// <summary>
        /// Prints only selected items that are not folders and still exist on disk. Focus goes back
        /// to the viewer or the grid even when an error was shown.
        /// </summary>
        void PrintSelected()
        {
            if (busy) return;
            var paths = grid.SelectedItems.Where(i => !i.IsFolder && File.Exists(i.FullPath)).Select(i => i.FullPath).ToList();
            if (paths.Count == 0) { statusInfo.Text = L.T("인쇄할 사진을 먼저 골라 주세요."); return; }
            try
            {
                var win = new PrintWindow(this, paths);
                bool? sent = win.ShowDialog();
                if (sent == true) statusInfo.Text = L.N(paths.Count, "사진 {0}장을 프린터로 보냈습니다.");
            }
            catch (Exception ex) { ShowError(ex); }
            if (viewMode) viewPane.FocusView(); else grid.FocusGrid();
        }

        static readonly Brush albumHover = UI.Hover;
        static readonly Brush albumCurrent = UI.AccentSoft;
        static readonly Brush dropBrush = UI.Brush("#FFE9A8");
        /// <summary>
        /// The selection, which may be empty, goes to PhoneWindow. If photos or videos were
        /// received into LastFolder, edit mode ends first. The tree node for LastFolder's parent is
        /// then refreshed so the new folder appears, and the window navigates into it. For example,
        /// 3 photos and 2 videos give both parts joined by ", ", while photos alone get no comma.
        /// </summary>
        void ShowPhone()
        {
            if (busy) return;
            try
            {
                var paths = grid.SelectedItems.Where(i => !i.IsFolder && File.Exists(i.FullPath)).Select(i => i.FullPath).ToList();
                var win = new PhoneWindow(this, paths, false);
                win.ShowDialog();
                if (win.Photos + win.Videos > 0 && win.LastFolder != null)
                {
                    if (editMode) ExitEdit();
                    RefreshTreeNode(Path.GetDirectoryName(win.LastFolder));
                    Navigate(win.LastFolder, true, null, true);
                    string done = L.F("휴대폰에서 {0}을 받았습니다.",
                        (win.Photos > 0 ? L.N(win.Photos, "사진 {0}장") : "") +
                        (win.Photos > 0 && win.Videos > 0 ? ", " : "") +
                        (win.Videos > 0 ? L.N(win.Videos, "동영상 {0}개") : ""));
                    if (win.Videos > 0) done += " " + L.T("(동영상은 폴더에 저장되었지만 브릭뷰에는 보이지 않습니다.)");
                    statusInfo.Text = done;
                }
                else if (win.Taken > 0)
                    statusInfo.Text = L.N(win.Taken, "휴대폰이 {0}개를 받아 갔습니다.");
            }
            catch (Exception ex) { ShowError(ex); }
            if (viewMode) viewPane.FocusView(); else grid.FocusGrid();
        }
        /// <summary>
        /// Keys compare case-insensitively. The dictionary is static, so every MainWindow instance
        /// shares it for the life of the process.
        /// </summary>
        static readonly Dictionary<string, BitmapSource[]> folderPreviewCache =
            new Dictionary<string, BitmapSource[]>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Keeps the Settings.Current reference from before the dialog and compares the one after
        /// it, field by field, so that only what changed gets rebuilt. Reload runs on every
        /// confirmed dialog.
        /// </summary>
        void ShowSettings()
        {
            var old = Settings.Current;
            var win = new SettingsWindow(this);
            if (win.ShowDialog() != true)
            {
                // On cancel, the only follow-up is a redraw, and only when the dialog cleared the
                // cache.
                if (win.CacheCleared) grid.Redraw();
                return;
            }
            var s = Settings.Current;
            if (!string.Equals(s.TimelineFolder, old.TimelineFolder, StringComparison.OrdinalIgnoreCase))
            {
                timeline.Select("");
                UpdateTimelineTab();
            }
            // A null album folder counts as empty, so a change from null to "" does not trigger a
            // sync.
            if (!string.Equals(s.AlbumFolder ?? "", old.AlbumFolder ?? "", StringComparison.OrdinalIgnoreCase))
            {
                Albums.SyncWithRoot();
                RebuildAlbums();
            }
            if (s.ShowHidden != old.ShowHidden) { BuildTree(); SyncTree(currentFolder); }
            if (s.AutoRotate != old.AutoRotate) ThumbService.ClearMemory();
            if (s.DiskCacheLimitMB < old.DiskCacheLimitMB)
                if (ThumbService.DiskUsage > (long)s.DiskCacheLimitMB << 20) ThumbService.TrimDisk();
            if (s.ThumbSize != old.ThumbSize)
            {
                slider.Value = s.ThumbSize; grid.ThumbSize = s.ThumbSize;
                // Sets both the slider and the grid, stops sizeTimer, and applies the new size
                // right away.
                sizeTimer.Stop(); ApplyThumbSize(s.ThumbSize);
            }
            Reload();
        }

        /// <summary>
        /// Three thumbnail sizes, in ascending order.
        /// </summary>
        static readonly int[] ThumbPresets = { 100, 140, 220 };

        /// <summary>
        /// Logs the exception through UI.Log, then shows its message in an exclamation box owned by
        /// this window.
        /// </summary>
        void ShowError(Exception ex)
        {
            UI.Log(ex);
            Msg.Show(this, ex.Message, L.T("브릭뷰"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }

        void ShowShare(bool add)
        {
            if (share == null)
            {
                // 공유 창은 주인 창을 따르지 않으므로 주 창 오른쪽 가장자리에 붙여 놓는다
                share = new ShareWindow(this);
                // The share window is placed once, when it is created, using the work area and
                // this window's right edge. For example, with a work area from 0 to 1920, Left
                // 1000 and ActualWidth 1400, the right edge is clamped to 1920, and a 300-wide
                // share window lands at 1920 - 300 - 12 = 1608. The outer Math.Max keeps the
                // window from going left of the work area.
                Rect wa = SystemParameters.WorkArea;
                bool max = WindowState == WindowState.Maximized;
                double right = max ? wa.Right : Left + ActualWidth;
                double top = max ? wa.Top : Top;
                share.Left = Math.Max(wa.Left, Math.Min(wa.Right, right) - share.Width - 12);
                // Sits 90 below this window's top, but no lower than the point where its height
                // would pass the work area's bottom, and never above the work area's top.
                share.Top = Math.Max(wa.Top, Math.Min(wa.Bottom - share.Height, top + 90));
            }
            // An existing share window is reused: it is restored if minimized and then activated.
            share.Show();
            if (share.WindowState == WindowState.Minimized) share.WindowState = WindowState.Normal;
            share.Activate();
            if (!add) return;
            // share.Add returns a count, and the status line reports that number, not the size of
            // the selection.
            int n = share.Add(grid.SelectedItems);
            statusInfo.Text = L.N(n, "공유 창에 {0}장을 담았습니다.");
        }

        void AddToShare()
        {
            ShowShare(true);
        }

        // ---- 파일 명령 (복사, 붙여넣기, 삭제, 이름 변경, 회전, 형식 바꾸기)

        void CopySelected(bool cut)
        {
            List<FileItem> items = grid.SelectedItems;
            if (items.Count == 0) return;
            // If the clipboard write fails, the status line is left unchanged.
            try { FileOps.ToClipboard(items, cut); }
            catch (Exception ex) { ShowError(ex); return; }
            statusInfo.Text = cut ? L.N(items.Count, "{0}개를 잘라 두었습니다. 옮길 폴더에서 붙여넣으세요.")
                : L.N(items.Count, "{0}개를 복사해 두었습니다.");
        }

        void PasteHere()
        {
            // Paste needs a real folder; virtual listings and an empty currentFolder are skipped.
            if (busy || virtualTitle != null || string.IsNullOrEmpty(currentFolder)) return;
            bool folders = false;
            // Checks before pasting whether the clipboard holds any directories, so the tree can
            // be refreshed afterwards. If reading the clipboard fails, the flag stays false.
            try { folders = Clipboard.GetFileDropList().Cast<string>().Any(Directory.Exists); } catch { }
            try
            {
                int n = FileOps.Paste(currentFolder);
                // A count of zero means nothing changed, so there is no reload and no status
                // update.
                if (n == 0) return;
                Reload();
                if (folders) RefreshTreeNode(currentFolder);
                statusInfo.Text = L.N(n, "{0}개를 붙여넣었습니다.");
            }
            catch (Exception ex) { ShowError(ex); Reload(); }
        }

        void DeleteSelected()
        {
            if (busy) return;
            DeleteItems(grid.SelectedItems, this);
        }

        // 늘 묻고, 늘 휴지통으로 보낸다. 하나라도 지웠으면 true.
        internal bool DeleteItems(List<FileItem> items, Window owner)
        {
            if (items.Count == 0) return false;
            string ask = items.Count == 1 ? L.F("'{0}'을(를) 휴지통으로 보낼까요?", items[0].Name)
                : L.N(items.Count, "{0}개를 휴지통으로 보낼까요?");
            // The default answer is No, so pressing Enter does not delete.
            if (Msg.Show(owner, ask, L.T("삭제"), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No)
                != MessageBoxResult.Yes) return false;
            List<string> gone = new List<string>();
            bool folders = false;
            // The loop stops at the first failure. Items deleted before it are already in gone and
            // are still cleaned up below. A cancellation stops the loop without an error box.
            try
            {
                foreach (FileItem it in items)
                {
                    FileOps.Delete(it, true);
                    gone.Add(it.FullPath);
                    folders |= it.IsFolder;
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { ShowError(ex); }
            if (gone.Count == 0) return false;

            // Removal matches paths case-insensitively against the current listing.
            HashSet<string> set = new HashSet<string>(gone, StringComparer.OrdinalIgnoreCase);
            grid.RemoveItems(current.Where(i => set.Contains(i.FullPath)).ToList());
            timeline.Forget(gone);
            statusInfo.Text = L.N(gone.Count, "{0}개를 휴지통으로 보냈습니다.");
            // The distinct albums that contained the deleted paths' parent folders are recounted.
            CountAlbums(gone.Select(p => Albums.Find(Path.GetDirectoryName(p))).Where(a => a != null).Distinct().ToList());
            if (folders) RefreshTreeNode(currentFolder);
            SyncView();
            return true;
        }

        void RenameSelected()
        {
            if (busy) return;
            List<FileItem> sel = grid.SelectedItems;
            if (sel.Count != 1) return;
            FileItem it = sel[0];
            RenameDialog dlg = new RenameDialog(this, it.Name, it.IsFolder);
            if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(dlg.Result)) return;
            // Leading and trailing whitespace and trailing dots are removed, so "photo.jpg. "
            // becomes "photo.jpg". A name of only dots ends up empty and is rejected.
            string name = dlg.Result.Trim().TrimEnd('.');
            if (name.Length == 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                Msg.Show(this, L.T("이름에 쓸 수 없는 글자가 있습니다.  \\ / : * ? \" < > |"),
                    L.T("브릭뷰"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            string from = it.FullPath, to = Path.Combine(Path.GetDirectoryName(from), name);
            // An identical name does nothing.
            if (string.Equals(from, to, StringComparison.Ordinal)) return;
            // The existence check is skipped when only letter case differs, as in a.jpg to A.JPG.
            // On a case-insensitive file system the "existing" target is the file itself.
            if (!string.Equals(from, to, StringComparison.OrdinalIgnoreCase) && (File.Exists(to) || Directory.Exists(to)))
            {
                Msg.Show(this, L.T("같은 이름이 이미 있습니다."), L.T("브릭뷰"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            try
            {
                if (it.IsFolder) Directory.Move(from, to);
                else File.Move(from, to);
            }
            catch (Exception ex) { ShowError(ex); return; }
            // The item is updated in place instead of reloaded. The timeline, the sidecar and the
            // view are told about the new path.
            it.FullPath = to;
            it.Name = name;
            grid.Redraw();
            OnSelectionChanged();
            timeline.Renamed(from, to);
            DecorateWindow.MoveSidecar(from, to);
            SyncView();
            if (it.IsFolder) RefreshTreeNode(Path.GetDirectoryName(to));
        }

        void RotateSelected(int degrees)
        {
            if (busy) return;
            // Only files that FileOps.CanRotate accepts are kept; folders and other formats are
            // dropped silently.
            List<FileItem> files = grid.SelectedItems.Where(i => !i.IsFolder && FileOps.CanRotate(i.FullPath)).ToList();
            if (files.Count == 0) { statusInfo.Text = L.T("돌려 저장할 수 있는 사진(JPG, PNG, BMP, TIFF)을 골라 주세요."); return; }
            int done = 0;
            Cursor = Cursors.Wait;
            try
            {
                // Stops at the first error, so done counts only the files rotated before it. The
                // folder is reloaded in either case.
                foreach (FileItem it in files)
                {
                    FileOps.RotateFile(it.FullPath, degrees, Settings.Current.RotateKeepOriginal);
                    done++;
                }
            }
            catch (Exception ex) { ShowError(ex); }
            finally { Cursor = null; }
            Reload();
            if (done > 0) statusInfo.Text = L.N(done, "{0}장을 돌려 저장했습니다.");
        }

        void ConvertSelected(string targetExt)
        {
            if (busy) return;
            List<FileItem> files = grid.SelectedItems.Where(i => !i.IsFolder).ToList();
            if (files.Count == 0) return;
            int changed = 0;
            string last = null;
            bool failed = false;
            Cursor = Cursors.Wait;
            try
            {
                foreach (FileItem it in files)
                {
                    string result;
                    int r = FileOps.ConvertFormat(it.FullPath, targetExt, out result);
                    // A result of 1 means the file ended up at a new path (result), so the
                    // timeline and sidecar follow it. Any result above 0 counts as converted.
                    if (r == 1)
                    {
                        timeline.Renamed(it.FullPath, result);
                        DecorateWindow.MoveSidecar(it.FullPath, result);
                    }
                    if (r > 0) { changed++; last = result; }
                }
            }
            catch (Exception ex) { failed = true; ShowError(ex); }
            finally { Cursor = null; }
            // In a real folder, the listing is loaded with the last converted path passed along.
            // In a virtual listing it is simply reloaded.
            if (virtualTitle == null && last != null) LoadFolder(currentFolder, last);
            else Reload();
            // ".jpg" is shown as "JPG". If nothing changed and nothing failed, the status line
            // reports that the files were already in that format.
            if (changed > 0) statusInfo.Text = L.N(changed, "{0}장을 {1} 로 바꿨습니다.", targetExt.TrimStart('.').ToUpperInvariant());
            else if (!failed) statusInfo.Text = L.T("이미 그 형식입니다.");
        }

        void OpenInExplorer()
        {
            List<FileItem> sel = grid.SelectedItems;
            try
            {
                // With exactly one item, /select opens its folder with that item highlighted.
                // Otherwise the current folder opens. Paths are quoted so spaces survive.
                if (sel.Count == 1) Process.Start("explorer.exe", "/select,\"" + sel[0].FullPath + "\"");
                else if (!string.IsNullOrEmpty(currentFolder)) Process.Start("explorer.exe", "\"" + currentFolder + "\"");
            }
            catch (Exception ex) { ShowError(ex); }
        }

        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseDown(e);
            if (e.Handled) return;
            // The side buttons move back and forward in history, but only in the browsing view; in
            // view or edit mode they are left unhandled.
            if (viewMode || editMode) return;
            if (e.ChangedButton == MouseButton.XButton1) { GoHistory(-1); e.Handled = true; }
            else if (e.ChangedButton == MouseButton.XButton2) { GoHistory(1); e.Handled = true; }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Handled) return;
            // Keys typed into a TextBox, such as the address bar, are never taken as shortcuts.
            if (e.OriginalSource is TextBox) return;
            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            bool alt = (Keyboard.Modifiers & ModifierKeys.Alt) != 0;
            // While Alt is held, WPF reports Key.System and puts the real key in SystemKey.
            // Without this line, Alt+Left and the other Alt shortcuts would never match.
            Key k = e.Key == Key.System ? e.SystemKey : e.Key;
            if (k == Key.F5) { Reload(); e.Handled = true; return; }
            if (alt && k == Key.Left) { GoHistory(-1); e.Handled = true; return; }
            if (alt && k == Key.Right) { GoHistory(1); e.Handled = true; return; }
            if (alt && k == Key.Up) { GoUp(); e.Handled = true; return; }
            if (ctrl && k == Key.L) { address.Focus(); address.SelectAll(); e.Handled = true; return; }
            if (ctrl && k == Key.P) { PrintSelected(); e.Handled = true; return; }

            // The shortcuts above work anywhere in the window; the ones below only when the grid
            // has focus. Handled is set up front and cleared in the final else, so unmatched keys
            // still bubble.
            if (!grid.IsKeyboardFocusWithin) return;
            e.Handled = true;
            if (k == Key.Delete) DeleteSelected();
            else if (k == Key.F2) RenameSelected();
            else if (k == Key.Back) GoUp();
            else if (ctrl && k == Key.C) CopySelected(false);
            else if (ctrl && k == Key.X) CopySelected(true);
            else if (ctrl && k == Key.V) PasteHere();
            else e.Handled = false;
        }
    }
}
