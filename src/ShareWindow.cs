/*
 * Collects image files as thumbnail tiles and hands them to other programs through the clipboard
 * or by dragging them out, either as the originals or as JPG copies shrunk to a chosen long-side
 * size. Tiles arrive through the public Add or by dropping files and folders, which ExpandFolders
 * flattens into image files. Copy shrinks files on a background STA thread and returns to the UI
 * thread through the Dispatcher for progress and the clipboard write. The busy flag is set during
 * that work; while it is set, the buttons are disabled and drops are refused. Shrunk copies are
 * remembered in prepared, and usedTempNames keeps same-named sources from overwriting each other's
 * copies.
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

namespace ImageViewer
{
    /// <summary>
    /// 이메일·메신저에 보낼 사진을 모아 두고, 크기를 줄여 클립보드로 내보냅니다.
    ///
    /// 인터넷으로 보낼 때는 JPG로 줄여서 보내는 편이 속도·비용 면에서 낫지만, 원본 그대로
    /// 보내고 싶을 수도 있으니 고를 수 있게 했습니다. 줄인 사본은 잠시 담아 두는 폴더에만
    /// 두고, 원본은 건드리지 않습니다.
    /// </summary>
    internal sealed class ShareWindow : Window
    {
        /// <summary>
        /// Shrunk copies go under this folder as TempDir/&lt;size&gt;/name.jpg, or
        /// TempDir/&lt;size&gt;/&lt;n&gt;/name.jpg when the name is already taken.
        /// </summary>
        public static string TempDir => Path.Combine(Path.GetTempPath(), "ImageViewerShare");

        // 긴 쪽 픽셀 수.
        static readonly int[] Sizes = { 1024, 1600, 2048, 3000 };

        /// <summary>
        /// Extended selection allows multi-select. Every item is a ListBoxItem whose Tag holds the
        /// full path, which Paths reads back.
        /// </summary>
        readonly ListBox list = new ListBox
        {
            SelectionMode = SelectionMode.Extended,
            BorderThickness = new Thickness(0, 1, 0, 1), BorderBrush = UI.Brush("#D5D5D5"),
        };
        readonly TextBlock status = new TextBlock
        {
            Margin = new Thickness(10, 6, 10, 8), Foreground = UI.Brush("#444444"),
            TextWrapping = TextWrapping.Wrap,
        };
        /// <summary>
        /// Sits over the list in the same Grid. Because it is not hit-testable, clicks and drops
        /// reach the list underneath. UpdateStatus shows it only while the list is empty.
        /// </summary>
        readonly TextBlock hint = new TextBlock
        {
            Text = L.T("사진을 우클릭해서 '공유에 담기'를 누르거나\n썸네일에서 사진을 끌어다 여기에 놓습니다."),
            TextAlignment = TextAlignment.Center, LineHeight = 20,
            Foreground = UI.Brush("#999999"),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };

        /// <summary>
        /// Checked by default, so Copy and drag-out send originals until the user picks the reduced
        /// option.
        /// </summary>
        readonly RadioButton original = new RadioButton
        {
            Content = L.T("원본 그대로"), IsChecked = true,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0),
        };
        readonly RadioButton reduced = new RadioButton
        {
            Content = L.T("줄여서"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0),
        };
        /// <summary>
        /// The selected index maps straight into Sizes through TargetSize.
        /// </summary>
        readonly ComboBox sizeBox = new ComboBox { Width = 110, VerticalAlignment = VerticalAlignment.Center };

        readonly Button copyButton = new Button
        {
            Content = L.T("복사"), Width = 96, Height = 30, FontWeight = FontWeights.Bold,
            Style = Look.Action(true), Margin = new Thickness(0, 0, 6, 0),
        };
        readonly Button removeButton = new Button
        {
            Content = L.T("선택 빼기"), Width = 80, Height = 30, Style = Look.Action(false), Margin = new Thickness(0, 0, 6, 0),
        };
        readonly Button clearButton = new Button
        {
            Content = L.T("비우기"), Width = 70, Height = 30, Style = Look.Action(false),
        };

        /// <summary>
        /// Set by Copy before the worker starts and cleared in the worker's final UI-thread
        /// callback.
        /// </summary>
        bool busy;
        /// <summary>src + 크기 → 줄여서 저장해 둔 파일. 원본이 바뀌면 시각이 달라져 다시 씁니다.</summary>
        readonly Dictionary<string, string> prepared = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// 보낼 파일 이름의 충돌을 막기 위해 임시 폴더에서 이미 사용 중인 경로 모음.
        /// </summary>
        readonly HashSet<string> usedTempNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public ShareWindow(Window owner)
        {
            Topmost = true; Title = L.T("브릭뷰 공유");
            FontFamily = UI.Text; FontSize = 12;
            Width = 560; Height = 400; MinWidth = 420; MinHeight = 260;
            ShowInTaskbar = true;
            WindowStartupLocation = WindowStartupLocation.Manual;
            Background = UI.Brush("#F0F0F0");

            // SelectedIndex is set before the SelectionChanged handler is attached, so the default
            // 1600px choice does not switch the window into reduced mode. Any later pick of a size
            // does switch it.
            foreach (int n in Sizes) sizeBox.Items.Add(L.F("긴 쪽 {0}px", n));
            sizeBox.SelectedIndex = 1;
            sizeBox.SelectionChanged += (o, e) => reduced.IsChecked = true;

            // A WrapPanel with horizontal scrolling disabled makes the tiles wrap into rows at the
            // window width instead of running off to the right.
            list.ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(WrapPanel)));
            ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
            list.Background = Brushes.White;

            var root = new DockPanel();

            var options = new StackPanel { Orientation = Orientation.Horizontal };
            options.Children.Add(new TextBlock
            {
                Text = L.T("보낼 크기"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0),
            });
            options.Children.Add(original);
            options.Children.Add(reduced);
            options.Children.Add(sizeBox);

            var pin = new CheckBox
            {
                Content = L.T("항상 위"), IsChecked = true, VerticalAlignment = VerticalAlignment.Center,
                ToolTip = L.T("켜 두면 이 창이 다른 창(메일, 카톡 등) 위에 늘 떠 있습니다"),
            };
            pin.Checked += (o, e) => Topmost = true;
            pin.Unchecked += (o, e) => Topmost = false;

            var bar = new DockPanel { Margin = new Thickness(10, 8, 10, 8) };
            DockPanel.SetDock(pin, Dock.Right);
            bar.Children.Add(pin);
            bar.Children.Add(options);
            DockPanel.SetDock(bar, Dock.Top);
            root.Children.Add(bar);

            DockPanel.SetDock(status, Dock.Bottom);
            root.Children.Add(status);

            var buttons = new DockPanel { Margin = new Thickness(10, 8, 10, 0) };
            var right = new StackPanel { Orientation = Orientation.Horizontal };
            right.Children.Add(removeButton);
            right.Children.Add(clearButton);
            DockPanel.SetDock(right, Dock.Right);
            buttons.Children.Add(right);

            var left = new StackPanel { Orientation = Orientation.Horizontal };
            left.Children.Add(copyButton);
            left.Children.Add(new TextBlock
            {
                Text = L.T("복사한 뒤 메일·카톡 창에서 Ctrl+V"),
                VerticalAlignment = VerticalAlignment.Center, Foreground = UI.Brush("#666666"),
            });
            buttons.Children.Add(left);
            DockPanel.SetDock(buttons, Dock.Bottom);
            root.Children.Add(buttons);

            // The stage is added to the DockPanel last, so it fills whatever space the top bar,
            // status line and buttons leave.
            var stage = new Grid();
            stage.Children.Add(list);
            stage.Children.Add(hint);
            root.Children.Add(stage);
            Content = root;

            copyButton.Click += (o, e) => Copy();
            removeButton.Click += (o, e) => RemoveSelected();
            // Clearing removes only the tiles. The prepared cache and the temp files stay, so
            // adding the same photos again can reuse their copies.
            clearButton.Click += (o, e) => { list.Items.Clear(); UpdateStatus(null); };
            original.Checked += (o, e) => UpdateStatus(null);
            reduced.Checked += (o, e) => UpdateStatus(null);
            list.PreviewMouseLeftButtonDown += OnListDown;
            list.PreviewMouseMove += OnListMove;
            list.PreviewMouseLeftButtonUp += OnListUp;
            // Delete, Ctrl+C and Ctrl+A act only while the list has keyboard focus, and are marked
            // handled so the ListBox does not also process them.
            list.KeyDown += (o, e) =>
            {
                bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
                if (e.Key == Key.Delete) { RemoveSelected(); e.Handled = true; }
                else if (ctrl && e.Key == Key.C) { Copy(); e.Handled = true; }
                else if (ctrl && e.Key == Key.A) { list.SelectAll(); e.Handled = true; }
            };

            // 썸네일(메인 창)에서 끌어다 놓으면 담습니다.
            AllowDrop = true;
            // Enter and Over share one handler, so the drop effect is decided as soon as the drag
            // enters the window.
            PreviewDragEnter += OnDragOver;
            PreviewDragOver += OnDragOver;
            PreviewDrop += OnDrop;

            // 닫기(✕) 대신 숨겨서, 담아 둔 사진이 그대로 남아 있게 합니다.
            // AllowClose가 켜져 있을 때만 실제로 닫습니다.
            Closing += (o, e) => { if (!AllowClose) { e.Cancel = true; Hide(); } };

            // With an empty list, this shows the hint and disables all three buttons.
            UpdateStatus(null);
        }

        /// <summary>닫지 않고 숨깁니다. 끝낼 때만 닫습니다.</summary>
        public bool AllowClose;

        /// <summary>담아 둔 사진 수.</summary>
        public int Count => list.Items.Count;

        // ----- 담기/빼기 ---------------------------------------------------

        /// <summary>
        /// 담아 둔 사진의 경로. 선택한 것만이면 그것만.
        /// </summary>
        IEnumerable<string> Paths(bool selectedOnly) =>
            (selectedOnly ? list.SelectedItems.Cast<ListBoxItem>() : list.Items.Cast<ListBoxItem>())
            .Select(i => (string)i.Tag);

        /// <summary>
        /// 같은 경로의 사진을 이미 담아 뒀으면 다시 넣지 않습니다.
        /// </summary>
        public int Add(IEnumerable<FileItem> items)
        {
            // The set starts with the paths already listed. HashSet.Add returns false both for
            // those and for repeats within items, compared case-insensitively. With A already
            // listed and items [a, B, B], only B is added and the result is 1.
            var have = new HashSet<string>(Paths(false), StringComparer.OrdinalIgnoreCase);
            int added = 0;
            ListBoxItem last = null;
            foreach (var it in items)
            {
                if (it.IsFolder || !have.Add(it.FullPath)) continue;
                last = MakeItem(it.FullPath, it.Thumb);
                list.Items.Add(last);
                added++;
            }
            // Scrolls the last new tile into view.
            if (last != null) last.BringIntoView();
            UpdateStatus(added > 0 ? L.N(added, "{0}장 담음") : L.T("이미 담겨 있는 사진입니다"));
            return added;
        }

        /// <summary>
        /// Builds one tile, an image plus the file name, and tags it with the path.
        /// </summary>
        ListBoxItem MakeItem(string path, BitmapSource thumb)
        {
            var img = new Image
            {
                Width = 104, Height = 78, Stretch = Stretch.Uniform, Source = thumb,
            };
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);

            var panel = new StackPanel { Width = 112, Margin = new Thickness(2) };
            panel.Children.Add(img);
            panel.Children.Add(new TextBlock
            {
                Text = Path.GetFileName(path), TextTrimming = TextTrimming.CharacterEllipsis,
                TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 3, 0, 0),
            });

            var item = new ListBoxItem
            {
                Content = panel, Tag = path, ToolTip = path, Padding = new Thickness(3),
            };

            // 메인 창에서 넘어온 항목은 이미 그려져 있습니다. 썸네일이 없는 것은 비동기로 그립니다.
            if (thumb == null)
            {
                // The thumbnail is decoded on the thread pool. Any failure becomes null, so the
                // tile simply stays blank. The continuation runs on the UI context because img
                // belongs to the UI thread.
                Task.Run(() =>
                {
                    try { return ImageLoader.Load(path, 208, Settings.Current.AutoRotate, true); }
                    catch { return null; }
                }).ContinueWith(t => { if (t.Result != null) img.Source = t.Result; },
                                TaskScheduler.FromCurrentSynchronizationContext());
            }
            return item;
        }

        void RemoveSelected()
        {
            // The selection is copied with ToList first, because removing items changes
            // SelectedItems while it is being enumerated.
            foreach (var i in list.SelectedItems.Cast<object>().ToList()) list.Items.Remove(i);
            UpdateStatus(null);
        }

        void UpdateStatus(string message)
        {
            hint.Visibility = list.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The three buttons are enabled only when there is something to act on and no
            // reduction is running.
            removeButton.IsEnabled = copyButton.IsEnabled = clearButton.IsEnabled = list.Items.Count > 0 && !busy;

            long bytes = 0;
            foreach (var p in Paths(false))
            {
                // A file that has vanished throws on Length and is counted as 0 bytes, so the
                // total covers only the files still present.
                try { bytes += new FileInfo(p).Length; } catch { }
            }
            string s = L.N(list.Items.Count, "{0}장 (원본 합계 {1})", UI.Size(bytes));
            if (message != null) s += "  ·  " + message;
            status.Text = s;
        }

        // ----- 줄여서 내보내기 ---------------------------------------------

        int TargetSize => Sizes[Math.Max(0, sizeBox.SelectedIndex)];

        /// <summary>
        /// The key combines path, last-write ticks, length and size, for example
        /// "C:\p.png|&lt;ticks&gt;|&lt;length&gt;|1600". Editing the original changes the ticks or
        /// the length, so a fresh copy is made. FileInfo.Length throws for a missing file, and that
        /// exception reaches the caller's error handling.
        /// </summary>
        static string CacheKey(string path, int size)
        {
            var fi = new FileInfo(path);
            return path + "|" + fi.LastWriteTimeUtc.Ticks + "|" + fi.Length + "|" + size;
        }

        /// <summary>
        /// 줄인 사본을 만들어 두고 그 경로를 돌려줍니다. 같은 파일을 다시 줄이지 않습니다.
        /// </summary>
        string PrepareOne(string path, int size)
        {
            // PrepareOne can run on Copy's worker thread and on the UI thread during a drag-out,
            // so every access to prepared and usedTempNames is done under the same lock.
            string key = CacheKey(path, size);
            lock (prepared)
            {
                string cached;
                // A cached path is reused only if the temp file still exists. If it was deleted,
                // the copy is rebuilt.
                if (prepared.TryGetValue(key, out cached) && File.Exists(cached)) return cached;
            }

            var opt = new EditOptions { Resize = true, ResizeAxis = 0, ResizeSize = size, Quality = 90, Format = 0 };
            BitmapFrame src;
            // Rendering happens outside the lock, so a slow decode does not block other callers.
            BitmapSource baked = EditEngine.Render(path, opt, out src);
            string target;
            lock (prepared)
            {
                string name = Path.GetFileNameWithoutExtension(path) + ".jpg";
                target = Path.Combine(TempDir, size.ToString(), name);
                int dupe = 2;
                // Names are reserved for good. photo.png and another photo.jpg at 1600 become
                // TempDir/1600/photo.jpg and TempDir/1600/2/photo.jpg. If an original is edited,
                // its new key also lands in a numbered folder rather than overwriting the old
                // copy.
                while (!usedTempNames.Add(target))
                {
                    target = Path.Combine(TempDir, size.ToString(), dupe.ToString(), name);
                    dupe++;
                }
            }
            EditEngine.Save(baked, src, opt, target);
            lock (prepared)
            {
                // The copy is recorded only after Save returns, so a failed save leaves no cache
                // entry, although its name stays reserved.
                prepared[key] = target;
            }
            return target;
        }

        void Copy()
        {
            if (busy || list.Items.Count == 0) return;
            // Paths whose files are gone are skipped here without a message, unless none are left.
            var originals = Paths(false).Where(File.Exists).ToList();
            if (originals.Count == 0) { UpdateStatus(L.T("파일을 찾을 수 없습니다")); return; }

            // Originals go straight to the clipboard on the UI thread; no worker thread or busy
            // state is involved.
            if (original.IsChecked == true)
            {
                PutOnClipboard(originals, L.N(originals.Count, "원본 {0}장 복사됨 — 붙여넣기 하세요"));
                return;
            }

            // The size is read on the UI thread before the worker starts, because sizeBox cannot
            // be touched from the worker.
            int size = TargetSize;
            busy = true;
            UpdateStatus(L.T("줄이는 중..."));
            var worker = new System.Threading.Thread(() =>
            {
                var result = new List<string>();
                string error = null;
                for (int i = 0; i < originals.Count; i++)
                {
                    int n = i + 1;
                    // n is copied on each pass so every queued update shows its own count, for
                    // example "2 / 5".
                    Dispatcher.BeginInvoke(new Action(() => status.Text = L.T("줄이는 중...") + " " + n + " / " + originals.Count));
                    // One failing file does not stop the rest. Only the first error text is kept
                    // for the final message.
                    try { result.Add(PrepareOne(originals[i], size)); }
                    catch (Exception ex) { if (error == null) error = Path.GetFileName(originals[i]) + ": " + ex.Message; }
                }

                // busy is cleared before UpdateStatus or PutOnClipboard runs, so the buttons come
                // back enabled. If 5 files were sent and 1 failed, 4 copies go to the clipboard
                // and the message also names the failure.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    busy = false;
                    if (result.Count == 0) { UpdateStatus(L.T("줄이지 못했습니다:") + " " + error); return; }
                    long bytes = result.Sum(f => new FileInfo(f).Length);
                    string msg = L.N(result.Count, "줄인 사본 {0}장 복사됨 (합계 {1}) — 붙여넣기 하세요", UI.Size(bytes));
                    if (error != null) msg += "  ·  " + L.T("실패:") + " " + error;
                    PutOnClipboard(result, msg);
                }));
            }) { IsBackground = true };
            worker.SetApartmentState(System.Threading.ApartmentState.STA);
            worker.Start();
        }

        void PutOnClipboard(List<string> files, string message)
        {
            // Any clipboard exception is shown in the status line instead of propagating.
            try { FileOps.PathsToClipboard(files, false); UpdateStatus(message); }
            catch (Exception ex) { UpdateStatus(L.T("복사하지 못했습니다:") + " " + ex.Message); }
        }

        // ----- 끌어다 놓기 -------------------------------------------------

        static ListBoxItem ItemAt(object source)
        {
            // Walks up from the clicked element to its tile. Visual parents are used for visuals
            // and logical parents otherwise, which covers content elements such as a Run inside
            // text. Returns null for clicks outside any tile.
            DependencyObject d = source as DependencyObject;
            while (d != null && !(d is ListBoxItem))
                d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
            return d as ListBoxItem;
        }

        void OnListDown(object sender, MouseButtonEventArgs e)
        {
            var item = ItemAt(e.OriginalSource);
            pressed = item != null;
            dragStart = e.GetPosition(list);
            dragItem = null;
            // Pressing an already selected tile in a multi-selection, with no modifier keys, is
            // marked handled so the ListBox keeps the whole selection for dragging. Focus is set
            // by hand because the handled event no longer does it.
            if (item != null && item.IsSelected && list.SelectedItems.Count > 1 && Keyboard.Modifiers == ModifierKeys.None)
            {
                dragItem = item;
                list.Focus();
                e.Handled = true;
            }
        }

        void OnListUp(object sender, MouseButtonEventArgs e)
        {
            // If the button is released without a drag, the selection collapses to the pressed
            // tile, as a plain click would have done.
            if (dragItem != null) { list.SelectedItems.Clear(); dragItem.IsSelected = true; }
            pressed = false;
            dragItem = null;
        }

        void OnListMove(object sender, MouseEventArgs e)
        {
            if (!pressed || busy || e.LeftButton != MouseButtonState.Pressed) return;
            var p = e.GetPosition(list);
            // Nothing happens until the pointer moves past the system drag distance on either
            // axis.
            if (Math.Abs(p.X - dragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(p.Y - dragStart.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            // Cleared before dragging, so one press starts at most one drag.
            pressed = false;
            dragItem = null;

            // 끌 때는 썸네일 창에서 눌렀던 것처럼 선택한 것만 보냅니다.
            var paths = Paths(true).Where(File.Exists).ToList();
            if (paths.Count == 0) return;

            IList<string> send = paths;
            // Reduction runs synchronously with a wait cursor, because DoDragDrop needs the final
            // file paths before the drag begins. Any failure cancels the whole drag.
            if (reduced.IsChecked == true)
            {
                Cursor = Cursors.Wait;
                try { int size = TargetSize; send = paths.Select(x => PrepareOne(x, size)).ToList(); }
                catch (Exception ex) { UpdateStatus(L.T("줄이지 못했습니다:") + " " + ex.Message); return; }
                finally { Cursor = null; }
            }

            var data = new DataObject(DataFormats.FileDrop, send.ToArray());
            // DoDragDrop blocks until the drop ends, so the flag covers exactly the time this
            // window is the drag source.
            draggingOut = true;
            try { DragDrop.DoDragDrop(list, data, DragDropEffects.Copy); } finally { draggingOut = false; }
        }

        /// <summary>
        /// 여기서 끌어내는 중인지. 끌어낸 것을 이 창에 다시 놓아 담는 일을 막습니다.
        /// </summary>
        bool draggingOut;

        /// <summary>목록의 항목을 누른 채로 있는지.</summary>
        bool pressed;

        Point dragStart;
        ListBoxItem dragItem;

        string[] Dropped(DragEventArgs e)
        {
            // Null means refuse. This covers a drag started here, a running reduction, or data
            // without a file list.
            if (draggingOut || busy || !e.Data.GetDataPresent(DataFormats.FileDrop)) return null;
            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files == null) return null;
            // Keeps existing folders and image files only. Dropping [folder, a.txt, b.jpg] yields
            // [folder, b.jpg].
            var usable = files.Where(f => Directory.Exists(f) || (File.Exists(f) && ImageLoader.IsImage(f))).ToArray();
            return usable.Length == 0 ? null : usable;
        }

        /// <summary>폴더는 들어 있는 사진으로 펼치고, 사진 파일은 그대로 둡니다.</summary>
        public static List<string> ExpandFolders(IEnumerable<string> paths)
        {
            var outList = new List<string>();
            foreach (var p in paths)
            {
                // Only a folder's top-level files are taken, sorted by name case-insensitively. A
                // folder that cannot be read contributes nothing.
                if (Directory.Exists(p))
                {
                    try
                    {
                        outList.AddRange(Directory.GetFiles(p).Where(ImageLoader.IsImage)
                            .OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase));
                    }
                    catch { }
                }
                else if (File.Exists(p) && ImageLoader.IsImage(p)) outList.Add(p);
            }
            return outList;
        }

        void OnDragOver(object sender, DragEventArgs e)
        {
            // Dropped runs again on every drag-over event, so the cursor follows the current state
            // of busy and draggingOut.
            e.Effects = Dropped(e) == null ? DragDropEffects.None : DragDropEffects.Copy;
            e.Handled = true;
        }

        void OnDrop(object sender, DragEventArgs e)
        {
            var files = Dropped(e);
            e.Handled = true;
            if (files == null) return;
            var got = ExpandFolders(files);
            if (got.Count == 0) { UpdateStatus(L.T("끌어 온 폴더에 사진이 없습니다")); return; }
            // These FileItems carry no thumbnail, so MakeItem loads one in the background. Add
            // skips paths that are already listed.
            Add(got.Select(f => new FileItem { FullPath = f, Name = Path.GetFileName(f) }));
        }
    }
}
