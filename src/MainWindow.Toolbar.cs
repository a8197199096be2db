using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ImageViewer
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Buttons appear left to right in the order they are added to strip.
        /// </summary>
        Border BuildToolbar()
        {
            StackPanel strip = new StackPanel();
            strip.Orientation = Orientation.Horizontal;
            strip.HorizontalAlignment = HorizontalAlignment.Center;

            ToolButton(strip, "M5 3h14a2 2 0 0 1 2 2v14a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2z M7 7h10v8H7z", L.T("한장씩"), () => OpenViewer(null, false), false, false, true);
            ToolButton(strip, "M6 3l14 9-14 9z", L.T("슬라이드"), () => OpenViewer(null, true), false, false, true);
            editBtn = ToolButton(strip, "M17 3a2.828 2.828 0 1 1 4 4L7.5 20.5 2 22l1.5-5.5L17 3z", L.T("편집"), ShowEdit, false, false, true);
            ToolButton(strip, "M12 19l7-7 3 3-7 7-3-3z M18 13l-1.5-7.5L2 2l3.5 14.5L13 18l5-5z M2 2l7.586 7.586 M13 11a2 2 0 1 1-4 0a2 2 0 1 1 4 0z", L.T("꾸미기"), ShowDecorate, true, false, true);
            ToolButton(strip, "M4 12v8a2 2 0 0 0 2 2h12a2 2 0 0 0 2-2v-8 M16 6l-4-4-4 4 M12 2v13", L.T("공유"), () => ShowShare(false), false, false, true);

            // The zoom group is a separate panel, filled here and then added to strip as a single
            // child.
            ToolSeparator(viewTools);
            ToolButton(viewTools, "M8 3H5a2 2 0 0 0-2 2v3 M21 8V5a2 2 0 0 0-2-2h-3 M16 21h3a2 2 0 0 0 2-2v-3 M3 16v3a2 2 0 0 0 2 2h3", L.T("전체화면"), () => OpenViewerWindow(false, true), false, false, false);
            ToolButton(viewTools, "M19 11a8 8 0 1 1-16 0a8 8 0 1 1 16 0z M21 21l-4.35-4.35 M8 11h6", L.T("축소"), () => { viewPane.ZoomOut(); viewPane.FocusView(); }, false, false, false);
            ToolButton(viewTools, "M19 11a8 8 0 1 1-16 0a8 8 0 1 1 16 0z M21 21l-4.35-4.35 M8 11h6 M11 8v6", L.T("확대"), () => { viewPane.ZoomIn(); viewPane.FocusView(); }, false, false, false);
            FlatButton zoom100 = ToolButton(viewTools, "1:1", L.T("원래 크기"), () => { viewPane.ZoomActual(); viewPane.FocusView(); }, false, false, false);
            // This glyph is the text "1:1" rather than a path, so its font, size, weight and
            // height are set here.
            zoom100.Glyph.FontFamily = UI.Text;
            zoom100.Glyph.FontSize = 13;
            zoom100.Glyph.FontWeight = FontWeights.Bold;
            zoom100.Glyph.Height = 18;
            ToolButton(viewTools, "M4 4h16v16H4z M9 9h6v6H9z", L.T("화면에 맞게"), () => { viewPane.ZoomFit(); viewPane.FocusView(); }, false, false, false);
            strip.Children.Add(viewTools);

            ToolSeparator(strip);
            ToolButton(strip, "M2 4v6h6 M4.51 15a9 9 0 1 0 2.13-9.36L2 10", L.T("왼쪽으로 90° 회전"), () => RotateSelected(-90), true, false, false);
            ToolButton(strip, "M22 4v6h-6 M19.49 15a9 9 0 1 1-2.12-9.36L22 10", L.T("오른쪽으로 90° 회전"), () => RotateSelected(90), true, false, false);
            ToolButton(strip, "M11 9h9a2 2 0 0 1 2 2v9a2 2 0 0 1-2 2h-9a2 2 0 0 1-2-2v-9a2 2 0 0 1 2-2z M5 15H4a2 2 0 0 1-2-2V4a2 2 0 0 1 2-2h9a2 2 0 0 1 2 2v1", L.T("복사"), () => CopySelected(false), true, false, false);
            ToolButton(strip, "M3 6h18 M19 6v14a2 2 0 0 1-2 2H7a2 2 0 0 1-2-2V6 M8 6V4a2 2 0 0 1 2-2h4a2 2 0 0 1 2 2v2 M10 11v6 M14 11v6", L.T("삭제"), DeleteSelected, true, false, false);
            // 정렬 · 새로 고침 · 붙여넣기 · 이름 변경 은 보기·정리에서 함께 잡히는 것이라
            // 눈에 띄게 둘 이유가 없다. '더 보기' 한 곳으로 모으고 단추는 하나만 둔다.
            moreBtn = ToolButton(strip, "M5.6 12a0.6 0.6 0 1 1-1.2 0a0.6 0.6 0 1 1 1.2 0z M12.6 12a0.6 0.6 0 1 1-1.2 0a0.6 0.6 0 1 1 1.2 0z M19.6 12a0.6 0.6 0 1 1-1.2 0a0.6 0.6 0 1 1 1.2 0z",
                L.T("더 보기 (정렬, 새로 고침, 붙여넣기, 이름 변경 …)"), ShowMoreMenu, false, false, false);

            ToolSeparator(strip);
            timelineBtn = ToolButton(strip, "M22 12a10 10 0 1 1-20 0a10 10 0 1 1 20 0z M12 6v6l4 2", L.T("타임라인 보이기 / 숨기기"), ToggleTimeline, false, false, false);
            previewBtn = ToolButton(strip, "M5 3h14a2 2 0 0 1 2 2v14a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2z M15 3v18", L.T("미리보기 창 보이기 / 숨기기"), TogglePreview, false, false, false);
            listOnly.Add(timelineBtn);
            listOnly.Add(previewBtn);
            ToolButton(strip, "M7 2h10a2 2 0 0 1 2 2v16a2 2 0 0 1-2 2H7a2 2 0 0 1-2-2V4a2 2 0 0 1 2-2z M11 18h2",
                L.T("휴대폰과 사진 주고받기 (고른 사진은 휴대폰으로 보냅니다)"), ShowPhone, false, false, false);
            ToolButton(strip, "M6 9V2h12v7 M6 18H4a2 2 0 0 1-2-2v-5a2 2 0 0 1 2-2h16a2 2 0 0 1 2 2v5a2 2 0 0 1-2 2h-2 M6 14h12v8H6z",
                L.T("인쇄 (Ctrl+P)"), PrintSelected, true, false, false);
            ToolButton(strip, "M15 12a3 3 0 1 1-6 0a3 3 0 1 1 6 0z M19.4 15a1.65 1.65 0 0 0 0.33 1.82l0.06 0.06a2 2 0 0 1 0 2.83 2 2 0 0 1-2.83 0l-0.06-0.06a1.65 1.65 0 0 0-1.82-0.33 1.65 1.65 0 0 0-1 1.51V21a2 2 0 0 1-2 2 2 2 0 0 1-2-2v-0.09A1.65 1.65 0 0 0 9 19.4a1.65 1.65 0 0 0-1.82 0.33l-0.06 0.06a2 2 0 0 1-2.83 0 2 2 0 0 1 0-2.83l0.06-0.06a1.65 1.65 0 0 0 0.33-1.82 1.65 1.65 0 0 0-1.51-1H3a2 2 0 0 1-2-2 2 2 0 0 1 2-2h0.09A1.65 1.65 0 0 0 4.6 9a1.65 1.65 0 0 0-0.33-1.82l-0.06-0.06a2 2 0 0 1 0-2.83 2 2 0 0 1 2.83 0l0.06 0.06a1.65 1.65 0 0 0 1.82 0.33H9a1.65 1.65 0 0 0 1-1.51V3a2 2 0 0 1 2-2 2 2 0 0 1 2 2v0.09a1.65 1.65 0 0 0 1 1.51 1.65 1.65 0 0 0 1.82-0.33l0.06-0.06a2 2 0 0 1 2.83 0 2 2 0 0 1 0 2.83l-0.06 0.06a1.65 1.65 0 0 0-0.33 1.82V9a1.65 1.65 0 0 0 1.51 1H21a2 2 0 0 1 2 2 2 2 0 0 1-2 2h-0.09a1.65 1.65 0 0 0-1.51 1z",
                L.T("환경설정"), ShowSettings, false, false, false);

            return new Border()
            {
                Child = strip,
                Background = UI.Canvas,
                Padding = new Thickness(8, 8, 8, 8),
            };
        }

        // 숨겨 둔 도구 모음을 메뉴로 띄운다.
        void ShowMoreMenu()
        {
            // A new menu is built on every click, so the enabled states below reflect the state at
            // the moment it opens.
            ContextMenu m = new ContextMenu();
            m.PlacementTarget = moreBtn;
            m.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;

            // Selection-based items are off while busy. In edit mode they are also off unless the
            // edit pane is showing thumbnails.
            bool hasSel = grid.SelectedItems.Count > 0 && (editMode == false || editPane.ThumbsShown) && busy == false;

            Action<string, string, Action, bool> M = (text, gesture, act, enabled) =>
            {
                MenuItem it = new MenuItem();
                it.Header = text;
                it.InputGestureText = gesture;
                it.IsEnabled = enabled;
                it.Click += (o, e) => act();
                m.Items.Add(it);
            };

            // 정렬만 하위 메뉴로 펼친다
            MenuItem sort = new MenuItem();
            sort.Header = L.T("정렬");
            FillSortItems(sort.Items);
            m.Items.Add(sort);

            M(L.T("새로 고침"), "F5", Reload, true);
            m.Items.Add(new Separator());
            // Paste depends only on the clipboard holding files, not on the selection.
            M(L.T("붙여넣기"), "Ctrl+V", PasteHere, FileOps.ClipboardHasFiles());
            M(L.T("잘라내기"), "Ctrl+X", () => CopySelected(true), hasSel);
            M(L.T("이름 변경"), "F2", RenameSelected, hasSel);
            m.Items.Add(new Separator());
            M(L.T("탐색기에서 열기"), "", OpenInExplorer, true);

            m.IsOpen = true;
        }

        // 정렬 기준(FolderReader 의 번호 순서)과 방향. 고르면 지금 목록을 다시 늘어놓는다.
        void FillSortItems(ItemCollection items)
        {
            Settings s = Settings.Current;
            Action resort = () =>
            {
                // The focused item is remembered before the list is replaced, then found again by
                // path in the new order. If nothing was focused, nothing is selected.
                FileItem focus = grid.FocusItem;
                FolderReader.Sort(current, s.SortKey, s.SortDescending);
                grid.SetItems(current);
                if (focus != null) grid.SelectPath(focus.FullPath);
                SyncView();
            };
            Action<string, bool, Action> C = (text, check, act) =>
            {
                MenuItem it = new MenuItem();
                it.Header = text;
                it.IsChecked = check;
                // The setting is changed before resort runs, so FolderReader.Sort reads the newly
                // chosen key or direction.
                it.Click += (o, e) => { act(); resort(); };
                items.Add(it);
            };

            string[] keys = { L.T("이름"), L.T("수정한 날짜"), L.T("크기"), L.T("종류") };
            for (int k = 0; k < keys.Length; k++)
            {
                // The for-loop variable k is one variable shared by every closure. Without this
                // copy, every item would set SortKey to 4 (the loop's final value).
                int key = k;
                C(keys[k], s.SortKey == key, () => s.SortKey = key);
            }
            items.Add(new Separator());
            C(L.T("오름차순"), s.SortDescending == false, () => s.SortDescending = false);
            C(L.T("내림차순"), s.SortDescending, () => s.SortDescending = true);
        }

        // 정리 단추의 메뉴
        void ShowOrganizeMenu()
        {
            ContextMenu m = new ContextMenu();
            m.PlacementTarget = organizeBtn;
            m.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;

            bool free = busy == false && editMode == false && viewMode == false;
            // Folder-wide actions need a real folder: not a virtual list and not an empty path.
            // Undo needs only a free state and a previous run.
            bool here = free && virtualTitle == null && string.IsNullOrEmpty(currentFolder) == false;

            Action<string, Action, bool> M = (text, act, enabled) =>
            {
                MenuItem it = new MenuItem();
                it.Header = text;
                it.IsEnabled = enabled;
                it.Click += (o, e) => act();
                m.Items.Add(it);
            };

            M(L.T("하위 폴더까지 모두 보기"), ShowAllBelow, here);
            M(L.T("일자별 정리"), OrganizeByDate, here);
            M(L.T("한 곳에 모으기"), GatherHere, here);
            m.Items.Add(new Separator());
            M(L.T("마지막 정리 되돌리기"), UndoOrganize, free && DateOrganizer.LastRun() != null);

            m.IsOpen = true;
        }

        void UpdateSizeButtons()
        {
            // sizeBtns is filled by BuildAddressRow. Until then there is nothing to light, so this
            // returns.
            if (sizeBtns[0] == null) return;
            double v = slider.Value;
            int near;
            // The midpoints between neighbouring presets split the slider range into three bands,
            // which assumes ThumbPresets is in ascending order. A value exactly on a midpoint
            // lights the larger preset.
            if (v < (ThumbPresets[0] + ThumbPresets[1]) / 2.0) near = 0;
            else if (v < (ThumbPresets[1] + ThumbPresets[2]) / 2.0) near = 1;
            else near = 2;

            for (int i = 0; i < 3; i++)
            {
                sizeBtns[i].Lit = (i == near);
            }
        }

        Border BuildAddressRow()
        {
            DockPanel row = new DockPanel();
            row.Margin = new Thickness(6, 5, 10, 5);
            row.LastChildFill = true;

            StackPanel left = new StackPanel();
            left.Orientation = Orientation.Horizontal;

            backBtn = new FlatButton("\uE72B", null, 13, false, false);
            forwardBtn = new FlatButton("\uE72A", null, 13, false, false);
            upBtn = new FlatButton("\uE74A", null, 13, false, false);
            backBtn.ToolTip = L.T("뒤로");
            forwardBtn.ToolTip = L.T("앞으로");
            upBtn.ToolTip = L.T("위 폴더로");

            backBtn.Click += () => GoHistory(-1);
            forwardBtn.Click += () => GoHistory(1);
            upBtn.Click += GoUp;

            left.Children.Add(backBtn);
            left.Children.Add(forwardBtn);
            left.Children.Add(upBtn);
            DockPanel.SetDock(left, Dock.Left);
            row.Children.Add(left);

            // 작게·보통·크게 — 셋이 하나로 뭉친 홈 화면의 앱처럼 붙여 그린다
            // 오른쪽 가장자리의 날짜·정리·크기를 한 덩어리로 묶는다.
            StackPanel right = new StackPanel();
            right.Orientation = Orientation.Horizontal;
            right.Margin = new Thickness(8, 0, 0, 0);

            dateBtn = new FlatButton("\uE787", null, 14, false, false);
            dateBtn.ToolTip = L.T("썸네일에 날짜 보이기 / 숨기기");
            dateBtn.Click += () =>
            {
                grid.ShowDates = !grid.ShowDates;
                dateBtn.Lit = grid.ShowDates;
                // Dates are filled only when they are turned on. Turning them off just hides them.
                if (grid.ShowDates == true) FillExtras(current);
            };
            dateBtn.Margin = new Thickness(0, 0, 10, 0);
            right.Children.Add(dateBtn);

            organizeBtn = new FlatButton(
                "M20 10a1 1 0 0 0 1-1V6a1 1 0 0 0-1-1h-2.5a1 1 0 0 1-0.8-0.4l-0.9-1.2A1 1 0 0 0 15 3h-2a1 1 0 0 0-1 1v5a1 1 0 0 0 1 1z" +
                " M20 21a1 1 0 0 0 1-1v-3a1 1 0 0 0-1-1h-2.9a1 1 0 0 1-0.88-0.55l-0.42-0.85a1 1 0 0 0-0.92-0.6H13a1 1 0 0 0-1 1v5a1 1 0 0 0 1 1z" +
                " M3 5a2 2 0 0 0 2 2h3 M3 3v13a2 2 0 0 0 2 2h3",
                null, 15, false, false);
            organizeBtn.ToolTip = L.T("하위 폴더까지 모두 보기 · 일자별 정리 · 한 곳에 모으기");
            organizeBtn.Click += ShowOrganizeMenu;
            organizeBtn.Margin = new Thickness(0, 0, 10, 0);
            right.Children.Add(organizeBtn);

            string[] sizePaths =
            {
                "M4 4h16v16H4z M9.33 4v16 M14.67 4v16 M4 9.33h16 M4 14.67h16",
                "M4 4h16v16H4z M12 4v16 M4 12h16",
                "M4 4h16v16H4z",
            };
            string[] sizeTips = { L.T("작게"), L.T("보통"), L.T("크게") };
            StackPanel seg = new StackPanel();
            seg.Orientation = Orientation.Horizontal;
            right.Children.Add(new Border()
            {
                Child = seg,
                Background = UI.Card,
                CornerRadius = new CornerRadius(7),
                Padding = new Thickness(3, 1, 3, 1),
                VerticalAlignment = VerticalAlignment.Center,
            });

            for (int k = 0; k < 3; k++)
            {
                // The preset value is read into a local now for the same reason, so each button's
                // click sets its own size.
                int preset = ThumbPresets[k];
                FlatButton b = new FlatButton(sizePaths[k], null, 15, false, false);
                b.ToolTip = sizeTips[k];
                b.Click += () => { slider.Value = preset; };
                b.Margin = new Thickness(k == 0 ? 0 : 2, 0, 0, 0);
                sizeBtns[k] = b;
                seg.Children.Add(b);
            }
            // Lights the button matching the slider's current value as soon as the buttons exist.
            UpdateSizeButtons();
            DockPanel.SetDock(right, Dock.Right);
            row.Children.Add(right);

            // 가운데: 주소창 (남는 폭 전부) — 둥근 입력칸 카드
            address.BorderThickness = new Thickness(0);
            address.Background = Brushes.Transparent;
            address.KeyDown += (o, e) =>
            {
                if (e.Key == Key.Return)
                {
                    // Outer whitespace is trimmed first and then quotes, so a pasted
                    // "\"C:\Photos\" " becomes C:\Photos. Spaces inside the quotes are kept.
                    Navigate(address.Text.Trim().Trim('"'), true, null, true);
                    grid.FocusGrid();
                    e.Handled = true;
                }
                else if (e.Key == Key.Escape)
                {
                    // Escape discards the typed text and restores the current folder.
                    address.Text = currentFolder;
                    grid.FocusGrid();
                    e.Handled = true;
                }
            };

            row.Children.Add(new Border()
            {
                Child = address,
                Background = UI.Card,
                CornerRadius = new CornerRadius(7),
                Padding = new Thickness(5, 1, 5, 1),
                Margin = new Thickness(6, 0, 0, 0),
            });

            return new Border()
            {
                Child = row,
                Background = UI.Canvas,
            };
        }


        /// <summary>
        /// This menu is built once and reused. Item states are refreshed each time it opens (see
        /// the Opened handlers).
        /// </summary>
        ContextMenu BuildGridMenu()
        {
            ContextMenu m = new ContextMenu();

            // 선택이 없을 때는 흐리게 (그 뒤에 적는 M(...)들도 설정됨)
            List<MenuItem> needSel = new List<MenuItem>();

            Func<string, string, Action, bool, MenuItem> M = (text, gesture, act, sel) =>
            {
                MenuItem it = new MenuItem();
                it.Header = text;
                it.InputGestureText = gesture;
                it.Click += (o, e) => act();
                m.Items.Add(it);
                // Items passed sel = false are never greyed out by the selection check.
                if (sel) needSel.Add(it);
                return it;
            };

            M(L.T("한장씩 보기"), "Enter", () => OpenViewer(null, false), true);
            M(L.T("슬라이드"), "", () => OpenViewer(null, true), false);
            m.Items.Add(new Separator());

            M(L.T("복사"), "Ctrl+C", () => CopySelected(false), true);
            M(L.T("잘라내기"), "Ctrl+X", () => CopySelected(true), true);
            MenuItem paste = M(L.T("붙여넣기"), "Ctrl+V", PasteHere, false);
            m.Items.Add(new Separator());

            M(L.T("삭제"), "Del", DeleteSelected, true);
            M(L.T("이름 변경"), "F2", RenameSelected, true);
            m.Items.Add(new Separator());

            M(L.T("왼쪽으로 90° 회전 후 저장"), "", () => RotateSelected(-90), true);
            M(L.T("오른쪽으로 90° 회전 후 저장"), "", () => RotateSelected(90), true);
            M(L.T("타임라인에 올리기"), "", PinSelected, true);

            // 앨범으로 보내기 (마이 앨범)
            MenuItem albumMenu = new MenuItem();
            albumMenu.Header = L.T("마이 앨범으로 보내기 (복사)");
            m.Items.Add(albumMenu);
            needSel.Add(albumMenu);
            m.Opened += (o, e) =>
            {
                // The album submenu is rebuilt on every open, so albums created or removed since
                // the last open are listed.
                albumMenu.Items.Clear();
                foreach (Album a in Albums.All)
                {
                    Album target = a;
                    MenuItem it = new MenuItem();
                    it.Header = a.Name;
                    it.Click += (o2, e2) => SendToAlbum(target);
                    albumMenu.Items.Add(it);
                }
                // The separator is added only when albums exist, so "new album" is not preceded by
                // a lone separator.
                if (Albums.All.Count > 0) albumMenu.Items.Add(new Separator());
                MenuItem add = new MenuItem();
                add.Header = L.T("새 앨범 만들기...");
                add.Click += (o2, e2) =>
                {
                    Album a = Albums.CreateNew(this);
                    // A null result means no album was created, and nothing is sent.
                    if (a == null) return;
                    // The side list is rebuilt before the photos are sent, so the new album
                    // already has a row.
                    RebuildAlbums();
                    SendToAlbum(a);
                };
                albumMenu.Items.Add(add);
            };

            // 형식 바꾸기 (선택한 사진을 바꾼다)
            MenuItem convert = new MenuItem();
            convert.Header = L.T("형식 바꾸기");
            MenuItem toJpg = new MenuItem();
            toJpg.Header = L.T("JPG 로 (JFIF 는 이름만 바꿈)");
            toJpg.Click += (o, e) => ConvertSelected(".jpg");
            MenuItem toPng = new MenuItem();
            toPng.Header = L.T("PNG 로");
            toPng.Click += (o, e) => ConvertSelected(".png");
            convert.Items.Add(toJpg);
            convert.Items.Add(toPng);
            m.Items.Add(convert);
            needSel.Add(convert);

            M(L.T("공유에 담기"), "", AddToShare, true);
            M(L.T("휴대폰으로 보내기..."), "", ShowPhone, true);
            M(L.T("꾸미기 (그리기·글 넣기)..."), "", ShowDecorate, true);
            M(L.T("편집"), "", ShowEdit, false);
            M(L.T("여러 장 변환에 추가"), "", AddToEditBin, true);

            m.Items.Add(new Separator());
            M(L.T("탐색기에서 열기"), "", OpenInExplorer, false);
            M(L.T("새로 고침"), "F5", Reload, false);

            m.Opened += (o, e) =>
            {
                // Enables albumMenu and convert together with the plain items, since both were
                // added to needSel.
                bool hasSel = grid.SelectedItems.Count > 0;
                foreach (MenuItem it in needSel) it.IsEnabled = hasSel;
                paste.IsEnabled = FileOps.ClipboardHasFiles();
            };

            return m;
        }

        FrameworkElement BuildLeftPane()
        {
            FlatButton addBtn = new FlatButton("\uE710", null, 11, false, false);
            addBtn.ToolTip = L.T("앨범 추가");
            addBtn.Padding = new Thickness(6, 4, 6, 4);
            addBtn.Click += () => ShowAddAlbumMenu(addBtn);

            StackPanel top = new StackPanel();
            top.Children.Add(Look.Header(L.T("마이 앨범"), addBtn));
            albumList.Margin = new Thickness(0, 4, 0, 4);
            // 앨범 칸 높이 고정
            top.Children.Add(new ScrollViewer()
            {
                Content = albumList,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Height = 172,
                Focusable = false,
            });
            top.Children.Add(Look.Header(L.T("폴더"), null));

            DockPanel wrap = new DockPanel();
            // 폴더·앨범 목록은 흰 바탕.
            wrap.Background = Brushes.White;
            DockPanel.SetDock(top, Dock.Top);
            wrap.Children.Add(top);
            wrap.Children.Add(tree);

            tree.AllowDrop = true;
            tree.DragOver += (o, e) =>
            {
                TreeViewItem n = NodeAt(e);
                e.Effects = n == null ? DragDropEffects.None : TreeEffect(e, (string)n.Tag);
                // The highlight appears only on nodes that would accept the drop.
                SetDropNode(e.Effects == DragDropEffects.None ? null : n);
                e.Handled = true;
            };
            tree.DragLeave += (o, e) => SetDropNode(null);
            tree.Drop += (o, e) =>
            {
                TreeViewItem n = NodeAt(e);
                // The drop highlight is cleared before any early return, so it never stays lit
                // after a refused drop.
                SetDropNode(null);
                e.Handled = true;
                if (n == null) return;

                string folder = (string)n.Tag;
                DragDropEffects effect = TreeEffect(e, folder);
                string[] files = DroppedFiles(e);
                if (effect == DragDropEffects.None || files == null) return;

                // 메시지 상자가 떠 있으면 DoDragDrop 이 제대로 정리되지 않아 손잡이가 남는다.
                // 드래그가 끝난 뒤에 물어본다 — 목록에서 놓는 것과 같은 경로.
                string label = Path.GetFileName(folder);
                // The target folder, effect and file list are all worked out before deferring, so
                // the deferred call needs nothing from the event args.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    DropFiles(files, folder, effect == DragDropEffects.Move,
                        L.F("'{0}' 폴더", string.IsNullOrEmpty(label) ? folder : label));
                }));
            };

            // Albums are synced before the list is built, so the first build uses the synced set.
            Albums.SyncWithRoot();
            RebuildAlbums();
            return wrap;
        }

        // 앨범을 새로 만들었을 때 바로 보이도록
        internal void RebuildAlbumList()
        {
            RebuildAlbums();
        }

        // 앨범 목록에 갯수 붙임 ("이름 (12)") — 집계는 백그라운드에서
        void RebuildAlbums()
        {
            albumList.Children.Clear();

            // With no albums, a hint takes the list's place. The loop below then adds nothing.
            if (Albums.All.Count == 0)
            {
                albumList.Children.Add(new TextBlock()
                {
                    Text = L.T("+ 를 눌러 새 앨범을 만드세요."),
                    Foreground = UI.Sub,
                    Margin = new Thickness(12, 4, 8, 4),
                    TextWrapping = TextWrapping.Wrap,
                });
            }

            foreach (Album a in Albums.All) albumList.Children.Add(MakeAlbumRow(a));

            RefreshAlbumHighlight();
            // Hands the task a copy of Albums.All, so the background loop does not enumerate the
            // shared collection while the UI thread may change it.
            CountAlbums(new List<Album>(Albums.All));
        }

        string AlbumLabel(Album a)
        {
            int n;
            // Until counting has finished for a folder, the label is the bare name. After that it
            // becomes, for example, "Trip (12)".
            return albumCounts.TryGetValue(a.Folder, out n) ? a.Name + " (" + n + ")" : a.Name;
        }

        void CountAlbums(List<Album> which)
        {
            // With no albums, no task is started and no labels are touched.
            if (which.Count == 0) return;
            // Counting runs off the UI thread, and all results go back in one BeginInvoke at the
            // end. albumCounts and the row labels are touched only inside that callback, on the UI
            // thread.
            Task.Run(() =>
            {
                // 폴더별 개수를 배치로 모아 한 번에 전달 — 크로스 스레드 호출 폭주(앱 강제 종료) 방지
                List<KeyValuePair<string, int>> counted = new List<KeyValuePair<string, int>>();
                foreach (Album a in which)
                {
                    int n = 0;
                    try
                    {
                        // A folder that is missing or cannot be read counts as 0. The empty catch
                        // means such an album shows "(0)" rather than an error.
                        if (Directory.Exists(a.Folder)) n = Directory.EnumerateFiles(a.Folder).Count(ImageLoader.IsImage);
                    }
                    catch { }
                    counted.Add(new KeyValuePair<string, int>(a.Folder, n));
                }
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    foreach (KeyValuePair<string, int> kv in counted) albumCounts[kv.Key] = kv.Value;
                    // Only Border children are album rows. The empty-list hint is a TextBlock and
                    // is skipped, as is any row whose Tag is not an Album.
                    foreach (Border row in albumList.Children.OfType<Border>())
                    {
                        Album a = row.Tag as Album;
                        // The row's first TextBlock is taken as its label. A row without one is
                        // left as it is.
                        TextBlock t = a == null ? null : ((Panel)row.Child).Children.OfType<TextBlock>().FirstOrDefault();
                        if (t != null) t.Text = AlbumLabel(a);
                    }
                }));
            });
        }
    }
}
