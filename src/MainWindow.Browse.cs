/*
 * Turns a folder path or a list of files into the grid's item list and keeps the surrounding
 * window in step: address bar, title, status line, buttons, folder tree, back/forward history,
 * details preview and view pane. Navigate checks a path, records history and calls LoadFolder,
 * which reads the folder on a worker thread, hands the items to ThumbService and the grid, then
 * starts FillExtras to add folder previews and photo dates in the background. The counters
 * loadToken, extrasToken and previewToken are bumped when a new run starts, so an older async run
 * sees the mismatch and drops its result. Drag-and-drop helpers choose a copy or move effect for a
 * target, and the folder tree loads child folders only when a node is expanded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

// Extra file data (folder thumbnails, photo dates) is gathered off the UI thread, and a token discards a run
// that the user has moved on from.
namespace ImageViewer
{
    public sealed partial class MainWindow
    {
        // ---------------- list sources ----------------

        void ShowVirtual(string title, List<string> files)
        {
            // Paths that no longer exist are dropped first; bumping loadToken makes a LoadFolder
            // still reading in the background discard its result rather than replace this list.
            List<FileItem> list = files.Where(File.Exists).Select(ItemFor).ToList();
            loadToken++;
            virtualTitle = title;
            current = list;
            ThumbService.SetFolder(list);
            grid.SetItems(list);
            address.Text = title + "   (" + L.N(list.Count, "{0}장") + ")";
            listTitle = L.T("브릭뷰") + " - [" + title + "]";
            Title = listTitle;
            UpdateStatus();
            UpdateButtons();
            statusInfo.Text = L.T("위로(↑) 버튼을 누르면 원래 폴더로 돌아갑니다.");
            // Extras start only after the grid has the items; SyncView then keeps the view pane on
            // the same photo if it is open.
            FillExtras(list);
            SyncView();
        }

        // Slower data — folder thumbnails, photo dates — fills in after the listing appears.
        void FillExtras(List<FileItem> list)
        {
            // Each call takes a fresh token. Run A holds 5; the user moves on and run B takes 6;
            // at its next check A compares 5 with 6 and returns, so it stops writing into a list
            // nobody shows.
            int my = ++extrasToken;
            // ShowDates is read here on the UI thread, because the grid is a UI object and the
            // loop below runs on a pool thread.
            bool dates = grid.ShowDates;
            // The task runs off the UI thread, so redraws are queued on the dispatcher;
            // BeginInvoke does not wait for them.
            Action redraw = () => Dispatcher.BeginInvoke(new Action(grid.Redraw));
            Task.Run(delegate
            {
                foreach (FileItem it in list)
                {
                    if (my != extrasToken) return;
                    // Folder previews come first, with a redraw per folder. Folders that already
                    // have a preview are skipped.
                    if (it.IsFolder && it.FolderPreview == null)
                    {
                        it.FolderPreview = FolderPreview(it.FullPath);
                        redraw();
                    }
                }
                // Dates are read only when the grid shows them; the flag was captured when the run
                // started.
                if (!dates) return;
                int n = 0;
                foreach (FileItem it in list)
                {
                    if (my != extrasToken) return;
                    // Folders and items that already have a date are skipped. An item keeps its
                    // date until it is replaced by a new FileItem.
                    if (it.IsFolder || it.Taken.HasValue) continue;
                    it.Taken = PhotoDate.ExifCached(it.FullPath);
                    // Redraws are throttled to every 60th dated photo. With 150 dated photos that
                    // is redraws at 60 and 120, then the final one after the loop.
                    if (it.Taken.HasValue && ++n % 60 == 0) redraw();
                }
                // Flush and the last redraw are reached only by a run that was not superseded.
                PhotoDate.Flush();
                redraw();
            });
        }

        // What the tile's two little preview pictures come from: the first two images directly in the folder,
        // or else the first image of each subfolder.
        static BitmapSource[] FolderPreview(string folder)
        {
            // The lock guards the cache against pool threads from several FillExtras runs. It is
            // not held during the disk work, so two threads may build the same folder, and the
            // last one to store wins.
            lock (folderPreviewCache)
            {
                BitmapSource[] hit;
                if (folderPreviewCache.TryGetValue(folder, out hit)) return hit;
            }
            List<string> paths = new List<string>();
            try
            {
                // Enumeration is lazy and stops as soon as FolderShots images have been found.
                foreach (string f in Directory.EnumerateFiles(folder))
                {
                    if (!ImageLoader.IsImage(f)) continue;
                    paths.Add(f);
                    if (paths.Count == FolderShots) break;
                }
                // Only a folder with no images of its own borrows from subfolders, taking the
                // first image of each in enumeration order until FolderShots is reached.
                if (paths.Count == 0)
                    foreach (string sub in Directory.EnumerateDirectories(folder))
                    {
                        // An unreadable subfolder is skipped without ending the scan of the
                        // others.
                        try
                        {
                            foreach (string f in Directory.EnumerateFiles(sub))
                                if (ImageLoader.IsImage(f)) { paths.Add(f); break; }
                        }
                        catch { }
                        if (paths.Count == FolderShots) break;
                    }
            }
            catch { }
            // Paths collected before an error are still used, and a thumbnail that fails is
            // skipped. The result can therefore hold fewer than FolderShots pictures, or none, and
            // even an empty array is cached, so that folder is not scanned again.
            List<BitmapSource> shots = new List<BitmapSource>();
            foreach (string p in paths)
            {
                try { shots.Add(ThumbService.FolderShot(p)); } catch { }
            }
            BitmapSource[] result = shots.ToArray();
            lock (folderPreviewCache) folderPreviewCache[folder] = result;
            return result;
        }

        // ---------------- calendar ----------------

        async void ShowCalendar()
        {
            // Only files from the current listing are read; folders are left out.
            List<string> files = current.Where(i => !i.IsFolder).Select(i => i.FullPath).ToList();
            // The empty check comes before the busy check, so a folder without photos only gets a
            // message.
            if (files.Count == 0) { statusInfo.Text = L.T("이 폴더에는 사진이 없습니다."); return; }
            // busy keeps a second request from starting while dates are being read; UpdateButtons
            // also disables selection buttons while it is set.
            if (busy) return;
            busy = true;
            statusInfo.Text = L.T("찍은 날짜를 읽는 중...") + " (" + L.N(files.Count, "{0}장") + ")";
            Cursor = Cursors.Wait;
            List<KeyValuePair<DateTime, string>> pairs;
            try
            {
                // Each file's date is read on a worker thread, and the pairs are sorted ascending
                // by date for the calendar.
                pairs = await Task.Run(() => files.Select(f => new KeyValuePair<DateTime, string>(PhotoDate.Taken(f), f))
                    .OrderBy(k => k.Key).ToList());
            }
            finally { Cursor = null; busy = false; statusInfo.Text = ""; }
            // Path.GetFileName returns an empty string for a drive root such as "C:\", so the
            // whole path becomes the caption instead.
            string folderName = Path.GetFileName(currentFolder);
            CalendarWindow wnd = new CalendarWindow(this, pairs,
                string.IsNullOrEmpty(folderName) ? currentFolder : folderName);
            // A day's photos open with the calendar window as owner, starting at the first one.
            wnd.DayOpened += list => ShowPhotos(wnd, list, 0);
            wnd.ShowDialog();
            // Focus goes back to the grid once the modal window closes.
            grid.FocusGrid();
        }

        // ---------------- drag and drop ----------------

        static string[] DroppedFiles(DragEventArgs e)
        {
            // Returns null when the drag carries no files; callers treat null and an empty array
            // alike.
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return null;
            return e.Data.GetData(DataFormats.FileDrop) as string[];
        }

        // Dropping files that already live in the folder changes nothing, so show no arrow.
        static bool AllInFolder(string[] files, string folder)
        {
            // A file's parent directory is compared with the folder. The folder is trimmed only
            // when longer than 3, because GetDirectoryName("C:\a.jpg") gives "C:\" with its slash,
            // while "D:\Pics\" must become "D:\Pics" to match. The comparison ignores case.
            foreach (string f in files)
                if (!string.Equals(Path.GetDirectoryName(f), folder.Length > 3 ? folder.TrimEnd('\\') : folder,
                                   StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }

        /// <summary>
        /// An album drop moves files while Shift is held and copies them otherwise, whatever drive
        /// they are on.
        /// </summary>
        static DragDropEffects AlbumEffect(DragEventArgs e, string folder)
        {
            string[] files = DroppedFiles(e);
            if (files == null || files.Length == 0 || AllInFolder(files, folder)) return DragDropEffects.None;
            return (e.KeyStates & DragDropKeyStates.ShiftKey) != 0 ? DragDropEffects.Move : DragDropEffects.Copy;
        }

        /// <summary>
        /// On the tree, Ctrl (copy) wins over Shift (move). Without keys, only the first file's
        /// root is compared: "C:\a.jpg" dropped on "D:\Pics" has a different root, so it is copied.
        /// </summary>
        static DragDropEffects TreeEffect(DragEventArgs e, string folder)
        {
            string[] files = DroppedFiles(e);
            if (files == null || files.Length == 0 || string.IsNullOrEmpty(folder) || AllInFolder(files, folder))
                return DragDropEffects.None;
            if ((e.KeyStates & DragDropKeyStates.ControlKey) != 0) return DragDropEffects.Copy;
            if ((e.KeyStates & DragDropKeyStates.ShiftKey) != 0) return DragDropEffects.Move;
            return string.Equals(Path.GetPathRoot(files[0]), Path.GetPathRoot(folder), StringComparison.OrdinalIgnoreCase)
                ? DragDropEffects.Move : DragDropEffects.Copy;       // like Explorer: copy between drives
        }

        /// <summary>
        /// Climbs from the clicked element to its TreeViewItem. VisualTreeHelper.GetParent accepts
        /// only visuals, so text elements such as a Run climb through the logical tree. Reaching
        /// the expander's ToggleButton returns null, so a click on the arrow is not taken as a
        /// click on the header.
        /// </summary>
        static TreeViewItem HeaderNodeFrom(DependencyObject d)
        {
            for (; d != null && !(d is TreeViewItem); d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
                if (d is System.Windows.Controls.Primitives.ToggleButton) return null;   // the +/- arrow
            return d as TreeViewItem;
        }

        /// <summary>
        /// The same climb without the expander exception, so a drop on the arrow still targets that
        /// node.
        /// </summary>
        static TreeViewItem NodeAt(DragEventArgs e)
        {
            DependencyObject d = e.OriginalSource as DependencyObject;
            for (; d != null && !(d is TreeViewItem); d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d)) { }
            return d as TreeViewItem;
        }

        /// <summary>
        /// Only one node is highlighted at a time; null removes the highlight. ClearValue brings
        /// back the style's background instead of fixing a colour.
        /// </summary>
        void SetDropNode(TreeViewItem node)
        {
            if (dropNode == node) return;
            if (dropNode != null) dropNode.ClearValue(Control.BackgroundProperty);
            dropNode = node;
            if (dropNode != null) dropNode.Background = dropBrush;
        }

        /// <summary>
        /// Transfer returns how many files were handled.
        /// </summary>
        void DropFiles(string[] files, string folder, bool move, string label)
        {
            try
            {
                int n = FileOps.Transfer(files, folder, move);
                // The list is reloaded after a move, since files may have left the listing, or
                // when the target is the folder on show. A copy elsewhere leaves the listing
                // unchanged.
                bool listing = string.Equals(folder.TrimEnd('\\'), currentFolder.TrimEnd('\\'),
                                             StringComparison.OrdinalIgnoreCase);
                if (n > 0 && (move || listing)) Reload();
                if (n > 0) statusInfo.Text = move ? L.N(n, "{1}에 {0}개를 옮겼습니다.", label) : L.N(n, "{1}에 {0}개를 복사했습니다.", label);
                // If the target folder is an album, only that album's count is refreshed.
                Album that = Albums.Find(folder);
                if (n > 0 && that != null) CountAlbums(new List<Album> { that });
            }
            catch (Exception ex) { ShowError(ex); Reload(); }
        }

        // ---------------- folder tree ----------------

        void BuildTree()
        {
            // The tree is rebuilt from scratch: the three special folders first, then the drives.
            tree.Items.Clear();
            AddRoot(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), L.T("바탕 화면"), "\uE7F4", driveGlyph);
            AddRoot(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), L.T("사진"), "\uE8B9", driveGlyph);
            AddRoot(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"), L.T("다운로드"), "\uE896", driveGlyph);
            foreach (DriveInfo d in DriveInfo.GetDrives())
            {
                string label = ""; bool ready = false;
                // IsReady and VolumeLabel can throw for some drives; such a drive counts as not
                // ready.
                try { ready = d.IsReady; if (ready) label = d.VolumeLabel; } catch { }
                // Drives that are not ready are left out unless they are fixed disks.
                if (!ready && d.DriveType != DriveType.Fixed) continue;
                // An empty volume label falls back to a label chosen by drive type. The name in
                // brackets is d.Name without its slash, so "C:\" shows as "C:".
                if (string.IsNullOrEmpty(label)) label = d.DriveType == DriveType.Fixed ? L.T("로컬 디스크")
                    : d.DriveType == DriveType.Removable ? L.T("이동식 디스크")
                    : d.DriveType == DriveType.CDRom ? L.T("CD 드라이브")
                    : d.DriveType == DriveType.Network ? L.T("네트워크 드라이브") : L.T("드라이브");
                AddRoot(d.Name, label + " (" + d.Name.TrimEnd('\\') + ")", "\uEDA2", driveGlyph);
            }
        }

        // Some roots don't exist (renamed Downloads, no Pictures folder): leave them out rather than fail.
        void AddRoot(string path, string label, string glyph, Brush color)
        {
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path)) return;
            tree.Items.Add(MakeNode(path, label, glyph, color));
        }

        TreeViewItem MakeNode(string path, string label, string glyph, Brush color)
        {
            StackPanel p = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 1, 0, 1) };
            p.Children.Add(new TextBlock { Text = glyph, FontFamily = UI.Icons, FontSize = 14,
                                           Foreground = color, VerticalAlignment = VerticalAlignment.Center,
                                           Margin = new Thickness(0, 0, 6, 0) });
            p.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
            // Tag holds the full path; OnNodeExpanded and SyncTree read it back.
            TreeViewItem item = new TreeViewItem { Header = p, Tag = path };
            // Expensive check per folder — only what's visible is ever paid for.
            if (FolderReader.HasSubFolders(path, Settings.Current.ShowHidden)) item.Items.Add(Dummy);
            // When the node has subfolders, a Dummy child was added above so that the expander
            // arrow appears; the handler replaces it on the first expand.
            item.Expanded += OnNodeExpanded;
            return item;
        }

        void OnNodeExpanded(object sender, RoutedEventArgs e)
        {
            TreeViewItem item = (TreeViewItem)sender;
            // Expanded is a routed event that bubbles, so expanding a child also reaches every
            // ancestor's handler; this check lets only the node itself respond.
            if (e.OriginalSource != sender) return;            // bubbled from a child node
            // Children are filled once, while Dummy is the only item. Folders created later do not
            // appear until the tree is rebuilt.
            if (item.Items.Count != 1 || item.Items[0] != Dummy) return;
            item.Items.Clear();
            foreach (string sub in FolderReader.SubFolders((string)item.Tag, Settings.Current.ShowHidden))
                item.Items.Add(MakeNode(sub, Path.GetFileName(sub), "\uE8D5", folderGlyph));
        }

        /// <summary>
        /// The trailing slash keeps prefix tests from matching siblings: "C:\Photo" is a prefix of
        /// "C:\Photos\a", but "C:\Photo\" is not.
        /// </summary>
        static string WithSlash(string p) { return p.EndsWith("\\") ? p : p + "\\"; }

        // Select and reveal the current folder, expanding ancestors as needed.
        void SyncTree(string path)
        {
            TreeViewItem owner = null; int best = -1;
            string target = WithSlash(path);
            foreach (TreeViewItem root in tree.Items)
            {
                string r = WithSlash((string)root.Tag);
                if (target.StartsWith(r, StringComparison.OrdinalIgnoreCase) && r.Length > best) { owner = root; best = r.Length; }
            }
            if (owner == null) return;
            // syncingTree is true only during the programmatic expand and select below; the
            // finally clears it even if they throw.
            syncingTree = true;
            try
            {
                TreeViewItem node = owner;
                while (!string.Equals(WithSlash((string)node.Tag), target, StringComparison.OrdinalIgnoreCase))
                {
                    // Setting IsExpanded raises Expanded at once, so OnNodeExpanded has replaced
                    // the Dummy before the children are searched.
                    node.IsExpanded = true;
                    TreeViewItem next = null;
                    foreach (object o in node.Items)
                    {
                        TreeViewItem c = o as TreeViewItem;
                        if (c != null && target.StartsWith(WithSlash((string)c.Tag), StringComparison.OrdinalIgnoreCase)) { next = c; break; }
                    }
                    // If no child matches, for example a hidden folder while hidden folders are
                    // off, the deepest ancestor found is selected.
                    if (next == null) break;
                    node = next;
                }
                node.IsSelected = true;
                TreeViewItem final = node;
                // BringIntoView waits until Loaded priority, so newly created child nodes have
                // been laid out first.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(
                    () => final.BringIntoView()));
            }
            finally { syncingTree = false; }
        }

        // ---------------- navigation ----------------

        void Navigate(string path, bool record, string select, bool syncTree)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path)) return;
                // GetFullPath can throw on a malformed path; the catch below shows the message and
                // restores the address bar.
                path = Path.GetFullPath(path);
                if (!Directory.Exists(path))
                {
                    // A file path opens its folder and selects the file.
                    if (File.Exists(path)) { select = path; path = Path.GetDirectoryName(path); }
                    else
                    {
                        Msg.Show(this, L.T("폴더를 찾을 수 없습니다.") + "\n" + path, L.T("브릭뷰"),
                                 MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.None);
                        address.Text = currentFolder;
                        return;
                    }
                }
                // A trailing slash is removed except on a drive root, which stays "C:\" (length
                // 3).
                if (path.Length > 3) path = path.TrimEnd('\\');
            }
            catch (Exception ex)
            {
                Msg.Show(this, ex.Message, L.T("브릭뷰"), MessageBoxButton.OK,
                         MessageBoxImage.Exclamation, MessageBoxResult.None);
                address.Text = currentFolder;
                return;
            }
            if (record)
            {
                // Going to the entry already current adds nothing, ignoring case. Otherwise the
                // forward entries are cut before appending: [A,B,C] after going back to A, then
                // opening D, gives [A,D] with histPos 1.
                if (histPos < 0 || !string.Equals(history[histPos], path, StringComparison.OrdinalIgnoreCase))
                {
                    if (histPos < history.Count - 1) history.RemoveRange(histPos + 1, history.Count - histPos - 1);
                    history.Add(path);
                    histPos = history.Count - 1;
                }
            }
            // Any open view is closed before the folder changes.
            if (viewMode) ExitView();
            currentFolder = path;
            virtualTitle = null;
            timeline.ClearPicked();
            RefreshAlbumHighlight();
            address.Text = path;
            string folderName = Path.GetFileName(path);
            listTitle = L.T("브릭뷰") + " - [" + (string.IsNullOrEmpty(folderName) ? path : folderName) + "]";
            Title = listTitle;
            // LoadFolder is async and returns at its first await, so the tree sync and button
            // update below happen before the listing arrives.
            LoadFolder(path, select);
            if (syncTree) SyncTree(path);
            UpdateButtons();
        }

        void GoHistory(int d)
        {
            // Out-of-range steps are ignored; histPos moves before Navigate, which gets record
            // false so history is not rewritten and the buttons see the new position.
            int target = histPos + d;
            if (target < 0 || target >= history.Count) return;
            histPos = target;
            Navigate(history[target], false, null, true);
        }

        void GoUp()
        {
            if (string.IsNullOrEmpty(currentFolder)) return;
            // In a collection view currentFolder still names the folder open before it, so Up goes
            // back there instead of to its parent.
            if (virtualTitle != null) { Navigate(currentFolder, true, null, true); return; }   // leave a collection view
            string parent = Path.GetDirectoryName(currentFolder);
            // The folder just left is passed as the item to select in its parent. GetDirectoryName
            // returns null at a drive root, so Up does nothing there.
            if (parent != null) Navigate(parent, true, currentFolder, true);
        }

        void Reload()
        {
            if (virtualTitle != null)
            {
                // A collection is rebuilt from its own paths; ShowVirtual drops any that were
                // deleted.
                ShowVirtual(virtualTitle, current.Select(i => i.FullPath).ToList());
                return;
            }
            if (string.IsNullOrEmpty(currentFolder)) return;
            // The focused file is selected again after the folder is reread.
            FileItem focus = grid.FocusItem;
            LoadFolder(currentFolder, focus != null ? focus.FullPath : null);
        }

        // ---------------- loading a folder ----------------

        async void LoadFolder(string path, string select)
        {
            // A later LoadFolder or ShowVirtual raises loadToken, and this run then returns at the
            // check after the await without touching the list.
            int token = ++loadToken;
            Settings s = Settings.Current;
            bool hidden = s.ShowHidden;
            bool folders = true;
            List<FileItem> files;
            string error = null;
            // A read error becomes an empty list, and its message is shown in the status line.
            try { files = await Task.Run(() => { var f = FolderReader.Read(path, hidden, folders); if (!folders && f.Count == 0) f = FolderReader.Read(path, hidden, true); return f; }); }
            catch (Exception ex) { files = new List<FileItem>(); error = ex.Message; }
            if (token != loadToken) return;
            if (files == null) files = new List<FileItem>();
            FolderReader.Sort(files, s.SortKey, s.SortDescending);
            current = files;
            ThumbService.SetFolder(files);
            grid.SetItems(files);
            if (timelineFolderMode) SetTimelineMode(true);
            else if (TimelineStrip.IsTimelineDir(path)) timeline.Reload(false, null);
            FillExtras(files);
            if (select != null) grid.SelectPath(select);
            UpdateStatus();
            if (error != null) statusInfo.Text = error;
            else if (afterLoadStatus != null) statusInfo.Text = afterLoadStatus;
            // afterLoadStatus is a one-shot message: it is cleared whether shown or not, and an
            // error takes its place.
            afterLoadStatus = null;
            SyncView();
            Album listed = Albums.Find(path);
            if (listed != null) CountAlbums(new List<Album> { listed });
            // A pending viewer path applies to this load only; it is cleared first and silently
            // dropped if the file is not in the listing.
            if (pendingViewer != null)
            {
                string want = pendingViewer; pendingViewer = null;
                FileItem hit = files.FirstOrDefault(x => string.Equals(x.FullPath, want, StringComparison.OrdinalIgnoreCase));
                if (hit != null) OpenViewer(hit, false);
            }
        }

        // ---------------- view commands ----------------

        void ApplyThumbSize(int size)
        {
            // The size setting is always stored, but thumbnails are refetched only when the decode
            // size changes; otherwise nothing is reloaded.
            int newDecode = DecodeSizeFor(size);
            Settings.Current.ThumbSize = size;
            if (newDecode == ThumbService.DecodeSize) { return; }
            ThumbService.DecodeSize = newDecode;
            ThumbService.SetFolder(current);                     // refetch at the new size
            grid.Redraw();
        }

        // ---------------- details pane ----------------

        void OnSelectionChanged()
        {
            // Status and buttons follow every change, but the preview is skipped in edit or view
            // mode or when preview is off.
            UpdateStatus();
            UpdateButtons();
            if (editMode || viewMode || !Settings.Current.ShowPreview) return;
            // Stop then Start restarts the interval, so a burst of selection changes ends in a
            // single tick.
            previewTimer.Stop();
            previewTimer.Start();
        }

        // 보는 중에 목록을 새로 읽으면 같은 파일을 이어서 보여 준다 (항목은 새 객체).
        void SyncView()
        {
            if (!viewMode) return;
            List<FileItem> photos = current.Where(i => !i.IsFolder).ToList();
            if (photos.Count == 0) { ExitView(); return; }
            FileItem shown = viewPane.Current;
            // Items are matched by path, ignoring case.
            int index = shown == null ? -1
                : photos.FindIndex(i => string.Equals(i.FullPath, shown.FullPath, StringComparison.OrdinalIgnoreCase));
            // IndexOf gives -1 when there is no focus or it is on a folder, and Math.Max turns
            // that into the first photo.
            if (index < 0) index = Math.Max(0, photos.IndexOf(grid.FocusItem));   // 지워졌으면 목록이 옮겨 간 사진
            viewPane.Show(photos, index);
        }

        void OnActivated(FileItem it)
        {
            // A folder opens, a photo goes to the editor in edit mode, and otherwise it is viewed.
            if (it.IsFolder) { Navigate(it.FullPath, true, null, true); return; }
            if (editMode) { editPane.Open(it.FullPath, true); return; }
            EnterView(it);
        }

        void UpdateButtons()
        {
            // In edit mode a selection counts only while the editor shows its thumbnails.
            bool sel = grid.SelectedItems.Count > 0 && (!editMode || editPane.ThumbsShown);
            foreach (FlatButton b in needSelection) b.IsEnabled = sel && !busy;
            if (editBtn != null) editBtn.Active = editMode;
            if (previewBtn != null) previewBtn.Lit = Settings.Current.ShowPreview;
            if (timelineBtn != null && timelineRow != null)
                timelineBtn.Lit = (editMode || viewMode ? timelineWasShown : timelineRow.Visibility == Visibility.Visible);
            if (backBtn != null)
            {
                backBtn.IsEnabled = histPos > 0;
                forwardBtn.IsEnabled = histPos < history.Count - 1;
                // Up is disabled with no folder open or at a drive root, where GetDirectoryName
                // returns null.
                upBtn.IsEnabled = !string.IsNullOrEmpty(currentFolder) && Path.GetDirectoryName(currentFolder) != null;
            }
        }

        void UpdateStatus()
        {
            List<FileItem> sel = grid.SelectedItems;
            // Folders are counted as whatever is not a file.
            int files = sel.Count(i => !i.IsFolder), folders = sel.Count - files;
            List<string> parts = new List<string>();
            if (files > 0) parts.Add(L.N(files, "{0}장"));
            if (folders > 0) parts.Add(L.N(folders, "폴더 {0}개"));
            // The size in brackets is added only when the selection includes files.
            statusSel.Text = sel.Count == 0 ? "" : L.F("{0} 선택", string.Join(", ", parts)) + (files > 0 ? " (" + UI.Size(sel.Sum(i => i.Length)) + ")" : "");
            int total = current.Count(i => !i.IsFolder), totalFolders = current.Count - total;
            // A listing with no photos but some folders shows only the folder count; otherwise the
            // photo total comes first, followed by the folder count if there are folders.
            statusTotal.Text = total == 0 && totalFolders > 0 ? L.N(totalFolders, "폴더 {0}개")
                : L.N(total, "총 {0}장") + (totalFolders > 0 ? " · " + L.N(totalFolders, "폴더 {0}개") : "");
            // The info line is cleared when nothing is selected.
            if (sel.Count == 0) statusInfo.Text = "";
        }

        // ---------------- preview ----------------

        // The details pane shows the thumbnail at once and swaps in a larger decode when it arrives.
        FileItem PreviewTarget()
        {
            // The focused item if it is selected, else the first selected one.
            FileItem focus = grid.FocusItem;
            // Focus counts only while its item is selected.
            if (focus != null && focus.Selected) return focus;
            return grid.SelectedItems.FirstOrDefault();
        }

        // 보기를 시작할 사진: 포커스나 선택한 사진
        FileItem SelectedPhoto()
        {
            FileItem it = PreviewTarget();
            // If that item is a folder, the first selected photo is used instead; null when none
            // is selected.
            return it != null && !it.IsFolder ? it : grid.SelectedItems.FirstOrDefault(i => !i.IsFolder);
        }

        // A preview decoded smaller than the picture is loaded again once the pane has outgrown it.
        void PreviewResized()
        {
            // Only a preview cut down to the requested size can gain from a reload.
            if (!previewReduced || previewPath == null) return;
            double dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
            // The pane's longer side in device pixels is compared with the decoded size, plus 8
            // pixels of slack. A 600 DIP pane at scale 1.5 is 900 pixels, which is more than 800 +
            // 8, so the preview reloads.
            if (Math.Max(previewPane.ActualWidth, previewPane.ActualHeight) * dpi > previewLoaded + 8)
            {
                previewTimer.Stop();
                previewTimer.Start();
            }
        }

        async void LoadPreview()
        {
            // A newer call raises previewToken, and this call then drops its result after the
            // await.
            int token = ++previewToken;
            FileItem it = PreviewTarget();
            // For a folder or an empty selection, the picture and its info are cleared, and only a
            // folder's name is shown.
            if (it == null || it.IsFolder)
            {
                preview.Source = null;
                previewPath = null;
                previewName.Text = it != null ? it.Name : "";
                statusInfo.Text = "";
                ShowExif(null, null, null);
                return;
            }
            previewName.Text = it.Name;
            // When switching files the thumbnail shows at once with no size limits, so it fills
            // the pane; reloading the same file keeps the larger picture already shown.
            if (it.Thumb != null && previewPath != it.FullPath) { preview.MaxWidth = preview.MaxHeight = double.PositiveInfinity; preview.Source = it.Thumb; }

            string path = it.FullPath;
            bool rotate = Settings.Current.AutoRotate;
            double dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;   // 96 DPI points are not screen pixels
            // The size asked for is the pane's longer side in device pixels, at least 320: a
            // 500×400 DIP pane at scale 1.25 asks for 625.
            int size = (int)Math.Max(320, Math.Max(previewPane.ActualWidth, previewPane.ActualHeight) * dpi);
            BitmapSource bmp = null; int w = 0, h = 0, bpp = 0;
            List<KeyValuePair<string, string>> exif = null;
            DateTime? taken = null;
            await Task.Run(delegate
            {
                ImageLoader.ReadInfo(path, out w, out h, out bpp);
                exif = EditEngine.ExifPairs(path);
                taken = PhotoDate.ExifOnly(path);
                // A failed decode leaves bmp null; the size, EXIF and date reads above are already
                // done by then.
                try { bmp = ImageLoader.Load(path, size, rotate, true); } catch { }
            });
            if (token != previewToken) return;
            if (bmp != null)
            {
                // Limits in DIPs equal pixels / dpi, so the picture never scales past 1:1 on
                // screen: 625 pixels at 1.25 gives 500.
                preview.MaxWidth = bmp.PixelWidth / dpi;
                preview.MaxHeight = bmp.PixelHeight / dpi;
                preview.Source = bmp;
                previewPath = path;
                // Reaching the requested size means the decode was probably capped, so
                // PreviewResized may reload it; a picture smaller than the request is never
                // reloaded.
                previewReduced = Math.Max(bmp.PixelWidth, bmp.PixelHeight) >= size;
                previewLoaded = size;
            }
            else
            {
                // If the decode failed, the thumbnail stays when there is one.
                if (it.Thumb == null) preview.Source = null;
                previewPath = null;
            }
            statusInfo.Text = "";
            ShowExif(exif, path, taken);
        }

        // 미리보기 아래 찍은 날짜와 사진 정보. 사진이 없으면 칸을 숨긴다.
        void ShowExif(List<KeyValuePair<string, string>> pairs, string path, DateTime? taken)
        {
            // Rows are rebuilt on every call, and a null path hides the box.
            exifRows.Children.Clear();
            exifRows.RowDefinitions.Clear();
            if (path == null) { exifBox.Visibility = Visibility.Collapsed; return; }
            List<KeyValuePair<string, string>> rows = new List<KeyValuePair<string, string>>();
            // The date row always comes first, with a placeholder when there is no date; the EXIF
            // pairs follow.
            rows.Add(new KeyValuePair<string, string>(L.T("찍은 날짜"),
                taken.HasValue ? L.Date(taken.Value, "yyyy년 M월 d일 (ddd) HH:mm") : L.T("(없음)")));
            if (pairs != null) rows.AddRange(pairs);
            foreach (KeyValuePair<string, string> kv in rows)
            {
                // Each pair takes a new auto-height row, with the key in column 0 and the value in
                // column 1, trimmed with an ellipsis.
                int r = exifRows.RowDefinitions.Count;
                exifRows.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                TextBlock key = new TextBlock { Text = kv.Key, Foreground = UI.Sub, Margin = new Thickness(0, 1, 12, 1) };
                TextBlock value = new TextBlock { Text = kv.Value, Foreground = UI.Ink, Margin = new Thickness(0, 1, 0, 1),
                                                  TextTrimming = TextTrimming.CharacterEllipsis };
                Grid.SetRow(key, r);
                Grid.SetRow(value, r);
                Grid.SetColumn(value, 1);
                exifRows.Children.Add(key);
                exifRows.Children.Add(value);
            }
            exifBox.Visibility = Visibility.Visible;
        }
    }
}
