/*
 * Builds the sidebar rows for the user's albums and the timeline strip row of the main window, and
 * connects their mouse, drag-drop and menu handlers to the album list, navigation and the photo
 * viewer. Each album row keeps its Album in Tag. Pressing a row records albumPressAt and
 * albumPressed, moving past a small threshold starts a reorder drag, and releasing without
 * dragging opens the album. Edits to the album list are followed by Albums.Save and then
 * RebuildAlbums so the sidebar shows the stored order. The timeline part switches the strip
 * between the pinned timeline and a temporary folder view, and uses timelineScanToken so that an
 * older background scan drops its result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace ImageViewer
{
    public sealed partial class MainWindow : Window
    {
        #region 마이 앨범

        /// <summary>
        /// Builds one sidebar row with an icon and the album label inside a Border whose Tag holds
        /// the album. RefreshAlbumHighlight reads that Tag later to find each row's album. Every
        /// handler captures this row and album.
        /// </summary>
        private Border MakeAlbumRow(Album a)
        {
            StackPanel sp = new StackPanel { Orientation = Orientation.Horizontal };
            Viewbox mark = Ico.Small("M12 2l3.09 6.26L22 9.27l-5 4.87 1.18 6.88L12 17.77l-6.18 3.25L7 14.14 2 9.27l6.91-1.01L12 2z",
                14, new Thickness(0, 0, 9, 0), UI.Sub);
            ((System.Windows.Shapes.Path)mark.Child).StrokeThickness = 2.6;     // 둥근 별
            sp.Children.Add(mark);
            TextBlock tl = new TextBlock
            {
                Text = AlbumLabel(a), FontSize = 12.5, Foreground = UI.Ink,
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis
            };
            sp.Children.Add(tl);
            Border row = new Border
            {
                Child = sp, Padding = new Thickness(10, 2, 8, 3), Margin = new Thickness(6, 0, 6, 0),
                CornerRadius = new CornerRadius(5), Background = Brushes.Transparent, Tag = a,
                AllowDrop = true, Cursor = Cursors.Hand, ToolTip = a.Folder
            };

            // Hover colours only rows that are not the current album. Leaving calls
            // RefreshAlbumHighlight, which works the colour out again from the current folder and
            // IsMouseOver.
            row.MouseEnter += delegate { if (!IsCurrentAlbum(a)) row.Background = albumHover; };
            row.MouseLeave += delegate { RefreshAlbumHighlight(); };
            // 위치만 잡아 두고, 실제로 옮기기는 마우스가 일정 거리 이상 움직일 때만 시작합니다.
            row.PreviewMouseLeftButtonDown += delegate (object ps, MouseButtonEventArgs pe)
            {
                // The press point is taken relative to albumList, the same element MouseMove uses,
                // so both points are in the same coordinates.
                albumPressAt = pe.GetPosition(albumList);
                albumPressed = a;
                albumDragged = false;
            };
            row.MouseMove += delegate (object ms, MouseEventArgs me)
            {
                // Ignores the move when the button is up, when the press began on another row, or
                // when this press has already started a drag.
                if (me.LeftButton != MouseButtonState.Pressed || !ReferenceEquals(albumPressed, a) || albumDragged) return;
                Point cur = me.GetPosition(albumList);
                // The drag starts only when the pointer moves 6 px or more on either axis.
                // Example: press at (20,10), move to (24,14): still a click; move to (20,17): the
                // drag starts.
                if (Math.Abs(cur.Y - albumPressAt.Y) < 6 && Math.Abs(cur.X - albumPressAt.X) < 6) return;
                albumDragged = true;
                // DoDragDrop returns only when the drag ends. Any exception is swallowed, and
                // afterwards the press state is cleared and the colours are restored.
                try { DragDrop.DoDragDrop(row, new DataObject(AlbumDragFormat, a), DragDropEffects.Move); }
                catch { }
                albumPressed = null;
                RefreshAlbumHighlight();
            };
            // 누른 채 움직이지 않고 떼면 앨범을 엽니다. (드래그가 됐으면 여기서는 무시)
            row.MouseLeftButtonUp += delegate
            {
                // albumDragged stays true after a drag until this release, so the mouse-up that
                // ends a drag does not also open the album. It is reset here for the next press.
                if (albumDragged) { albumDragged = false; return; }
                OpenAlbum(a);
            };
            row.ContextMenu = BuildAlbumMenu(a);

            row.DragOver += delegate (object s, DragEventArgs e)
            {
                // Two kinds of drop reach a row: another album being reordered (AlbumDragFormat)
                // or files, which AlbumEffect judges against this album's folder.
                if (e.Data.GetDataPresent(AlbumDragFormat))
                {
                    Album moving = e.Data.GetData(AlbumDragFormat) as Album;
                    e.Effects = (moving == null || ReferenceEquals(moving, a)) ? DragDropEffects.None : DragDropEffects.Move;
                    // The upper half of the row gives -1 (line above) and the lower half gives 1
                    // (line below). Example: row height 24, pointer Y 10, so the line is drawn
                    // above. Dragging an album onto itself gives 0, so no line.
                    ShowAlbumInsert(row, e.Effects == DragDropEffects.None ? 0 : (e.GetPosition(row).Y < row.ActualHeight / 2 ? -1 : 1));
                    e.Handled = true;
                    return;
                }
                // For file data, any effect other than None tints the row with dropBrush.
                // DragLeave and Drop restore the colour through RefreshAlbumHighlight.
                e.Effects = AlbumEffect(e, a.Folder);
                if (e.Effects != DragDropEffects.None) row.Background = dropBrush;
                e.Handled = true;
            };
            // Clears both the insert line and the drop tint when the pointer leaves the row.
            row.DragLeave += delegate { ShowAlbumInsert(row, 0); RefreshAlbumHighlight(); };
            row.Drop += delegate (object s, DragEventArgs e)
            {
                if (e.Data.GetDataPresent(AlbumDragFormat))
                {
                    Album moving = e.Data.GetData(AlbumDragFormat) as Album;
                    // Uses the same half-row split as DragOver, so the album lands where the line
                    // was shown.
                    bool before = e.GetPosition(row).Y < row.ActualHeight / 2;
                    ShowAlbumInsert(row, 0);
                    e.Handled = true;
                    if (moving == null || ReferenceEquals(moving, a)) return;
                    // Target index: before this album uses its own index, after it uses index + 1.
                    // Example: this album at index 2, dropped in the lower half, so to = 3.
                    int to = Albums.All.IndexOf(a) + (before ? 0 : 1);
                    Albums.Move(moving, to);
                    // RebuildAlbums is queued on the Dispatcher, so the rows are replaced only
                    // after this Drop handler has returned.
                    Dispatcher.BeginInvoke(new Action(RebuildAlbums));
                    return;
                }
                // The effect and the file list are read while the event data is still at hand. The
                // copy or move itself is queued to run after the drop event finishes.
                DragDropEffects effect = AlbumEffect(e, a.Folder);
                string[] files = DroppedFiles(e);
                RefreshAlbumHighlight();
                e.Handled = true;
                // A refused effect or a drop with no file list does nothing.
                if (effect == DragDropEffects.None || files == null) return;
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    DropFiles(files, a.Folder, effect == DragDropEffects.Move, L.F("'{0}' 앨범", a.Name));
                }));
            };
            return row;
        }

        // 드래그해서 놓을 자리: 놓을 위치 바로 위나 아래 줄에 선을 그어 보여줍니다.
        // where = -1 이면 위쪽, 1 이면 아래쪽, 0 이면 선을 지움.
        private void ShowAlbumInsert(Border row, int where)
        {
            // A 2 px accent border goes on the top or bottom, and the padding on that side shrinks
            // by 2 (top 2→0, bottom 3→1). This keeps the row's height the same as the plain
            // 10,2,8,3 padding, so the list does not jump while dragging.
            row.BorderBrush = UI.Accent;
            row.BorderThickness = where < 0 ? new Thickness(0, 2, 0, 0) : where > 0 ? new Thickness(0, 0, 0, 2) : new Thickness(0);
            row.Padding = where < 0 ? new Thickness(10, 0, 8, 3) : where > 0 ? new Thickness(10, 2, 8, 1) : new Thickness(10, 2, 8, 3);
        }

        private bool IsCurrentAlbum(Album a)
        {
            // The current album is the one Albums.Find returns for currentFolder, compared by
            // reference.
            return ReferenceEquals(Albums.Find(currentFolder), a);
        }

        private void RefreshAlbumHighlight()
        {
            // Recolours every row: the current album gets albumCurrent with accent text and icon,
            // and other rows get hover or transparent. The code expects each row's child to be a
            // StackPanel and each icon's child to be a Path, as MakeAlbumRow builds them.
            foreach (Border b in albumList.Children.OfType<Border>())
            {
                bool cur = IsCurrentAlbum(b.Tag as Album);
                b.Background = cur ? albumCurrent : (b.IsMouseOver ? albumHover : Brushes.Transparent);
                StackPanel sp = (StackPanel)b.Child;
                foreach (TextBlock t in sp.Children.OfType<TextBlock>())
                    t.Foreground = cur ? UI.AccentInk : UI.Ink;
                foreach (Viewbox vb in sp.Children.OfType<Viewbox>())
                    ((System.Windows.Shapes.Path)vb.Child).Stroke = cur ? UI.AccentInk : UI.Sub;
            }
        }

        private void OpenAlbum(Album a)
        {
            // If the folder exists, the album opens as normal navigation and the grid gets focus.
            // If the folder is missing, the user is asked whether to drop the album from the list.
            if (Directory.Exists(a.Folder))
            {
                Navigate(a.Folder, true, null, true);
                grid.FocusGrid();
                return;
            }
            MessageBoxResult r = Msg.Show(this, L.F("'{0}' 앨범의 폴더를 찾을 수 없습니다.\n{1}\n\n마이 앨범에서 뺄까요?", a.Name, a.Folder),
                L.T("브릭뷰"), MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (r != MessageBoxResult.Yes) return;
            // Only the list entry is removed. It is saved before the rebuild so the sidebar
            // reflects what is stored.
            Albums.All.Remove(a);
            Albums.Save();
            RebuildAlbums();
        }

        private ContextMenu BuildAlbumMenu(Album a)
        {
            ContextMenu m = new ContextMenu();
            // A small helper that adds a menu item running the given action when clicked.
            Action<string, Action> add = delegate (string text, Action act)
            {
                MenuItem mi = new MenuItem { Header = text };
                mi.Click += delegate { act(); };
                m.Items.Add(mi);
            };
            add(L.T("열기"), delegate { OpenAlbum(a); });
            add(L.T("이름 바꾸기..."), delegate
            {
                // Renaming changes only Album.Name. A cancelled or blank answer is ignored, and
                // the result is trimmed before saving.
                RenameDialog dlg = new RenameDialog(this, a.Name, true) { Title = L.T("앨범 이름 바꾸기 (폴더 이름은 그대로)") };
                if (dlg.ShowDialog() != true) return;
                if (string.IsNullOrWhiteSpace(dlg.Result)) return;
                a.Name = dlg.Result.Trim();
                Albums.Save();
                RebuildAlbums();
            });
            add(L.T("위로"), delegate { MoveAlbum(a, -1); });
            add(L.T("아래로"), delegate { MoveAlbum(a, 1); });
            m.Items.Add(new Separator());
            add(L.T("탐색기에서 열기"), delegate
            {
                // The folder is wrapped in quotes so a path with spaces reaches explorer as one
                // argument.
                try { Process.Start("explorer.exe", "\"" + a.Folder + "\""); }
                catch (Exception ex) { ShowError(ex); }
            });
            // Removes the entry from the album list only; the folder on disk is untouched.
            add(L.T("목록에서 빼기 (폴더와 사진은 그대로)"), delegate
            {
                Albums.All.Remove(a);
                Albums.Save();
                RebuildAlbums();
            });
            return m;
        }

        private void MoveAlbum(Album a, int d)
        {
            // Moves the album one place up (d = -1) or down (d = 1). An unknown album or an
            // out-of-range target does nothing. Example: album at index 0 with d = -1 gives j =
            // -1, so nothing happens.
            int i = Albums.All.IndexOf(a);
            int j = i + d;
            if (i < 0 || j < 0 || j >= Albums.All.Count) return;
            Albums.All.RemoveAt(i);
            Albums.All.Insert(j, a);
            Albums.Save();
            RebuildAlbums();
        }

        // 앨범 줄의 + 단추가 펼치는 작은 메뉴
        private void ShowAddAlbumMenu(FrameworkElement anchor)
        {
            // A menu built on the spot and opened just below the + button that was clicked.
            ContextMenu m = new ContextMenu
            {
                PlacementTarget = anchor, Placement = PlacementMode.Bottom
            };
            MenuItem make = new MenuItem { Header = L.T("새 앨범 만들기...") };
            // The sidebar is rebuilt only when CreateNew returns an album; a null return means
            // nothing was made.
            make.Click += delegate { if (Albums.CreateNew(this) != null) RebuildAlbums(); };
            MenuItem explorer = new MenuItem { Header = L.T("탐색기에서 열기") };
            explorer.Click += delegate
            {
                try
                {
                    string root = Albums.Root;
                    // The album root is created first so explorer is always given a folder that
                    // exists.
                    Directory.CreateDirectory(root);
                    Process.Start("explorer.exe", "\"" + root + "\"");
                }
                catch (Exception ex) { ShowError(ex); }
            };
            m.Items.Add(make);
            m.Items.Add(explorer);
            m.IsOpen = true;
        }

        private void SendToAlbum(Album a)
        {
            // Only selected files are sent, not folders, and they are copied (move is false). If
            // the album's folder is missing, OpenAlbum shows its remove-from-list question.
            string[] files = grid.SelectedItems.Where(i => !i.IsFolder).Select(i => i.FullPath).ToArray();
            if (files.Length == 0) return;
            if (!Directory.Exists(a.Folder)) { OpenAlbum(a); return; }
            DropFiles(files, a.Folder, false, L.F("'{0}' 앨범", a.Name));
        }

        #endregion

        #region 타임라인
        //   '타임라인 / 이 폴더 보기 / 달력 보기' 탭으로 보기를 고릅니다.
        private Border BuildTimelineRow()
        {
            // The left column holds three tabs, 112 wide. The timeline control is added last to
            // the DockPanel, so it fills the rest of the row.
            StackPanel panels = new StackPanel
            {
                Width = 112, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 6, 24)
            };
            // In folder mode, clicking this tab switches back to the pinned timeline. In pinned
            // mode, it opens the timeline menu.
            pinTab = TimelineTab("M22 12a10 10 0 1 1-20 0a10 10 0 1 1 20 0z M12 6v6l4 2", L.T("타임라인"), null, delegate
            {
                if (timelineFolderMode) { SetTimelineMode(false); return; }
                ShowTimelineMenu();
            });
            // 지금 타임라인 이름 표시 + ▾ (누르면 다른 타임라인 고르기/이름 바꾸기/새로 만들기)
            StackPanel pinBody = (StackPanel)pinTab.Child;
            // Relies on TimelineTab's layout, where child 0 is the icon and child 1 is the label.
            // The width cap and ellipsis keep long names inside the column.
            pinText = (TextBlock)pinBody.Children[1];
            pinText.MaxWidth = 58;
            pinText.TextTrimming = TextTrimming.CharacterEllipsis;
            pinBody.Children.Add(Ico.Small("M6 9l6 6 6-6", 11, new Thickness(5, 1, 0, 0), UI.Sub));
            UpdateTimelineTab();
            folderTab = TimelineTab("M22 19a2 2 0 0 1-2 2H4a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2h5l2 3h9a2 2 0 0 1 2 2z", L.T("이 폴더 보기"),
                L.T("지금 폴더와 그 아래 폴더의 사진을 모두 날짜 줄에 펼쳐 보기 (저장되지 않는 임시 보기)"), delegate
                {
                    SetTimelineMode(true);
                });
            panels.Children.Add(pinTab);
            panels.Children.Add(folderTab);
            panels.Children.Add(TimelineTab("M5 4h14a2 2 0 0 1 2 2v14a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2V6a2 2 0 0 1 2-2z M16 2v4 M8 2v4 M3 10h18",
                L.T("달력 보기"), L.T("지금 폴더의 사진을 달력으로 보기"), delegate { ShowCalendar(); }));
            DockPanel dock = new DockPanel();
            DockPanel.SetDock(panels, Dock.Left);
            dock.Children.Add(panels);
            dock.Children.Add(timeline);
            // Opens the viewer over the timeline files that still exist, starting at the clicked
            // one, matched without regard to case. If no match is found the index is -1, which
            // ShowPhotos clamps to 0.
            timeline.OpenRequested += delegate (string file)
            {
                if (!File.Exists(file))
                {
                    Msg.Show(this, L.T("사진을 찾을 수 없습니다. 옮겼거나 지운 것 같습니다.") + "\n" + file,
                        L.T("브릭뷰"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }
                List<string> files = timeline.AllFiles.Where(File.Exists).ToList();
                ShowPhotos(this, files, files.FindIndex(f => string.Equals(f, file, StringComparison.OrdinalIgnoreCase)));
                grid.FocusGrid();
            };
            timeline.LocateRequested += delegate (string file)
            {
                if (!File.Exists(file))
                {
                    Msg.Show(this, L.T("사진을 찾을 수 없습니다. 옮겼거나 지운 것 같습니다.") + "\n" + file,
                        L.T("브릭뷰"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }
                // When a real folder (not a virtual list) is shown and it holds the file, the file
                // is simply selected. Otherwise Navigate is given the file path.
                if (virtualTitle == null && string.Equals(Path.GetDirectoryName(file), currentFolder, StringComparison.OrdinalIgnoreCase))
                    grid.SelectPath(file);
                else
                    Navigate(file, true, null, true);
                grid.FocusGrid();
            };
            timeline.PeriodRequested += delegate (string label, List<string> files)
            {
                // A period with no photos only writes a status message and does not replace the
                // list.
                if (files.Count == 0) { statusInfo.Text = label + ": " + L.T("날짜 줄에 올라온 사진이 없습니다."); return; }
                ShowVirtual(L.T("타임라인") + " · " + label, files);
                grid.FocusGrid();
            };
            // 타임라인 폴더를 보고 있으면 사진이 들어오거나 빠질 때 목록도 다시 읽습니다.
            timeline.Changed += delegate
            {
                // Reloads only when the shown folder equals the timeline's folder, compared
                // without case and trailing backslashes. The Length check skips the empty folder.
                if (virtualTitle == null && currentFolder.Length > 0
                    && string.Equals(currentFolder.TrimEnd('\\'), timeline.CurrentDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                    Reload();
            };
            timelineRow = new Border
            {
                Child = dock, Height = 144, Padding = new Thickness(0, 18, 0, 0),
                BorderBrush = UI.Line, BorderThickness = new Thickness(0, 0, 0, 1),
                Background = UI.Card,
                Visibility = Settings.Current.ShowTimeline ? Visibility.Visible : Visibility.Collapsed
            };
            // The pinned tab starts highlighted, matching the starting mode where
            // timelineFolderMode is not set.
            pinTab.Background = albumCurrent;
            return timelineRow;
        }

        /// <summary>
        /// Each tab is a horizontal panel with the icon first and the label second;
        /// BuildTimelineRow reads the label at index 1.
        /// </summary>
        private static Border TimelineTab(string icon, string text, string tip, Action click)
        {
            Border b = new Border
            {
                Padding = new Thickness(8, 5, 6, 5), Margin = new Thickness(0, 1, 0, 1),
                CornerRadius = new CornerRadius(6), Cursor = Cursors.Hand,
                Background = Brushes.Transparent, ToolTip = tip
            };
            StackPanel sp = new StackPanel { Orientation = Orientation.Horizontal };
            sp.Children.Add(Ico.Small(icon, 15, new Thickness(0, 0, 7, 0), UI.Ink));
            sp.Children.Add(new TextBlock { Text = text, FontSize = 12, Foreground = UI.Ink, VerticalAlignment = VerticalAlignment.Center });
            b.Child = sp;
            b.MouseLeftButtonUp += delegate { click(); };
            return b;
        }
        private void UpdateTimelineTab()
        {
            string name = timeline.CurrentName;
            // An empty name means the default timeline, which shows the generic timeline label.
            pinText.Text = name.Length > 0 ? name : L.T("타임라인");
            pinTab.ToolTip = L.T("지금 타임라인:") + " " + timeline.CurrentTitle + "\n"
                + L.T("누르면 다른 타임라인을 고르거나 새로 만듭니다");
        }

        // 핀 탭의 작은 메뉴
        private void ShowTimelineMenu()
        {
            ContextMenu m = new ContextMenu { PlacementTarget = pinTab, Placement = PlacementMode.Bottom };
            string cur = timeline.CurrentName;
            Action<string, string> add = delegate (string title, string name)
            {
                // The entry whose name matches the current one, ignoring case, is checked. The
                // default timeline is listed with the empty name.
                MenuItem mi = new MenuItem { Header = new TextBlock { Text = title }, IsChecked = string.Equals(name, cur, StringComparison.OrdinalIgnoreCase) };
                mi.Click += delegate
                {
                    timeline.Select(name);
                    UpdateTimelineTab();
                    statusInfo.Text = L.F("'{0}' 타임라인", title);
                };
                m.Items.Add(mi);
            };
            add(TimelineStrip.DefaultName, "");
            foreach (string n in timeline.Names()) add(n, n);
            m.Items.Add(new Separator());
            MenuItem make = new MenuItem { Header = L.T("새 타임라인 만들기...") };
            make.Click += delegate
            {
                string name = AskTimelineName(L.T("새 타임라인 만들기 (예: 여행, 가족)"), "");
                if (name == null) return;
                // Create can throw; the error is shown and the tab keeps its old text.
                try { timeline.Create(name); UpdateTimelineTab(); statusInfo.Text = L.F("'{0}' 타임라인", timeline.CurrentTitle); }
                catch (Exception ex) { ShowError(ex); }
            };
            m.Items.Add(make);
            // Renaming is turned off for the default timeline, whose name is empty.
            MenuItem rename = new MenuItem { Header = L.T("이 타임라인 이름 바꾸기..."), IsEnabled = cur.Length > 0 };
            rename.Click += delegate
            {
                string name = AskTimelineName(L.T("타임라인 이름 바꾸기"), cur);
                // Nothing happens when the name is exactly unchanged. A change only in case
                // passes, because the duplicate check below skips the current name; so "trip" →
                // "Trip" is allowed.
                if (name == null || string.Equals(name, cur, StringComparison.Ordinal)) return;
                if (timeline.Names().Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase) && !string.Equals(n, cur, StringComparison.OrdinalIgnoreCase)))
                {
                    Msg.Show(this, L.T("같은 이름의 타임라인이 이미 있습니다."), L.T("브릭뷰"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }
                // After a rename, the folder tree is rebuilt and re-synced to the current folder.
                try { timeline.RenameCurrent(name); UpdateTimelineTab(); BuildTree(); SyncTree(currentFolder); }
                catch (Exception ex) { ShowError(ex); }
            };
            m.Items.Add(rename);
            // The folder is captured when the menu opens. The item is enabled only if that folder
            // exists then.
            string dir = timeline.CurrentDir;
            MenuItem folder = new MenuItem { Header = L.T("이 타임라인의 폴더 열기"),
                IsEnabled = dir.Length > 0 && Directory.Exists(dir) };
            folder.Click += delegate { Navigate(dir, true, null, true); grid.FocusGrid(); };
            m.Items.Add(folder);
            m.IsOpen = true;
        }

        // 타임라인 이름 묻기.
        private string AskTimelineName(string title, string start)
        {
            RenameDialog dlg = new RenameDialog(this, start, true) { Title = title };
            // Cancel or a blank answer returns null, which callers treat as "do nothing".
            if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(dlg.Result)) return null;
            // Trims spaces and then trailing dots. Example: " trip.. " becomes "trip". A name that
            // ends up empty, or that has any character from Path.GetInvalidFileNameChars, is
            // refused.
            string name = dlg.Result.Trim().TrimEnd('.');
            if (name.Length == 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                Msg.Show(this, L.T("이름에 쓸 수 없는 글자가 있습니다.  \\ / : * ? \" < > |"),
                    L.T("브릭뷰"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return null;
            }
            return name;
        }

        // 타임라인 줄을 보였다 숨겼다 합니다.
        private void ToggleTimeline()
        {
            // While editing, the strip stays hidden. In view mode, only the state to restore when
            // going back to the list is flipped.
            if (editMode) { statusInfo.Text = L.T("편집 화면에서는 타임라인을 숨깁니다."); return; }
            if (viewMode)
            {
                // 보기 화면에서는 목록으로 돌아갈 때 보일지만 바꿔 둡니다.
                timelineWasShown = !timelineWasShown;
                statusInfo.Text = timelineWasShown
                    ? L.T("타임라인은 목록으로 돌아가면 보입니다.")
                    : L.T("타임라인은 목록으로 돌아가면 숨겨집니다.");
                return;
            }
            // Flips the visibility, then UpdateButtons refreshes the controls that depend on it.
            timelineRow.Visibility = timelineRow.Visibility == Visibility.Visible
                ? Visibility.Collapsed : Visibility.Visible;
            UpdateButtons();
        }

        // 날짜 줄에 보여 줄 것: 타임라인, 또는 지금 폴더와 그 아래 폴더의 사진.
        private void SetTimelineMode(bool folder)
        {
            timelineFolderMode = folder;
            pinTab.Background = folder ? Brushes.Transparent : albumCurrent;
            folderTab.Background = folder ? albumCurrent : Brushes.Transparent;

            // Incrementing the token makes any earlier folder scan stale, including when switching
            // back to pinned mode.
            int token = ++timelineScanToken;
            if (!folder) { timeline.ShowFolder(null); return; }

            // The current folder's own files are shown at once; the deeper scan below may replace
            // them later.
            List<string> here = current.Where(i => !i.IsFolder).Select(i => i.FullPath).ToList();
            timeline.ShowFolder(here);                     // 일단 지금 폴더는 바로 보여 줍니다.
            // No deep scan for virtual lists, an empty folder path, or a folder that no longer
            // exists.
            if (virtualTitle != null || string.IsNullOrEmpty(currentFolder) || !Directory.Exists(currentFolder)) return;

            // The folder and the hidden-file setting are copied before Task.Run, so the worker
            // does not read window state.
            string root = currentFolder;
            bool showHidden = Settings.Current.ShowHidden;
            Task.Run(delegate
            {
                List<string> all = new List<string>(here);
                // If the current folder alone already reaches TimelineFolderMax, capped is true
                // and the loop never runs.
                bool capped = all.Count >= TimelineFolderMax;
                Queue<string> queue = new Queue<string>();
                try { foreach (string d in Directory.GetDirectories(root)) queue.Enqueue(d); } catch { }
                // A breadth-first walk: each folder's subfolders are queued behind the ones
                // already waiting.
                while (queue.Count > 0 && !capped)
                {
                    // The token is checked before each folder, so a newer mode change stops the
                    // walk within one folder.
                    if (token != timelineScanToken) return;    // 다른 폴더나 다른 보기로 넘어감 → 스스로 멈춥니다.
                    string dir = queue.Dequeue();
                    try
                    {
                        FileAttributes attr = File.GetAttributes(dir);
                        // System folders are skipped, and so are hidden ones unless ShowHidden is
                        // on. A skipped folder's subfolders are never queued. A folder that throws
                        // is skipped silently.
                        if ((attr & FileAttributes.System) != 0 || (!showHidden && (attr & FileAttributes.Hidden) != 0)) continue;
                        foreach (string f in Directory.GetFiles(dir))
                        {
                            if (!ImageLoader.IsImage(f)) continue;
                            all.Add(f);
                            // Stops adding at TimelineFolderMax and marks the result as capped for
                            // the status text.
                            if (all.Count >= TimelineFolderMax) { capped = true; break; }
                        }
                        foreach (string d in Directory.GetDirectories(dir)) queue.Enqueue(d);
                    }
                    catch { }
                }
                // If the subfolders added no photos, the quick view already shown stays as it is.
                if (all.Count == here.Count) return;           // 아래 폴더에 사진이 한 장도 없음 → 바꾸지 않음
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    // Checked again on the UI thread, because the mode or the token may have
                    // changed after the scan finished.
                    if (token != timelineScanToken || !timelineFolderMode) return;
                    timeline.ShowFolder(all);
                    statusInfo.Text = L.N(all.Count, "아래 폴더까지 사진 {0}장을 날짜 줄에 펼쳤습니다.")
                        + (capped ? " " + L.N(TimelineFolderMax, "(너무 많아서 {0}장까지만)") : "");
                }));
            });
        }

        // 고른 사진을 지금 타임라인에 올립니다.
        private void PinSelected()
        {
            // Pinning shows the strip and leaves folder mode so the pinned timeline is visible.
            // AddFiles returns how many photos were newly added.
            List<string> files = grid.SelectedItems.Where(i => !i.IsFolder).Select(i => i.FullPath).ToList();
            if (files.Count == 0) return;
            timelineRow.Visibility = Visibility.Visible;
            if (timelineFolderMode) SetTimelineMode(false);
            UpdateButtons();
            int added = timeline.AddFiles(files);
            statusInfo.Text = added > 0 ? L.N(added, "'{1}' 타임라인에 {0}장을 올렸습니다.", timeline.CurrentTitle) : L.T("새로 올린 사진이 없습니다.");
        }

        // 파일 경로로 목록 항목을 만듭니다.
        private static FileItem ItemFor(string file)
        {
            // Size and modified time are filled in when possible. If reading them fails, they keep
            // their defaults.
            FileItem fi = new FileItem { FullPath = file, Name = Path.GetFileName(file) };
            try { FileInfo info = new FileInfo(file); fi.Length = info.Length; fi.Modified = info.LastWriteTime; } catch { }
            return fi;
        }

        // 사진 목록을 보기 창으로 엽니다.
        private void ShowPhotos(Window owner, List<string> files, int start = 0)
        {
            // Files that no longer exist are dropped. The start index is clamped into range: -1
            // becomes 0, and 10 with 4 items becomes 3.
            List<FileItem> items = files.Where(File.Exists).Select(ItemFor).ToList();
            if (items.Count == 0) return;
            ViewerWindow viewer = new ViewerWindow(this, items, Math.Max(0, Math.Min(items.Count - 1, start)), false);
            viewer.Owner = owner;
            PlaceViewer(viewer);
            viewer.ShowDialog();
        }

        // 목록의 사진을 보기 창(슬라이드, 전체 화면)으로 엽니다. 닫으면 마지막 사진을 고릅니다.
        private void OpenViewerWindow(bool slideshow, bool fullscreen)
        {
            // The starting photo is the view pane's current one in view mode, otherwise the
            // selection. IndexOf gives -1 when not found, which becomes 0.
            List<FileItem> items = current.Where(i => !i.IsFolder).ToList();
            if (items.Count == 0) return;
            FileItem start = viewMode ? viewPane.Current : SelectedPhoto();
            ViewerWindow viewer = new ViewerWindow(this, items, Math.Max(0, items.IndexOf(start)), slideshow);
            viewer.Owner = this;
            viewer.StartFullscreen = fullscreen;
            PlaceViewer(viewer);
            viewer.ShowDialog();
            // After the modal viewer closes, its last photo is selected in the grid. In view mode,
            // that photo is shown again.
            FileItem last = viewer.Current;
            if (last == null) return;
            grid.SelectPath(last.FullPath);
            if (viewMode) EnterView(last);
        }

        // 보기 창을 주 창 한가운데에 놓습니다.
        private void PlaceViewer(Window v)
        {
            Rect wa = SystemParameters.WorkArea;
            // Width is at most 1200 or 95% of the work area. Height is 0.72 of the width, capped
            // at 92% of the work-area height. Example: a 1920×1040 work area gives w = 1200 and h
            // = min(864, 956.8) = 864.
            double w = Math.Min(1200, wa.Width * 0.95), h = Math.Min(Math.Round(w * 0.72), wa.Height * 0.92);
            // A maximised window centres on the work area, because its Left and Top do not
            // describe where it is drawn.
            double cx = WindowState == WindowState.Maximized ? wa.Left + wa.Width / 2 : Left + ActualWidth / 2;
            double cy = WindowState == WindowState.Maximized ? wa.Top + wa.Height / 2 : Top + ActualHeight / 2;
            v.WindowStartupLocation = WindowStartupLocation.Manual;
            // The state is set to Normal so the size and position given next take effect.
            v.WindowState = WindowState.Normal;
            v.Width = w; v.Height = h;
            // Clamping keeps the whole viewer inside the work area. Example: centre x 100, width
            // 1200, work area from 0 to 1920: left = max(0, min(720, -500)) = 0.
            v.Left = Math.Max(wa.Left, Math.Min(wa.Right - w, cx - w / 2));
            v.Top = Math.Max(wa.Top, Math.Min(wa.Bottom - h, cy - h / 2));
        }
        #endregion
    }
}
