/*
 * Implements the main window's folder-wide photo operations and its switching between list,
 * single-photo view and edit panes. ShowAllBelow walks the current folder's subtree on a pool
 * thread and shows what it finds as a virtual list. OrganizeByDate, GatherHere and UndoOrganize
 * follow one pattern: set busy, show the wait cursor and call UpdateButtons, do the work with
 * Task.Run while progress is posted through the Dispatcher, then move sidecars with MoveSidecars
 * and report through FinishOrganize. Edit mode and view mode exclude each other: entering one
 * first leaves the other, and both share timelineWasShown so leaving restores the timeline row.
 * RunEditTest drives a scripted series of UI steps from a timer, saving screenshots and a text log
 * into an output folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace ImageViewer {
    public sealed partial class MainWindow : Window {
        /// <summary>
        /// Collects image files from the current folder and every subfolder, depth-first. Within
        /// each folder the files come first, sorted by name ignoring case, and then the subfolders
        /// are visited in the same name order. The collected list is shown through ShowVirtual.
        /// </summary>
        private async void ShowAllBelow() {
            // Refuses to run while busy, in edit or view mode, while a virtual list is already
            // shown, or when the current folder is missing.
            if (busy || editMode || viewMode || virtualTitle != null || string.IsNullOrEmpty(currentFolder)
                || !Directory.Exists(currentFolder)) return;
            string root = currentFolder;
            bool showHidden = Settings.Current.ShowHidden;
            int token = loadToken;
            statusInfo.Text = L.T("하위 폴더의 사진을 찾는 중...");
            this.Cursor = Cursors.Wait;
            var files = new List<string>();
            int folders = 0;
            bool capped = false;
            try {
                await Task.Run(() => {
                    // The delegate is first set to null so the lambda below can refer to walk and
                    // call itself for each subfolder.
                    Action<string> walk = null;
                    walk = dir => {
                        if (capped) return;
                        // A failure in one folder, such as access being denied, ends only that
                        // folder's call. The caller's loop goes on with the next sibling folder,
                        // and the files already added are kept.
                        try {
                            foreach (var file in Directory.GetFiles(dir).Where(ImageLoader.IsImage)
                                         .OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase)) {
                                files.Add(file);
                                // The file that brings the count to AllBelowMax is still added, so
                                // a capped walk returns exactly AllBelowMax files.
                                if (files.Count >= AllBelowMax) { capped = true; return; }
                            }
                            foreach (var sub in Directory.GetDirectories(dir)
                                         .OrderBy(d => Path.GetFileName(d), StringComparer.OrdinalIgnoreCase)) {
                                var attr = File.GetAttributes(sub);
                                // Folders with the System attribute are always skipped. Hidden
                                // folders are skipped only when the ShowHidden setting was off at
                                // the start.
                                if ((attr & FileAttributes.System) != 0) continue;
                                if (!showHidden && (attr & FileAttributes.Hidden) != 0) continue;
                                folders++;
                                walk(sub);
                                if (capped) return;
                            }
                        } catch { }
                    };
                    // files, folders and capped are written only on the pool thread. They are read
                    // only after the await, once the task has finished.
                    walk(root);
                });
            } finally {
                this.Cursor = null;
            }
            // Discards the result if a new load began or the user moved to another folder during
            // the walk.
            if (token != loadToken || currentFolder != root) return;
            if (files.Count == 0) {
                statusInfo.Text = L.T("이 폴더와 하위 폴더에 사진이 없습니다.");
                return;
            }
            // Trimmed removes a trailing backslash, so GetFileName returns the last folder name
            // instead of an empty string.
            ShowVirtual(Path.GetFileName(Trimmed(root)) + " · " + L.T("하위 폴더까지"), files);
            string note = L.N(files.Count, "하위 폴더 {1}개까지 사진 {0}장을 모았습니다.", folders)
                          + (capped ? " " + L.N(AllBelowMax, "(너무 많아서 {0}장까지만)") : "")
                          + "  " + L.T("위로(↑) 버튼을 누르면 원래 폴더로 돌아갑니다.");
            // The note is posted at Background priority, so it is applied after dispatcher work
            // already queued at higher priority. It is dropped if the virtual list has been left
            // by then.
            Dispatcher.BeginInvoke(new Action(() => {
                if (virtualTitle != null) statusInfo.Text = note;
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Normalizes a folder path for comparison and display. The path is made full; if
        /// GetFullPath throws, the input is used unchanged. Drive roots such as "C:\" (three
        /// characters or fewer) are returned as they are. Longer paths lose trailing backslashes,
        /// so "D:\Pics\" becomes "D:\Pics".
        /// </summary>
        private static string Trimmed(string folder) {
            try { folder = Path.GetFullPath(folder); } catch { }
            if (folder.Length <= 3) return folder;
            return folder.TrimEnd('\\');
        }

        /// <summary>
        /// Two phases: DateOrganizer.MakePlan builds a plan on a pool thread and OrganizeDialog
        /// shows it for confirmation. Only after confirmation does DateOrganizer.Run carry out the
        /// moves on a pool thread.
        /// </summary>
        private async void OrganizeByDate() {
            if (busy || editMode || viewMode || virtualTitle != null || string.IsNullOrEmpty(currentFolder)) return;
            string folder = currentFolder;
            // Timeline folders are refused before any work starts.
            if (TimelineStrip.IsTimelineDir(Trimmed(folder))) {
                Msg.Show(this, L.T("타임라인 폴더는 일자별로 정리할 수 없습니다.\n(이 폴더에 든 사진이 곧 타임라인이라, 하위 폴더로 옮기면 타임라인에서 빠집니다)"),
                         L.T("일자별 정리"), MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None);
                return;
            }
            DateOrganizer.Plan plan = null;
            string error = null;
            // busy is raised before the first await, so the guards of this and the other commands
            // reject re-entry until the finally block lowers it.
            busy = true;
            this.Cursor = Cursors.Wait;
            UpdateButtons();
            statusInfo.Text = L.T("찍은 날짜를 읽는 중...");
            try {
                plan = await Task.Run(() => DateOrganizer.MakePlan(folder, (i, n) => {
                    // Status is updated only on every 20th item. For example, with n = 45 the
                    // callback posts for i = 0, 20 and 40.
                    if (i % 20 == 0)
                        Dispatcher.BeginInvoke(new Action(() =>
                            statusInfo.Text = L.T("찍은 날짜를 읽는 중...") + "  " + i + " / " + n));
                }));
            } catch (Exception ex) {
                error = ex.Message;
            } finally {
                this.Cursor = null;
                busy = false;
                UpdateButtons();
            }
            statusInfo.Text = "";
            if (error != null) {
                Msg.Show(this, L.T("폴더를 읽지 못했습니다.") + "\n" + error, L.T("일자별 정리"),
                         MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None);
                return;
            }
            if (plan.Moves.Count == 0) {
                Msg.Show(this, L.T("이 폴더에는 정리할 사진이 없습니다.\n(이 폴더에 바로 든 사진만 정리합니다. 하위 폴더의 사진은 건드리지 않습니다)"),
                         L.T("일자별 정리"), MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None);
                return;
            }
            // ShowDialog returns a bool?, so a null result counts as a cancel, the same as false.
            if (!new OrganizeDialog(this, plan).ShowDialog().GetValueOrDefault()) return;
            // The current folder may have changed while the plan was built. The plan is run only
            // if the user is still on the same folder and not in a virtual list.
            if (!string.Equals(folder, currentFolder, StringComparison.OrdinalIgnoreCase) || virtualTitle != null) return;
            DateOrganizer.Result res = null;
            busy = true;
            this.Cursor = Cursors.Wait;
            UpdateButtons();
            // The preview is cleared before any file moves, so it no longer points at a path that
            // may be moved.
            preview.Source = null;
            previewPath = null;
            try {
                res = await Task.Run(() => DateOrganizer.Run(plan, (i, n) => {
                    if (i % 20 == 0)
                        Dispatcher.BeginInvoke(new Action(() =>
                            statusInfo.Text = L.T("옮기는 중...") + "  " + i + " / " + n));
                }));
            } catch (Exception ex) {
                error = ex.Message;
            } finally {
                this.Cursor = null;
                busy = false;
                UpdateButtons();
            }
            // Runs even when Run threw partway. It uses DateOrganizer.LastRun() rather than plan,
            // and MoveSidecars moves a sidecar only where the file actually ended up at its
            // target.
            MoveSidecars(DateOrganizer.LastRun(), false);
            // summary is null when Run threw. FinishOrganize then leaves the status empty and
            // shows the error.
            FinishOrganize(folder, res, error, res != null
                ? L.N(res.Moved, "{0}장을 날짜별 폴더 {1}개로 옮겼습니다. (되돌리려면 일자별 정리 단추 > 마지막 정리 되돌리기)", plan.Groups.Count)
                : null);
        }

        /// <summary>
        /// Moves photos found in subfolders up into the current folder, again as a background plan
        /// followed by a background run. It refuses drive roots and timeline folders.
        /// </summary>
        private async void GatherHere() {
            if (busy || editMode || viewMode || virtualTitle != null || string.IsNullOrEmpty(currentFolder)) return;
            string folder = Trimmed(currentFolder);
            string cap = L.T("한 곳에 모으기");
            // After Trimmed, a path of three characters or fewer is a drive root such as "C:\".
            if (folder.Length <= 3) {
                Msg.Show(this, L.T("드라이브 맨 위에서는 모을 수 없습니다. 폴더를 하나 골라 주세요."), cap,
                         MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None);
                return;
            }
            if (TimelineStrip.IsTimelineDir(folder)) {
                Msg.Show(this, L.T("타임라인 폴더에서는 모을 수 없습니다.\n(하위 폴더 하나하나가 타임라인이라, 모으면 타임라인이 합쳐집니다)"), cap,
                         MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None);
                return;
            }
            DateOrganizer.Plan plan = null;
            string error = null;
            busy = true;
            this.Cursor = Cursors.Wait;
            UpdateButtons();
            statusInfo.Text = L.T("하위 폴더를 살펴보는 중...");
            try {
                plan = await Task.Run(() => DateOrganizer.MakeGatherPlan(folder));
            } catch (Exception ex) {
                error = ex.Message;
            } finally {
                this.Cursor = null;
                busy = false;
                UpdateButtons();
            }
            statusInfo.Text = "";
            if (error != null) {
                Msg.Show(this, L.T("폴더를 읽지 못했습니다.") + "\n" + error, cap,
                         MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None);
                return;
            }
            if (plan.Moves.Count == 0) {
                Msg.Show(this, L.T("하위 폴더에 모을 사진이 없습니다."), cap,
                         MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None);
                return;
            }
            var sb = new StringBuilder();
            // Key and value of Groups are used as a folder label and a photo count in the list
            // below.
            sb.AppendLine(L.N(plan.Moves.Count, "하위 폴더 {1}개에 든 사진 {0}장을 모두 '{2}' 폴더로 옮깁니다.",
                              plan.Groups.Count, Path.GetFileName(folder))).AppendLine();
            // At most 12 groups are listed. With 15 groups, 12 lines are shown followed by one
            // "..." line carrying the count 3.
            foreach (var g in plan.Groups.Take(12))
                sb.Append("    ").Append(g.Key).Append("   ").AppendLine(L.N(g.Value, "{0}장"));
            if (plan.Groups.Count > 12)
                sb.Append("    ... ").AppendLine(L.N(plan.Groups.Count - 12, "외 {0}개"));
            sb.AppendLine().AppendLine(L.T("· 같은 이름의 사진이 있으면 덮어쓰지 않고 이름 뒤에 번호를 붙입니다."));
            sb.AppendLine(L.T("· 사진을 꺼내 비게 된 폴더는 지웁니다. 사진이 아닌 파일이 남은 폴더는 그대로 둡니다."));
            sb.AppendLine(L.T("· '마지막 정리 되돌리기'로 되돌릴 수 있습니다.")).AppendLine().Append(L.T("계속할까요?"));
            // The default button is No, and anything other than Yes cancels.
            if (Msg.Show(this, sb.ToString(), cap, MessageBoxButton.YesNo, MessageBoxImage.Question,
                         MessageBoxResult.No) != MessageBoxResult.Yes) return;
            // currentFolder may have become null during the await, so "" is substituted before
            // Trimmed.
            if (!string.Equals(folder, Trimmed(currentFolder ?? ""), StringComparison.OrdinalIgnoreCase)
                || virtualTitle != null) return;
            DateOrganizer.Result res = null;
            busy = true;
            this.Cursor = Cursors.Wait;
            UpdateButtons();
            preview.Source = null;
            previewPath = null;
            try {
                res = await Task.Run(() => DateOrganizer.Run(plan, (i, n) => {
                    if (i % 20 == 0)
                        Dispatcher.BeginInvoke(new Action(() =>
                            statusInfo.Text = L.T("옮기는 중...") + "  " + i + " / " + n));
                }));
            } catch (Exception ex) {
                error = ex.Message;
            } finally {
                this.Cursor = null;
                busy = false;
                UpdateButtons();
            }
            // Sidecars follow whatever moves the run recorded, even after a partial failure.
            MoveSidecars(DateOrganizer.LastRun(), false);
            FinishOrganize(folder, res, error, res != null
                ? L.N(res.Moved, "하위 폴더의 사진 {0}장을 이 폴더로 모았습니다. (되돌리려면 일자별 정리 단추 > 마지막 정리 되돌리기)")
                : null);
        }

        /// <summary>
        /// Reverses the most recent organize run, whichever folder it was made in. The confirmation
        /// shows the recorded photo count and the folder name.
        /// </summary>
        private async void UndoOrganize() {
            var last = DateOrganizer.LastRun();
            // Unlike the other commands, this one does not check virtualTitle or the current
            // folder, because it works on the recorded run's folder.
            if (last == null || busy || editMode || viewMode) return;
            if (Msg.Show(this, L.N(last.Count, "'{1}' 폴더의 마지막 정리(일자별 정리 또는 한 곳에 모으기)를 되돌립니다.\n옮겼던 사진 {0}장을 원래 자리로 돌려놓고, 그때 만든 폴더가 비면 지웁니다. 계속할까요?",
                                   Path.GetFileName(last.Folder)),
                         L.T("일자별 정리 되돌리기"), MessageBoxButton.YesNo, MessageBoxImage.Question,
                         MessageBoxResult.None) != MessageBoxResult.Yes) return;
            DateOrganizer.Result res = null;
            string error = null;
            busy = true;
            this.Cursor = Cursors.Wait;
            UpdateButtons();
            preview.Source = null;
            previewPath = null;
            try {
                res = await Task.Run(() => DateOrganizer.Undo((i, n) => {
                    if (i % 20 == 0)
                        Dispatcher.BeginInvoke(new Action(() =>
                            statusInfo.Text = L.T("되돌리는 중...") + "  " + i + " / " + n));
                }));
            } catch (Exception ex) {
                error = ex.Message;
            } finally {
                this.Cursor = null;
                busy = false;
                UpdateButtons();
            }
            // Uses the plan captured before Undo ran, with back set, so each sidecar moves from
            // the new location back to the original path.
            MoveSidecars(last, true);
            // The refresh and reload are relative to the folder of the undone run, not the current
            // folder.
            FinishOrganize(last.Folder, res, error, res != null
                ? L.N(res.Moved, "{0}장을 원래 자리로 돌려놓았습니다.")
                : null);
        }

        // 옮겨진 사진의 꾸미기 표시를 따라 옮긴다(back이면 되돌린 쪽으로)
        private static void MoveSidecars(DateOrganizer.Plan moved, bool back) {
            if (moved == null) return;
            foreach (var m in moved.Moves) {
                // Each entry of Moves maps an original path (Key) to a new path (Value). back
                // swaps the direction for an undo.
                string from = back ? m.Value : m.Key, to = back ? m.Key : m.Value;
                // A sidecar is moved only if the file really moved: the target exists and the
                // source is gone. A file that failed to move is still at its source, so its
                // sidecar stays too.
                if (File.Exists(to) && !File.Exists(from)) DecorateWindow.MoveSidecar(from, to);
            }
        }

        /// <summary>
        /// Refreshes the tree under the organized folder. If the list shows that folder or one
        /// inside it, the list is reloaded and the summary is passed on through afterLoadStatus;
        /// otherwise the summary goes straight to the status bar. An exception, or else a nonzero
        /// failure count, is then reported in a message box.
        /// </summary>
        private void FinishOrganize(string folder, DateOrganizer.Result res, string error, string summary) {
            RefreshTreeNode(folder);
            if (virtualTitle == null && !string.IsNullOrEmpty(currentFolder)
                && WithSlash(currentFolder).StartsWith(WithSlash(folder), StringComparison.OrdinalIgnoreCase)) {
                afterLoadStatus = summary;
                // After an undo, the folder being viewed may no longer exist, so the view moves to
                // the organized folder itself.
                if (Directory.Exists(currentFolder)) Reload();
                else Navigate(folder, true, null, true);
            } else {
                statusInfo.Text = summary ?? "";
            }
            // An exception is reported instead of the failure count; the count check below runs
            // only when no exception occurred.
            if (error != null) {
                Msg.Show(this, L.T("끝까지 하지 못했습니다.") + "\n" + error, L.T("일자별 정리"),
                         MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None);
                return;
            }
            // FirstError is shown next to the count, so one example reason is given for all the
            // failed files.
            if (res != null && res.Failed > 0)
                Msg.Show(this, L.N(res.Failed, "{0}장은 옮기지 못해 제자리에 그대로 있습니다.") + "\n\n"
                               + L.T("첫 오류:") + " " + res.FirstError,
                         L.T("일자별 정리"), MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None);
        }

        /// <summary>
        /// Finds the tree node for path and rebuilds its children. It starts from the root whose
        /// path is the longest prefix of the target, then descends through the first child whose
        /// path is a prefix of the target.
        /// </summary>
        private void RefreshTreeNode(string path) {
            string target = WithSlash(path);
            TreeViewItem node = null;
            int best = -1;
            foreach (TreeViewItem root in tree.Items) {
                string p = WithSlash((string)root.Tag);
                // The longest matching root wins, so a nested root is preferred over a root that
                // merely contains it.
                if (target.StartsWith(p, StringComparison.OrdinalIgnoreCase) && p.Length > best) {
                    node = root;
                    best = p.Length;
                }
            }
            // syncingTree stays raised for the whole rebuild and is lowered in finally, including
            // on the early returns.
            syncingTree = true;
            try {
                while (node != null
                       && !string.Equals(WithSlash((string)node.Tag), target, StringComparison.OrdinalIgnoreCase)) {
                    // A collapsed node on the way means the target's branch is not loaded in the
                    // tree, so there is nothing to refresh.
                    if (!node.IsExpanded) return;
                    TreeViewItem next = null;
                    foreach (object o in node.Items) {
                        var child = o as TreeViewItem;
                        if (child != null
                            && target.StartsWith(WithSlash((string)child.Tag), StringComparison.OrdinalIgnoreCase)) {
                            next = child;
                            break;
                        }
                    }
                    node = next;
                }
                // No child on the way matched the target, so the walk ends without a node.
                if (node == null) return;
                node.IsExpanded = false;
                // The old children are dropped. If the folder still has subfolders, a single Dummy
                // item is added and the node is expanded again.
                node.Items.Clear();
                if (FolderReader.HasSubFolders(path, Settings.Current.ShowHidden)) {
                    node.Items.Add(Dummy);
                    node.IsExpanded = true;
                }
            } finally {
                syncingTree = false;
            }
        }

        /// <summary>
        /// Toggles edit mode. With several files selected, all of them go into the bin and the
        /// first one is opened. With one file, only that file is opened. With no files, the
        /// thumbnails are shown.
        /// </summary>
        private void ShowEdit() {
            if (editMode) { ExitEdit(); return; }
            if (viewMode) ExitView();
            var files = grid.SelectedItems.Where(i => !i.IsFolder).Select(i => i.FullPath).ToList();
            EnterEdit();
            if (files.Count > 1) editPane.AddToBin(files);
            if (files.Count > 0) { editPane.Open(files[0], true); return; }
            editPane.ShowThumbs(true);
        }

        /// <summary>
        /// Adds the selected files to the edit bin, entering edit mode if needed. The thumbnails
        /// are switched to only when edit mode was newly entered.
        /// </summary>
        private void AddToEditBin() {
            var files = grid.SelectedItems.Where(i => !i.IsFolder).Select(i => i.FullPath).ToList();
            if (files.Count == 0) return;
            bool entering = !editMode;
            EnterEdit();
            int added = editPane.AddToBin(files);
            if (entering) editPane.ShowThumbs(true);
            // A return value of 0 from AddToBin is reported as the photos already being in the
            // bin.
            statusInfo.Text = added > 0
                ? L.N(added, "여러 장 변환에 {0}장을 추가했습니다.")
                : L.T("이미 추가돼 있는 사진입니다.");
        }

        /// <summary>
        /// Swaps the main body for the edit pane and moves thumbArea into the pane's ThumbHost.
        /// </summary>
        private void EnterEdit() {
            if (editMode) return;
            if (viewMode) ExitView();
            editMode = true;
            // timelineWasShown is shared with EnterView and is restored on exit by ExitEdit or
            // ExitView.
            timelineWasShown = timelineRow.Visibility == Visibility.Visible;
            timelineRow.Visibility = Visibility.Collapsed;
            body.Visibility = Visibility.Collapsed;
            // A WPF element can have only one parent, so gridHome lets go of thumbArea before
            // ThumbHost takes it.
            gridHome.Child = null;
            editPane.ThumbHost.Child = thumbArea;
            editPane.Visibility = Visibility.Visible;
            UpdateButtons();
        }

        /// <summary>
        /// Leaves edit mode unless a conversion is running or LeaveDecorate returns false. It then
        /// undoes the steps of EnterEdit in reverse order.
        /// </summary>
        private void ExitEdit() {
            if (!editMode) return;
            if (editPane.Busy) {
                statusInfo.Text = L.T("변환이 끝난 뒤에 나갈 수 있습니다.");
                return;
            }
            if (!editPane.LeaveDecorate()) return;
            editPane.SaveOptions();
            editMode = false;
            editPane.Visibility = Visibility.Collapsed;
            // ThumbHost must release thumbArea before gridHome can take it back as its child.
            editPane.ThumbHost.Child = null;
            gridHome.Child = thumbArea;
            body.Visibility = Visibility.Visible;
            timelineRow.Visibility = timelineWasShown ? Visibility.Visible : Visibility.Collapsed;
            // The list is reloaded only if edits marked it dirty, and the flag is reset
            // afterwards.
            if (editDirty) Reload();
            editDirty = false;
            UpdateButtons();
            grid.FocusGrid();
        }

        /// <summary>
        /// A slideshow opens a separate window. Called with no item while already viewing, it
        /// returns to the list. Otherwise it picks the given item, then the selected photo, then
        /// the first non-folder item in the list.
        /// </summary>
        private void OpenViewer(FileItem item, bool slideshow) {
            if (slideshow) { OpenViewerWindow(true, false); return; }
            if (viewMode && item == null) { ExitView(); return; }
            item = item ?? SelectedPhoto() ?? current.FirstOrDefault(i => !i.IsFolder);
            if (item != null) EnterView(item);
        }

        /// <summary>
        /// Switches to, or stays in, single-photo view for item within the current list's photos.
        /// </summary>
        private void EnterView(FileItem item) {
            if (editMode) ExitEdit();
            // ExitEdit can refuse, for example while a conversion runs, in which case view mode is
            // not entered.
            if (editMode) return;
            List<FileItem> photos = current.Where(i => !i.IsFolder).ToList();
            int index = photos.FindIndex(i => string.Equals(i.FullPath, item.FullPath, StringComparison.OrdinalIgnoreCase));
            // Nothing happens if the item is not in the current list; paths are compared ignoring
            // case.
            if (index < 0) return;
            // The panes are swapped and the button is changed only on first entry. While already
            // viewing, only the shown photo changes.
            if (!viewMode) {
                viewMode = true;
                timelineWasShown = timelineRow.Visibility == Visibility.Visible;
                timelineRow.Visibility = Visibility.Collapsed;
                body.Visibility = Visibility.Collapsed;
                viewPane.Visibility = Visibility.Visible;
                viewTools.Visibility = Visibility.Visible;
                viewBtn.Active = true;
                viewBtn.SetIcon(ListGlyph);
            }
            viewPane.Show(photos, index);
            UpdateButtons();
            viewPane.FocusView();
        }

        // 보기 중에는 '한장씩' 단추가 목록으로 돌아가는 단추가 된다
        private const string ListGlyph = "M3 3h7v7H3z M14 3h7v7h-7z M3 14h7v7H3z M14 14h7v7h-7z";

        /// <summary>
        /// Restores the list and the window title, and selects the photo last shown in the viewer.
        /// </summary>
        private void ExitView() {
            if (!viewMode) return;
            FileItem shown = viewPane.Current;
            viewMode = false;
            viewPane.Visibility = Visibility.Collapsed;
            viewTools.Visibility = Visibility.Collapsed;
            viewBtn.Active = false;
            viewBtn.SetIcon(viewGlyph);
            body.Visibility = Visibility.Visible;
            timelineRow.Visibility = timelineWasShown ? Visibility.Visible : Visibility.Collapsed;
            Title = listTitle;
            if (shown != null) grid.SelectPath(shown.FullPath);
            // OnSelectionChanged is called even when no photo was shown, so UI that depends on the
            // selection is refreshed after the view closes.
            OnSelectionChanged();
            grid.FocusGrid();
        }

        /// <summary>
        /// Takes the photo from the viewer when viewing, otherwise from the list selection. It then
        /// opens that photo in the edit pane's decorate mode.
        /// </summary>
        private void ShowDecorate() {
            FileItem it = viewMode ? viewPane.Current : SelectedPhoto();
            if (it == null) return;
            if (viewMode) ExitView();
            EnterEdit();
            editPane.OpenDecorate(it.FullPath);
        }

        /// <summary>
        /// Scripted UI run. The window is placed off-screen at -30000 with a fixed 1400x900 size,
        /// is not activated and stays out of the taskbar. Once Loaded fires, the timer runs one
        /// step every 2.5 seconds, saving PNG screenshots and log lines into outDir.
        /// </summary>
        public void RunEditTest(string photoFile, string outDir) {
            WindowStartupLocation = WindowStartupLocation.Manual;
            WindowState = WindowState.Normal;
            Left = -30000; Top = -30000; Width = 1400; Height = 900;
            ShowActivated = false; ShowInTaskbar = false;
            var log = new StringBuilder();
            // Renders the window content at its actual size and 96 DPI into a Pbgra32 bitmap, then
            // saves it as a PNG under the given name in outDir.
            Action<string> shot = name => {
                // UpdateLayout makes ActualWidth and ActualHeight reflect the changes made by the
                // previous step.
                UpdateLayout();
                var fe = (FrameworkElement)Content;
                var rtb = new RenderTargetBitmap((int)fe.ActualWidth, (int)fe.ActualHeight,
                                                  96, 96, PixelFormats.Pbgra32);
                rtb.Render(fe);
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(rtb));
                using (var fs = File.Create(Path.Combine(outDir, name))) enc.Save(fs);
            };
            var steps = new List<Action> {
                () => {
                    // Selects the photo and opens it in the viewer, unless view mode is already
                    // on.
                    if (!viewMode) { grid.SelectPath(photoFile); OpenViewer(null, false); }
                },
                () => {
                    log.AppendLine("view=" + viewMode + " info=" + viewPane.Info + " title=" + Title);
                    shot("0a_view.png");
                    viewPane.ZoomIn(); viewPane.ZoomIn();
                },
                () => {
                    log.AppendLine("zoomed info=" + viewPane.Info);
                    shot("0b_zoomed.png");
                    TogglePreview();
                    // OpenViewer with a null item while viewing goes back to the list, which the
                    // next step logs.
                    OpenViewer(null, false);
                },
                () => {
                    log.AppendLine("back view=" + viewMode + " selected=" + grid.SelectedItems.Count
                                   + " title=" + Title);
                    shot("0c_list_nopreview.png");
                    TogglePreview();
                },
                () => { },
                () => {
                    // The empty step before this one adds an extra 2.5-second wait before the
                    // preview size is measured.
                    log.AppendLine("preview max=" + preview.MaxWidth + "x" + preview.MaxHeight
                                   + " actual=" + preview.ActualWidth + "x" + preview.ActualHeight);
                    shot("0d_list_preview.png");
                },
                () => {
                    // The photo is selected again, so ShowEdit opens exactly that one file.
                    grid.SelectPath(photoFile);
                    log.AppendLine("selected=" + grid.SelectedItems.Count + " items=" + current.Count);
                    ShowEdit();
                },
                () => {
                    log.AppendLine("caption=" + editPane.CaptionText);
                    shot("1_canvas.png");
                    editPane.TestExpand(3);
                    editPane.TestAngle(4);
                },
                () => {
                    log.AppendLine("angle caption=" + editPane.CaptionText);
                    shot("2_straighten.png");
                    editPane.TestExpand(1);
                },
                () => { editPane.TestRatio(2, false); },
                () => {
                    log.AppendLine("crop caption=" + editPane.CaptionText);
                    shot("2b_crop.png");
                    editPane.TestCropApply();
                },
                () => {
                    log.AppendLine("crop applied caption=" + editPane.CaptionText);
                    shot("2b2_crop_applied.png");
                    editPane.TestExpand(0);
                },
                () => {
                    log.AppendLine("cropped caption=" + editPane.CaptionText);
                    shot("2c_cropped.png");
                    editPane.TestTurn();
                },
                () => {
                    log.AppendLine("turned caption=" + editPane.CaptionText);
                    shot("2d_turned.png");
                    editPane.TestExpand(2);
                    editPane.TestColor(3, 40, 30, 50);
                },
                () => {
                    log.AppendLine("color undo count=" + editPane.UndoCount);
                    shot("3a_color.png");
                    editPane.TestColor(5, 60, 0, 0);
                },
                () => {
                    shot("3b_bw.png");
                    editPane.TestUndo();
                },
                () => {
                    log.AppendLine("after undo count=" + editPane.UndoCount);
                    shot("3c_undone.png");
                    editPane.TestColor(0, 0, 0, 0);
                },
                () => { editPane.TestPendingFilm(3); },
                () => {
                    log.AppendLine("pending film: " + editPane.TestState);
                    shot("3d_pending_film.png");
                    editPane.TestClickTab(0);
                },
                () => {
                    log.AppendLine("left color without apply: " + editPane.TestState
                                   + " status=" + editPane.StatusText);
                    shot("3e_dropped.png");
                    editPane.TestPendingAngle(5);
                    editPane.TestClickTab(1);
                },
                () => {
                    log.AppendLine("left turn without apply: " + editPane.TestState);
                    editPane.TestExpand(2);
                    editPane.TestColor(3, 40, 30, 50);
                },
                () => {
                    log.AppendLine("applied: " + editPane.TestState);
                    // Opens the photo again to log the state of a freshly opened edit.
                    editPane.Open(photoFile, true);
                },
                () => {
                    log.AppendLine("reopened fresh: " + editPane.TestState
                                   + " caption=" + editPane.CaptionText);
                    shot("3f_fresh.png");
                    editPane.TestExpand(1);
                },
                () => {
                    editPane.TestRatio(2, false);
                },
                () => {
                    log.AppendLine("pending crop: " + editPane.TestState);
                    editPane.TestClickTab(2);
                },
                () => {
                    log.AppendLine("left crop without apply: " + editPane.TestState
                                   + " caption=" + editPane.CaptionText);
                    shot("3g_crop_dropped.png");
                },
                () => {
                    editPane.TestExpand(5);
                },
                () => {
                    log.AppendLine("decorating=" + editPane.Decorating);
                    shot("4a_decorate.png");
                    editPane.TestExpand(4);
                },
                () => {
                    shot("4c_output.png");
                    editPane.TestExpand(0);
                },
                () => {
                    log.AppendLine("after leaving decorating=" + editPane.Decorating);
                    shot("4b_left.png");
                    editPane.ShowThumbs(true);
                },
                () => {
                    log.AppendLine("thumbs items=" + current.Count + " folders="
                                   + current.Count(i => i.IsFolder));
                    // Adds at most the first five photos of the current list to the bin.
                    editPane.AddToBin(current.Where(i => !i.IsFolder).Take(5).Select(i => i.FullPath));
                    log.AppendLine("bin=" + editPane.BinFiles.Count);
                },
                () => {
                    shot("3_thumbs_bin.png");
                    editPane.Open(photoFile, false);
                    editPane.TestSave();
                },
                () => {
                    log.AppendLine("status=" + editPane.StatusText);
                    shot("4_saved.png");
                    ExitEdit();
                },
                () => {
                    log.AppendLine("after exit items=" + current.Count + " editMode=" + editMode);
                    shot("5_back.png");
                    // Goes up a folder after leaving edit mode, before the timeline steps.
                    GoUp();
                },
                () => {
                    // The timeline row is made visible before timeline mode is switched on.
                    timelineRow.Visibility = Visibility.Visible;
                    SetTimelineMode(true);
                },
                () => {
                    log.AppendLine("folder timeline: folder=" + currentFolder
                                   + " listed photos=" + current.Count(i => !i.IsFolder)
                                   + " status=" + statusInfo.Text);
                    shot("6_folder_timeline.png");
                    SetTimelineMode(false);
                },
                } /* steps */;
            int step = 0;
            var timer = new DispatcherTimer {
                Interval = TimeSpan.FromMilliseconds(2500) };
            timer.Tick += (o, e) => {
                // step is incremented before the step runs, so a failing step is logged with its
                // 1-based position. An exception in the first step logs "step 1".
                try { if (step < steps.Count) { steps[step++](); return; } }
                catch (Exception ex) { log.AppendLine("ERROR step " + step + ": " + ex); }
                // Reached after the last step, or right after an exception, so the first error
                // ends the run.
                timer.Stop();
                File.WriteAllText(Path.Combine(outDir, "result.txt"), log.ToString());
                Close();
            };
            // The output folder is created and the timer started only once the window has loaded.
            Loaded += (o, e) => { Directory.CreateDirectory(outDir); timer.Start(); };
        }
    }
}
