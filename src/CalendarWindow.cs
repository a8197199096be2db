/*
 * Groups photos (date and path pairs) by calendar day and shows one month at a time in a six-week
 * grid that starts on Sunday. Each day with photos in the shown month gets a thumbnail of its
 * first file, a count badge, and a click handler that raises DayOpened with that day's list. The
 * arrow buttons, the Left/Right/PageUp/PageDown keys and a combo box listing only months with
 * photos all lead to Go. Go updates the title and combo, then rebuilds the grid. Thumbnails decode
 * on background tasks and are cached by path. A counter that goes up with each rebuild stops late
 * results from filling cells of a month no longer shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ImageViewer
{
    // 달력 보기. 사진이 찍힌 날짜로 배치한다.
    // 사진이 있는 마지막 달부터 보여 주고, 사진이 있는 날마다 첫 사진의 썸네일을 놓는다.
    internal sealed class CalendarWindow : Window
    {
        /// <summary>
        /// Receives the list stored for the clicked day, with paths in the order they were passed
        /// to the constructor.
        /// </summary>
        public event Action<List<string>> DayOpened;      // 그 날짜의 사진 목록

        /// <summary>
        /// Keys are dates with the time set to midnight.
        /// </summary>
        readonly Dictionary<DateTime, List<string>> byDay = new Dictionary<DateTime, List<string>>();
        /// <summary>
        /// The first day of each month that has photos, in ascending order. The entries match
        /// monthBox items index for index.
        /// </summary>
        readonly List<DateTime> months = new List<DateTime>();

        DateTime month;                                    // 표시 중인 달의 1일
        readonly UniformGrid cells = new UniformGrid { Columns = 7, Rows = 6 };
        readonly ComboBox monthBox = new ComboBox { Width = 190, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 10, 0) };
        readonly TextBlock title = new TextBlock { FontSize = 20, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center, Width = 150, TextAlignment = TextAlignment.Center };
        /// <summary>
        /// Holds decoded thumbnails by path, ignoring case, for the life of the window, so going
        /// back to a month reuses them.
        /// </summary>
        readonly Dictionary<string, BitmapSource> thumbs = new Dictionary<string, BitmapSource>(StringComparer.OrdinalIgnoreCase);
        static readonly string[] WeekDays = new[] { L.C("요일", "일"), L.C("요일", "월"), L.C("요일", "화"), L.C("요일", "수"), L.C("요일", "목"), L.C("요일", "금"), L.C("요일", "토") };
        static readonly Brush lineBrush = UI.Brush("#D5D5D5");
        /// <summary>
        /// Each Build increments this; a thumbnail that finishes later is shown only if the value
        /// has not changed since.
        /// </summary>
        int token;
        /// <summary>
        /// Set while Go changes the combo selection, so SelectionChanged does not call Go again.
        /// </summary>
        bool syncing;

        public CalendarWindow(Window owner, List<KeyValuePair<DateTime, string>> photos, string label)
        {
            Owner = owner;
            Title = L.T("달력 보기") + " - " + label;
            FontFamily = UI.Text;
            FontSize = 12;
            Width = 980; Height = 760;
            MinWidth = 600; MinHeight = 480;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = Brushes.White;

            foreach (var p in photos)
            {
                // Dropping the time part puts all shots from one day into a single list, in input
                // order.
                if (!byDay.TryGetValue(p.Key.Date, out var l)) byDay[p.Key.Date] = l = new List<string>();
                l.Add(p.Value);
            }
            foreach (var d in byDay.Keys.Select(k => new DateTime(k.Year, k.Month, 1)).Distinct().OrderBy(k => k))
                months.Add(d);
            foreach (var m in months)
                monthBox.Items.Add(L.Date(m, "yyyy년 M월") + "  (" + L.N(byDay.Where(k => k.Key.Year == m.Year && k.Key.Month == m.Month).Sum(k => k.Value.Count), "{0}장") + ")");

            var prev = new FlatButton("\uE76B", null, 16, false, false) { ToolTip = L.T("이전 달") };
            var next = new FlatButton("\uE76C", null, 16, false, false) { ToolTip = L.T("다음 달") };
            prev.Click += () => Go(month.AddMonths(-1));
            next.Click += () => Go(month.AddMonths(1));
            // The index is -1 when Go shows a month without photos; that case is ignored.
            monthBox.SelectionChanged += (s, e) => { if (!syncing && monthBox.SelectedIndex >= 0) Go(months[monthBox.SelectedIndex]); };

            var bar = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(8) };
            bar.Children.Add(prev);
            bar.Children.Add(title);
            bar.Children.Add(next);
            bar.Children.Add(new TextBlock { Text = L.T("사진 있는 달"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(24, 0, 0, 0), Foreground = UI.Brush("#666666") });
            bar.Children.Add(monthBox);

            var week = new UniformGrid { Columns = 7, Rows = 1 };
            for (int i = 0; i < 7; i++)
                week.Children.Add(new TextBlock
                {
                    Text = WeekDays[i],
                    TextAlignment = TextAlignment.Center,
                    Padding = new Thickness(0, 4, 0, 4),
                    Foreground = i == 0 ? UI.Brush("#D8362B") : i == 6 ? UI.Brush("#2B62D9") : UI.Brush("#444444"),
                });

            var dock = new DockPanel();
            DockPanel.SetDock(bar, Dock.Top);
            dock.Children.Add(bar);
            var head = new Border { Child = week, BorderBrush = lineBrush, BorderThickness = new Thickness(0, 1, 0, 1), Background = UI.Brush("#FAFAFA") };
            DockPanel.SetDock(head, Dock.Top);
            dock.Children.Add(head);
            dock.Children.Add(cells);
            Content = dock;
            PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape) Close();
                else if (e.Key == Key.Left || e.Key == Key.PageUp) Go(month.AddMonths(-1));
                else if (e.Key == Key.Right || e.Key == Key.PageDown) Go(month.AddMonths(1));
            };

            // Opens on the latest month with photos, or on the current month when there are none.
            Go(months.Count > 0 ? months[months.Count - 1] : new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1));
        }

        void Go(DateTime m)
        {
            // Months outside the years 1901 to 2200 are ignored, and the current month stays on
            // screen.
            if (m.Year < 1901 || m.Year > 2200) return;
            month = new DateTime(m.Year, m.Month, 1);
            title.Text = L.Date(month, "yyyy년 M월");
            syncing = true;
            // A month with no photos is not in months, so IndexOf returns -1 and the combo
            // selection clears.
            monthBox.SelectedIndex = months.IndexOf(month);
            syncing = false;
            Build();
        }

        void Build()
        {
            int my = ++token;
            cells.Children.Clear();
            // Steps back to the Sunday on or before the 1st: if the 1st is a Wednesday (DayOfWeek
            // 3), the grid starts three days earlier. Forty-two cells always cover every day of
            // the month.
            var first = month.AddDays(-(int)month.DayOfWeek);
            for (int i = 0; i < 42; i++)
            {
                var d = first.AddDays(i);
                // Comparing only the month number is enough, because 42 days cannot reach the same
                // month of another year.
                bool inMonth = d.Month == month.Month;
                var grid = new Grid();
                var cell = new Border
                {
                    Child = grid,
                    BorderBrush = lineBrush,
                    BorderThickness = new Thickness(0, 0, 1, 1),
                    Background = inMonth ? Brushes.White : UI.Brush("#F6F6F6"),
                };

                List<string> files;
                // Days from the neighbouring months show no thumbnail and take no click, even if
                // photos exist for them.
                bool has = byDay.TryGetValue(d, out files) && inMonth;
                if (has)
                {
                    var img = new Image
                    {
                        Stretch = Stretch.UniformToFill,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                    };
                    RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
                    grid.Children.Add(new Border { Child = img, ClipToBounds = true, Margin = new Thickness(2) });
                    // Only the day's first file is decoded; the badge shows the full count.
                    LoadThumb(files[0], img, my);
                    // 그날 찍은 장수
                    grid.Children.Add(new Border
                    {
                        Background = UI.Brush("#D8362B"), CornerRadius = new CornerRadius(8), Padding = new Thickness(6, 1, 6, 1),
                        Margin = new Thickness(0, 0, 5, 5), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
                        Child = new TextBlock { Text = L.N(files.Count, "{0}장"), Foreground = Brushes.White, FontSize = 11 },
                    });
                    cell.Cursor = Cursors.Hand;
                    cell.ToolTip = L.Date(d, "yyyy년 M월 d일 (ddd)") + "  " + L.N(files.Count, "사진 {0}장");
                    var picked = files;
                    // The event is read when the click happens, so handlers added after the grid
                    // was built are still called.
                    cell.MouseLeftButtonUp += (s, e) => { var fn = DayOpened; if (fn != null) fn(picked); };
                }

                var num = new TextBlock
                {
                    Text = d.Day.ToString(),
                    FontSize = 13,
                    FontWeight = d == DateTime.Today ? FontWeights.Bold : FontWeights.Normal,
                    Foreground = !inMonth ? UI.Brush("#BBBBBB")
                        : has ? Brushes.White
                        : d.DayOfWeek == DayOfWeek.Sunday ? UI.Brush("#D8362B")
                        : d.DayOfWeek == DayOfWeek.Saturday ? UI.Brush("#2B62D9")
                        : UI.Brush("#444444"),
                };
                var badge = new Border
                {
                    Child = num, Padding = new Thickness(6, 1, 6, 2), Margin = new Thickness(4),
                    HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                    CornerRadius = new CornerRadius(8),
                };
                // A translucent dark badge keeps the white day number readable over the thumbnail.
                // The today highlight is used only for days without photos.
                if (has) badge.Background = new SolidColorBrush(Color.FromArgb(150, 0, 0, 0));
                else if (d == DateTime.Today && inMonth) badge.Background = UI.Brush("#FFE9A8");
                grid.Children.Add(badge);
                cells.Children.Add(cell);
            }
        }

        /// <summary>
        /// A cached thumbnail is set at once. Otherwise the file is decoded on the thread pool and
        /// the result is sent back to the UI thread. A failed decode leaves the cell empty and
        /// caches nothing, so the next Build tries again. A successful result is cached even if the
        /// month has changed, but it is shown only while token still equals my.
        /// </summary>
        void LoadThumb(string file, Image img, int my)
        {
            BitmapSource b;
            if (thumbs.TryGetValue(file, out b)) { img.Source = b; return; }
            Task.Run(() =>
            {
                BitmapSource bmp = null;
                try { bmp = ImageLoader.Load(file, 260, true, true); } catch { }
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (bmp == null) return;
                    thumbs[file] = bmp;
                    if (my == token) img.Source = bmp;
                }));
            });
        }
    }
}
