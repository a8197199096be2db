/*
 * Builds the decorating window's two-row toolbar and its side palette, and switches the active
 * tool. BuildToolbar creates the buttons, tool chips, colour swatches and per-tool option panels,
 * and wires their events to handlers such as SetTool, PickColor, Undo and SaveCopy. SetTool is the
 * central switch: it records the tool, moves the chip highlight, shows the matching option panels,
 * sets hit-testing on the text and sticker layers, and refills the palette when it flips between
 * skin and sticker mode. FillPalette rebuilds the palette from nothing on each call, and its click
 * handlers call it again to redraw the selection. A shared syncing flag is raised while code
 * writes slider or combo values, so their change handlers update labels without writing back into
 * tool state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ImageViewer
{
    // 사진을 꾸미는 창 - 브러시·스티커·글상자 + 사진 틀 스킨
    internal sealed partial class DecorateWindow : Window
    {
        /// <summary>
        /// Clears both panels first so no stale cells or tabs survive a rebuild. With no palette
        /// panel it does nothing. Skin mode lists skins in two columns; otherwise it shows group
        /// tabs and the current group's stickers in three.
        /// </summary>
        private void FillPalette()
        {
            if (palette == null) return;
            paletteGrid.Children.Clear();
            paletteTabs.Children.Clear();
            // Skins have no groups, so the tab strip is collapsed in skin mode.
            paletteTabs.Visibility = paletteSkins ? Visibility.Collapsed : Visibility.Visible;
            // Lets a listener update the palette's heading for the new mode; with no subscriber
            // the call is skipped.
            if (PaletteTitleChanged != null) PaletteTitleChanged();

            if (paletteSkins)
            {
                // Reloads before listing, so the cells come from the current Skins.All on every
                // rebuild.
                Skins.Reload();
                paletteGrid.Columns = 2;
                // Builds one cell per skin; a null skin is the "none" entry. It is marked chosen
                // when it equals the current skin, so the null entry is chosen when no skin is
                // set.
                Action<Skin, string> addSkin = (Skin s, string title) =>
                {
                    bool chosen = s == skin;
                    Image img = new Image
                    {
                        Stretch = Stretch.Uniform,
                        Source = s == null ? null : s.Preview(), Margin = new Thickness(8)
                    };
                    Grid thumb = new Grid { Height = 78 };
                    // The null entry has no preview image, so a plain grey block stands in as its
                    // thumbnail.
                    if (s == null)   // 없음
                        thumb.Children.Add(new Border
                        {
                            Width = 74, Height = 54,
                            Background = UI.Brush("#B9C4CC")
                        });
                    thumb.Children.Add(img);
                    Border cell = PaletteCell(new StackPanel
                    {
                        Children =
                        {
                            thumb,
                            new TextBlock { Text = title, FontSize = 11, Foreground = UI.Ink,
                                TextTrimming = TextTrimming.CharacterEllipsis,
                                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(4, 0, 4, 6) }
                        }
                    }, title, chosen);
                    // Choosing a skin rebuilds the whole palette so the accent border moves to the
                    // new cell; Handled stops the press from reaching outer elements.
                    cell.MouseLeftButtonDown += (o, e) => { e.Handled = true; ChooseSkin(s); FillPalette(); };
                    paletteGrid.Children.Add(cell);
                };
                // The "none" entry goes first, so it sits in the top-left cell.
                addSkin(null, L.T("없음"));
                foreach (Skin s in Skins.All) addSkin(s, s.Title);
                return;
            }
            paletteGrid.Columns = 3;
            List<string> groups = Stickers.Groups;
            // Keeps the current group while it still exists; otherwise falls back to the named
            // preferred group if present, else the first group. For example, a group that vanished
            // after a reload sends the palette to the preferred group.
            if (paletteGroup == null || !groups.Contains(paletteGroup))
                paletteGroup = groups.Contains("말풍선") ? "말풍선" : groups[0];
            foreach (string gid in groups)
            {
                bool chosen = gid == paletteGroup;
                Border tab = new Border
                {
                    Child = new TextBlock { Text = Stickers.GroupLabel(gid), FontSize = 12,
                        Foreground = chosen ? Brushes.White : UI.Ink,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        TextTrimming = TextTrimming.CharacterEllipsis },
                    Background = chosen ? UI.Accent : Brushes.Transparent,
                    CornerRadius = new CornerRadius(7), Padding = new Thickness(2, 5, 2, 6),
                    Margin = new Thickness(1), Cursor = Cursors.Hand
                };
                // Only tabs that are not chosen get hover colouring, so the chosen tab keeps its
                // accent background.
                if (!chosen)
                {
                    tab.MouseEnter += (o, e) => tab.Background = UI.Hover;
                    tab.MouseLeave += (o, e) => tab.Background = Brushes.Transparent;
                }
                // Clicking a tab reloads the sticker definitions, records the group and rebuilds,
                // so the group check above runs again against the fresh list.
                tab.MouseLeftButtonDown += (o, e) =>
                {
                    e.Handled = true;
                    Stickers.Reload();
                    paletteGroup = gid;
                    FillPalette();
                };
                paletteTabs.Children.Add(tab);
            }
            // Only stickers whose Group equals the current group are shown.
            List<StickerDef> defs = Stickers.All.Where(d => d.Group == paletteGroup).ToList();
            foreach (StickerDef d in defs)
            {
                string kind = d.Id;
                // The thumbnail uses the sticker's own colour when OwnColor returns one, otherwise
                // the colour of cellInk, read as a solid brush. Hit-testing is off so clicks land
                // on the surrounding cell.
                StickerArt thumb = new StickerArt { Kind = kind, Color = Stickers.OwnColor(kind) ?? ((SolidColorBrush)cellInk).Color, Width = d.W, Height = d.H, IsHitTestVisible = false };
                Viewbox view = new Viewbox { Child = thumb, Stretch = Stretch.Uniform,
                    Margin = new Thickness(11), Height = 62 };
                // Sticker cells are never drawn as chosen; clicking one places a sticker rather
                // than changing a setting.
                Border cell = PaletteCell(view, d.Name, false);
                // Places a new sticker of this kind without rebuilding the palette.
                cell.MouseLeftButtonDown += (o, e) => { e.Handled = true; PlaceNewSticker(kind); };
                paletteGrid.Children.Add(cell);
            }
            // Only the sticker branch reaches here, so this placeholder appears when the current
            // group has no stickers.
            if (paletteGrid.Children.Count == 0)
                paletteGrid.Children.Add(new TextBlock { Text = L.T("아직 없습니다."), Foreground = UI.Sub, Margin = new Thickness(8) });
        }

        /// <summary>
        /// The border is 2 pixels thick in both states and only its colour changes, so a chosen
        /// cell is the same size as the others. Hover swaps the background and leaving restores
        /// cellBrush.
        /// </summary>
        private static Border PaletteCell(UIElement child, string tip, bool chosen)
        {
            Border cell = new Border
            {
                Child = child,
                Background = cellBrush, CornerRadius = new CornerRadius(9),
                Margin = new Thickness(3), Cursor = Cursors.Hand, ToolTip = tip,
                BorderThickness = new Thickness(2),
                BorderBrush = chosen ? UI.Accent : Brushes.Transparent
            };
            cell.MouseEnter += (o, e) => cell.Background = cellHover;
            cell.MouseLeave += (o, e) => cell.Background = cellBrush;
            return cell;
        }

        // 꾸미는 중에 화면을 넘기기 전: 바뀐 게 있으면 저장 할지 물은 결과로 넘어가게 할지 정한다
        public bool ConfirmLeave()
        {
            // With nothing changed, leaving goes ahead without any dialog.
            if (!dirty) return true;
            MessageBoxResult r = Msg.Show(Dlg, L.T("꾸민 내용을 저장할까요?"),
                L.T("꾸미기"), MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (r == MessageBoxResult.Cancel) return false;
            // Yes lets the caller move on only when SaveCopy reports success; a failed save keeps
            // the user here, like Cancel.
            if (r == MessageBoxResult.Yes && !SaveCopy(null)) return false;
            return true;   // 아니요 - 안 저장하고 넘어감
        }

        // 앱을 끌 때 - 다시 묻지 않고 창을 닫는다
        public void Shutdown()
        {
            // Any open popup menu is closed before the window goes.
            CloseMenu();
            // The flag must be set before Close, because Close raises the window's closing events
            // at once.
            closingConfirmed = true;    // 이미 물었으니 검사하지 않게
            Close();
        }

        public bool Dirty { get { return dirty; } }   // 꾸미다 만 게 있는지 - 앱을 끌 때 확인하는 데 쓴다

        // ================= 꾸미기 창 UI =================
        private static TextBlock Label(string text)
        {
            // The right margin keeps each label apart from the control that follows it.
            return new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0) };
        }

        private static Border Sep()
        {
            // A one-pixel vertical rule; the top and bottom margins keep it shorter than the row.
            return new Border { Width = 1, Background = UI.Line, Margin = new Thickness(4, 9, 4, 9) };
        }

        // 윗줄은 도구(브러시 - 스킨 - 색 - 스포이드)와 저장·닫기,
        // 아래줄은 되돌리기 - 다시 - 모두 지우기 + 고른 도구의 옵션
        private Border BuildToolbar()
        {
            // With LastChildFill off, the tool row added last keeps its own width instead of
            // stretching; the right-hand group is docked to the right.
            DockPanel top = new DockPanel { LastChildFill = false };
            StackPanel right = new StackPanel { Orientation = Orientation.Horizontal };
            // Undo and redo are kept in fields, unlike the clear button; all three are created
            // here but placed in the lower row further down.
            undoBtn = new FlatButton("\uE7A7", null, 16, false, false)      // 굽은 왼쪽 화살표
                { ToolTip = L.T("되돌리기 (Ctrl+Z)"), Padding = new Thickness(9, 8, 9, 8), CornerRadius = new CornerRadius(8) };
            redoBtn = new FlatButton("\uE7A6", null, 16, false, false)      // 굽은 오른쪽 화살표
                { ToolTip = L.T("다시 실행 (Ctrl+Y)"), Padding = new Thickness(9, 8, 9, 8), CornerRadius = new CornerRadius(8) };
            FlatButton clearBtn = new FlatButton("\uE74D", null, 16, false, false)
                { ToolTip = L.T("모두 지우기"), Padding = new Thickness(9, 8, 9, 8), CornerRadius = new CornerRadius(8) };
            FlatButton saveBtn = new FlatButton("\uE74E", L.T("저장"), 16, false, true);
            FlatButton albumBtn = new FlatButton("\uE734", L.T("마이 앨범에 저장"), 16, false, true);
            // The album button passes itself so the menu can be placed against it.
            albumBtn.Click += () => ShowAlbumMenu(albumBtn);
            foreach (FlatButton sb in new[] { saveBtn, albumBtn })
                sb.Padding = new Thickness(8, 7, 9, 7);
            FlatButton closeBtn = new FlatButton("\uE8BB", L.T("닫기"), 13, false, true);
            undoBtn.Click += () => Undo();
            redoBtn.Click += () => Redo();
            clearBtn.Click += () => ClearAll();
            saveBtn.Click += () => SaveCopy(null);
            // The event is copied to a local before the null check, so the delegate tested is the
            // one invoked.
            closeBtn.Click += () => { if (embeddedIn == null) Close(); else { Action bg = CloseRequested; if (bg != null) bg.Invoke(); } };   // 단독 창이면 닫고, 전면이면 배경으로 내린다
            // Applies the padding and centring used by the three lower-row buttons.
            foreach (FlatButton fb in new[] { undoBtn, redoBtn, clearBtn })
            {
                fb.Padding = new Thickness(7, 6, 7, 6);
                fb.VerticalAlignment = VerticalAlignment.Center;
            }
            right.Children.Add(saveBtn);
            right.Children.Add(albumBtn);
            right.Children.Add(closeBtn);
            DockPanel.SetDock(right, Dock.Right);
            top.Children.Add(right);

            // Holds, left to right, the drawing tools, the skin chip, the current colour and
            // swatches, then the dropper.
            StackPanel toolBar = new StackPanel { Orientation = Orientation.Horizontal };
            string[] glyphs =
            {
                "M17.59 1.32L22.68 6.41L12.07 17.02L5.99 20.13L3.87 18.01L6.98 11.93z M14.76 4.15L19.85 9.24 M6.98 11.93L12.07 17.02",
                "M16.6 2.45L21.55 7.4L12 16.95L8.61 17.8L6.63 19.78A1.7 1.7 0 0 1 4.22 17.37L6.2 15.39L7.05 12z M7.05 12l4.95 4.95 M6.2 15.39l2.41 2.41",
                "M9 11l-6 6v3h9l3-3 M22 12l-4.6 4.6a2 2 0 0 1-2.8 0l-5.2-5.2a2 2 0 0 1 0-2.8L14 4",
                "M7 21l-4.3-4.3a2.4 2.4 0 0 1 0-3.4l9.6-9.6a2.4 2.4 0 0 1 3.4 0l5.6 5.6a2.4 2.4 0 0 1 0 3.4L13 21 M22 21H7 M5 11l9 9",
                "M4 7V4h16v3 M9 20h6 M12 4v16",
                "M12 2l3.09 6.26L22 9.27l-5 4.87 1.18 6.88L12 17.77l-6.18 3.25L7 14.14 2 9.27l6.91-1.01L12 2z"
            };
            string[] names =
            {
                L.T("색연필"), L.T("사인펜"), L.T("형광펜"), L.T("지우개"), L.T("글상자"), L.T("장식")
            };
            // Chip index equals tool number: the handler passes i to SetTool, and SetTool
            // highlights chips[i] when i equals the tool, so the tool constants for these six must
            // follow this order.
            for (int i = 0; i < 6; i++)
            {
                // The loop variable is shared by every pass of a for loop, so without this copy
                // every handler would see its final value of 6.
                int idx = i;
                chips[i] = new ToolChip(glyphs[i], names[i]);
                chips[i].Click += () => SetTool(idx);
                toolBar.Children.Add(chips[i]);
                // The bucket and line chips are inserted after the third chip, so on screen they
                // sit inside the row, but they are separate fields with their own tool numbers
                // rather than entries in chips.
                if (i == 2)   // 형광펜 다음에 페인트통과 선 긋기를 끼운다
                {
                    bucketChip = new ToolChip("M5 11l8-8 8.6 8.6a2 2 0 0 1 0 2.8l-5.2 5.2c-0.8 0.8-2 0.8-2.8 0L5 11z M19 2l-5 5 M22 13h-15 M2 20a2 2 0 1 0 4 0c0-1.6-1.7-2.4-2-4-0.3 1.6-2 2.4-2 4z", L.T("페인트통"));
                    bucketChip.Click += () => SetTool(Bucket);
                    toolBar.Children.Add(bucketChip);
                    lineChip = new ToolChip("M3 21L10 14 M13.5 10.5L14.5 9.5 M17.5 6.5L18.5 5.5 M21 3L21 3", L.T("선 긋기"));
                    lineChip.Click += () => SetTool(LineTool);
                    toolBar.Children.Add(lineChip);
                }
            }
            toolBar.Children.Add(Sep());
            frameChip = new ToolChip("\uE91B", L.T("스킨"));
            frameChip.Click += () => SetTool(FrameTool);
            toolBar.Children.Add(frameChip);

            toolBar.Children.Add(Sep());

            // The fixed width makes the swatches wrap onto several rows.
            WrapPanel swatches = new WrapPanel { Width = 308, VerticalAlignment = VerticalAlignment.Center };
            foreach (string code in Palette)
            {
                // The handler reads the colour from the sender's Tag, so it relies on Swatch
                // having stored a Color there.
                Border sw = Swatch(C(code));
                sw.MouseLeftButtonDown += (o, e) =>
                {
                    PickColor((Color)((Border)o).Tag);
                    e.Handled = true;
                };
                swatches.Children.Add(sw);
            }
            // 다른 색 - 빈 견본에 +를 얹는다
            Border moreBtn = Swatch(null);
            moreBtn.ToolTip = L.T("다른 색 고르기");
            ((Border)moreBtn.Child).Child = new TextBlock
            {
                Text = "+", FontSize = 17, Foreground = UI.Ink,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(-4, -7, -4, -4)
            };
            // Opens the custom colour chooser instead of picking a fixed colour.
            moreBtn.MouseLeftButtonDown += (o, e) => { e.Handled = true; PickCustomColor(); };
            swatches.Children.Add(moreBtn);

            // currentBox is a field created elsewhere; here it is only placed before the swatches.
            toolBar.Children.Add(currentBox);   // 현재 색 - 견본 왼쪽에 따로 보인다
            toolBar.Children.Add(swatches);
            dropperChip = new ToolChip("M2 22l1-1h3l9-9 M3 21v-3l9-9 M15 6l3.4-3.4a2.1 2.1 0 1 1 3 3L18 9l0.4 0.4a2.1 2.1 0 1 1-3 3l-3.8-3.8a2.1 2.1 0 1 1 3-3l0.4 0.4z", L.T("스포이드"));
            dropperChip.Click += () => SetTool(Dropper);
            toolBar.Children.Add(dropperChip);   // 색 바로 옆 - 고르고 바로 그려 보는 순서대로 붙인다

            // 브러시 옵션 - 선굵기 / 선다듬기
            penOptions.Children.Add(Label(L.T("선굵기")));
            // The sliders and value texts are fields; this only arranges them in the option panel.
            penOptions.Children.Add(widthSlider);
            penOptions.Children.Add(widthText);
            smoothGroup.Children.Add(new Border { Width = 14 });
            smoothGroup.Children.Add(Label(L.T("선다듬기")));
            smoothGroup.Children.Add(smoothSlider);
            smoothGroup.Children.Add(smoothText);
            penOptions.Children.Add(smoothGroup);   // 선굵기 + 선다듬기
            // 선 긋기 옵션 - 선의 모양(실선 / 점선) + 그리기 방식(직선 / 자유롭게)
            lineOptions.Children.Add(Label(L.T("모양")));
            string[] shapes = { L.T("실선"), L.T("점선 (동그라미)"), L.T("점선 (막대)") };
            // Each pill's index becomes the lineKind value, matching the order of the shapes
            // array.
            for (int i = 0; i < 3; i++)
            {
                int idx = i;
                RadioButton rb = LinePill(LineSample(i), shapes[i]);
                // The syncing check stops the handler from running while SyncLineOptions sets the
                // pills from code; a user click stores the kind and then re-syncs the pills.
                rb.Checked += (o, e) => { if (syncing) return; lineKind = idx; SyncLineOptions(); };
                lineKindPills.Add(rb);
                lineOptions.Children.Add(rb);
            }
            lineDrawGroup.Children.Add(new Border { Width = 14 });
            lineDrawGroup.Children.Add(Label(L.T("그리기")));
            string[] ways = { L.T("직선"), L.T("자유롭게") };
            for (int i = 0; i < 2; i++)
            {
                int idx = i;
                RadioButton rb = LinePill(new TextBlock { Text = ways[i], FontSize = 12, Margin = new Thickness(2, 0, 2, 1) }, null);
                // lineFree is true only for the second pill; the first means straight lines.
                rb.Checked += (o, e) => { if (syncing) return; lineFree = (idx == 1); SyncLineOptions(); };
                lineDrawPills.Add(rb);
                lineDrawGroup.Children.Add(rb);
            }
            lineOptions.Children.Add(lineDrawGroup);
            lineOptions.Children.Add(new Border { Width = 14 });
            // The number beside the slider always updates. The width is stored per tool only for a
            // user change while a pen tool is active, so a pencil and a highlighter each keep
            // their own width, which SetTool restores.
            widthSlider.ValueChanged += (o, e) =>
            {
                widthText.Text = ((int)Math.Round(widthSlider.Value)).ToString();
                if (!syncing && IsPen(tool)) widths[tool] = Math.Round(widthSlider.Value);
            };
            smoothSlider.ValueChanged += (o, e) =>
            {
                int v = (int)Math.Round(smoothSlider.Value);
                // The rounded slider value picks a label; for example 2.6 rounds to 3 and shows
                // the fourth word, the same label set after setup.
                string[] word = { L.T("끔"), L.T("아주 약하게"), L.T("약하게"), L.T("보통"), L.T("강하게"), L.T("아주 강하게") };
                smoothText.Text = word[v];
                // smooth is one shared field, so unlike width it is the same for every pen.
                if (!syncing) smooth = v;
            };

            // 글상자 옵션 - 글꼴 / 크기 / 굵게
            textOptions.Children.Add(Label(L.T("글꼴")));
            textOptions.Children.Add(fontBox);
            textOptions.Children.Add(new Border { Width = 14 });
            textOptions.Children.Add(Label(L.T("크기")));
            textOptions.Children.Add(sizeSlider);
            textOptions.Children.Add(sizeText);
            textOptions.Children.Add(boldBox);   // 굵게

            // 눌러 고른 글 상자 지우기
            FlatButton deleteBtn = new FlatButton("M3 6h18 M19 6v14a2 2 0 0 1-2 2H7a2 2 0 0 1-2-2V6 M8 6V4a2 2 0 0 1 2-2h4a2 2 0 0 1 2 2v2 M10 11v6 M14 11v6", L.T("지우기"),
                15, false, true)
            {
                Padding = new Thickness(7, 3, 8, 3),
                Margin = new Thickness(10, 0, 0, 0),
                ToolTip = L.T("고른 글상자를 지웁니다"),
                VerticalAlignment = VerticalAlignment.Center
            };
            // 지우기 안에서 아이콘과 글씨 사이도 줄인다
            if (deleteBtn.Label != null)
            {
                deleteBtn.Label.FontSize = 12;
                deleteBtn.Label.Margin = new Thickness(5, 0, 0, 1);
            }
            deleteBtn.Click += () => { if (selectedText != null) DeleteText(selectedText); else SetStatus(L.T("지울 글상자를 먼저 눌러 고르세요.")); };
            textOptions.Children.Add(deleteBtn);
            // Changes the font for new text boxes and for the selected one, marking the work as
            // changed. fonts and the box's items share one order, so SelectedIndex indexes fonts
            // directly; -1 means no selection and is ignored.
            fontBox.SelectionChanged += (o, e) =>
            {
                if (syncing || fontBox.SelectedIndex < 0) return;
                textFont = fonts[fontBox.SelectedIndex];
                if (selectedText != null) { selectedText.Edit.FontFamily = textFont; dirty = true; }
            };
            sizeSlider.ValueChanged += (o, e) =>
            {
                sizeText.Text = ((int)Math.Round(sizeSlider.Value)).ToString();
                if (syncing) return;
                textSize = Math.Round(sizeSlider.Value);
                // The slider value is kept in textSize, and the box's actual font size is that
                // value times unit.
                if (selectedText != null) { selectedText.Edit.FontSize = textSize * unit; dirty = true; }
            };
            // One handler serves check and uncheck; comparing IsChecked with true treats an unset
            // value as not bold.
            RoutedEventHandler applyBold = (o, e) =>
            {
                if (syncing) return;
                textBold = boldBox.IsChecked == true;
                if (selectedText != null)
                {
                    selectedText.Edit.FontWeight = textBold ? FontWeights.Bold : FontWeights.Normal;
                    dirty = true;
                }
            };
            boldBox.Checked += applyBold;
            boldBox.Unchecked += applyBold;

            top.Children.Add(toolBar);

            BuildStickerMenus();

            frameOptions.Children.Add(Label(L.T("스킨")));
            // The skin menu is passed to ShowMenu as a method rather than as an already built
            // menu.
            skinBtn = PullButton(skinName, 120);
            skinBtn.MouseLeftButtonDown += (o, e) =>
            {
                e.Handled = true;
                ShowMenu(skinBtn, BuildSkinMenu);
            };
            frameOptions.Children.Add(skinBtn);
            frameOptions.Children.Add(skinHint);

            // 아래줄 - 되돌리기·다시 실행·모두 지우기 옆에 고른 도구의 옵션이 붙는다
            StackPanel subRow = new StackPanel { Orientation = Orientation.Horizontal, Height = 30 };
            subRow.Children.Add(undoBtn);
            subRow.Children.Add(redoBtn);
            subRow.Children.Add(clearBtn);
            subRow.Children.Add(new Border { Width = 1, Background = UI.Line, Margin = new Thickness(8, 6, 12, 6) });
            subRow.Children.Add(stickerOptions);
            subRow.Children.Add(lineOptions);
            subRow.Children.Add(penOptions);
            subRow.Children.Add(textOptions);
            // 지우개 옵션
            eraserOptions.Children.Add(Label(L.T("굵기")));
            eraserOptions.Children.Add(eraserSlider);
            eraserOptions.Children.Add(eraserText);
            eraserOptions.Children.Add(new Border { Width = 14 });
            eraserOptions.Children.Add(eraserHint);
            eraserSlider.ValueChanged += (o, e) =>
            {
                // The eraser size has no syncing check and is a single value, not stored per tool.
                eraserSize = Math.Round(eraserSlider.Value);
                eraserText.Text = ((int)eraserSize).ToString();
            };
            subRow.Children.Add(eraserOptions);
            subRow.Children.Add(frameOptions);
            subRow.Children.Add(dropperHint);   // 스포이드 설명
            subRow.Children.Add(bucketHint);    // 페인트통 설명
            Border sub = new Border { Child = subRow, Padding = new Thickness(12, 2, 14, 4) };

            // Initial values are written with syncing raised, so the handlers refresh the labels
            // without changing smooth or textSize.
            syncing = true;
            smoothSlider.Value = smooth;
            sizeSlider.Value = textSize;   // 글상자 크기 - 처음 고르기 전에도 보이도록 여기서 맞춘다
            syncing = false;
            smoothText.Text = L.T("보통");

            StackPanel pane = new StackPanel();
            // Only the top row is wrapped in a card; the lower row sits on the plain canvas
            // background.
            pane.Children.Add(Look.Card(top, new Thickness(8, 6, 8, 2), new Thickness(5, 4, 5, 4)));
            pane.Children.Add(sub);
            return new Border { Child = pane, Background = UI.Canvas };
        }

        /// <summary>
        /// Prefers the Korean family name, then the English one, and falls back to the font's
        /// Source string.
        /// </summary>
        private static string FontName(FontFamily f)
        {
            string name;
            if (f.FamilyNames.TryGetValue(System.Windows.Markup.XmlLanguage.GetLanguage("ko-kr"), out name))
                return name;
            if (f.FamilyNames.TryGetValue(System.Windows.Markup.XmlLanguage.GetLanguage("en-us"), out name))
                return name;
            return f.Source;
        }

        /// <summary>
        /// Fonts whose name lookup throws are skipped by the empty catch instead of stopping the
        /// load.
        /// </summary>
        private void LoadFonts()
        {
            List<KeyValuePair<string, FontFamily>> list = new List<KeyValuePair<string, FontFamily>>();
            foreach (FontFamily f in Fonts.SystemFontFamilies)
            {
                try { list.Add(new KeyValuePair<string, FontFamily>(FontName(f), f)); } catch { }
            }
            // 한글 이름순으로
            list.Sort((a, b) => string.Compare(a.Key, b.Key, StringComparison.CurrentCultureIgnoreCase));
            // fonts and the box's items are filled in the same order, so one index refers to the
            // same font in both.
            foreach (KeyValuePair<string, FontFamily> kv in list)
            {
                fonts.Add(kv.Value);
                fontBox.Items.Add(kv.Key);
            }
            // 기본 글꼴은 HandFonts 순서대로 처음 찾은 것
            int pick = -1;
            // HandFonts is tried in order, matching either the shown name or Source without regard
            // to case; the first match wins.
            foreach (string want in HandFonts)
            {
                pick = list.FindIndex(kv => string.Equals(kv.Key, want, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(kv.Value.Source, want, StringComparison.OrdinalIgnoreCase));
                if (pick >= 0) break;
            }
            // With no preferred font found, the first font is used. With no fonts at all, pick
            // stays -1, the box has no selection and UI.Text is used.
            if (pick < 0 && fonts.Count > 0) pick = 0;
            textFont = pick >= 0 ? fonts[pick] : UI.Text;
            // syncing keeps this selection from running the change handler, which would otherwise
            // act on a selected text box.
            syncing = true;
            fontBox.SelectedIndex = pick;
            syncing = false;
        }

        private void SelectFontInBox(FontFamily f)
        {
            // Matches by Source without regard to case; with no match the box is left as it was.
            // It does not raise syncing itself, so the box's change handler runs unless the caller
            // has raised it.
            int idx = fonts.FindIndex(x => string.Equals(x.Source, f.Source, StringComparison.OrdinalIgnoreCase));
            if (idx >= 0) fontBox.SelectedIndex = idx;
        }

        /// <summary>
        /// Every tool numbered up to the highlighter counts as a pen here, as do the line, text,
        /// sticker and bucket tools.
        /// </summary>
        private static bool HasColor(int t) { return t <= Highlighter || t == LineTool || t == TextTool || t == StickerTool || t == Bucket; }   // 색을 쓰는 도구

        private static bool IsPen(int t) { return t <= Highlighter || t == LineTool; }          // 굵기·선다듬기를 따로 갖는 브러시 - 선 긋기도 같은 굵기를 쓴다

        /// <summary>
        /// Sets all tool-dependent UI state in one place, so each tool switch should go through
        /// here.
        /// </summary>
        private void SetTool(int t)
        {
            CloseMenu();
            tool = t;
            // Only colour-using tools are remembered in backTool; the dropper, eraser and skin
            // tool leave it unchanged.
            if (HasColor(t)) backTool = t;   // 색을 고르는 도구를 기억해 둔다
            // Only the chip whose index equals t is highlighted; tools outside the six chips
            // highlight none of them.
            for (int i = 0; i < chips.Length; i++) chips[i].Selected = (i == t);
            frameChip.Selected = (t == FrameTool);
            dropperChip.Selected = (t == Dropper);
            bucketChip.Selected = (t == Bucket);
            bucketHint.Visibility = (t == Bucket) ? Visibility.Visible : Visibility.Collapsed;
            // LineTool counts as a pen, so choosing it also shows the width and smoothing options.
            penOptions.Visibility = IsPen(t) ? Visibility.Visible : Visibility.Collapsed;          // 선굵기 (브러시들)
            lineOptions.Visibility = t == LineTool ? Visibility.Visible : Visibility.Collapsed;    // 선 긋기 옵션
            lineChip.Selected = t == LineTool;
            SyncLineOptions();
            textOptions.Visibility = t == TextTool ? Visibility.Visible : Visibility.Collapsed;    // 글상자 옵션
            eraserOptions.Visibility = t == Eraser ? Visibility.Visible : Visibility.Collapsed;     // 지우개 옵션
            // The eraser ring is hidden whenever another tool is chosen.
            if (t != Eraser) eraserRing.Visibility = Visibility.Collapsed;
            stickerOptions.Visibility = t == StickerTool ? Visibility.Visible : Visibility.Collapsed;
            frameOptions.Visibility = t == FrameTool ? Visibility.Visible : Visibility.Collapsed;
            dropperHint.Visibility = t == Dropper ? Visibility.Visible : Visibility.Collapsed;
            // 글상자 / 장식을 고를 때만 항목이 집히게 - 다른 도구로는 길을 막지 않는다
            textLayer.IsHitTestVisible = (t == TextTool || t == StickerTool);
            // 페인트통일 때도 장식이 눌리게 한다
            stickerLayer.IsHitTestVisible = textLayer.IsHitTestVisible || t == Bucket;
            // 페인트통일 때는 장식에 옮기기 커서를 두지 않는다
            foreach (StickerItem si in stickers) si.Art.Cursor = (t == Bucket) ? null : Cursors.SizeAll;
            // The palette is rebuilt only when its mode actually flips between skins and stickers,
            // and only if a palette exists.
            if (palette != null && paletteSkins != (t == FrameTool))
            {
                paletteSkins = (t == FrameTool);
                FillPalette();
            }
            // Switching away from the text or sticker tool drops that selection, so the option
            // panels no longer act on it.
            if (t != TextTool) DeselectText();
            if (t != StickerTool) DeselectSticker();
            // Restores the width stored for this pen with syncing raised, so the slider handler
            // updates the number but does not write it back. For example, switching to the
            // highlighter puts its own stored width back on the slider.
            if (IsPen(t)) { syncing = true; widthSlider.Value = widths[t]; syncing = false; }
            // The palette and cursor are refreshed last, after all tool state has been set.
            RefreshPalette();
            SetCursor();
        }
    }
}
