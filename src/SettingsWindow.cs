/*
 * Shows a modal settings dialog with a list of sections on the left and the selected section's
 * controls on the right. The controls start from a clone of Settings.Current, and each builder
 * registers a commit action instead of writing at once. Pressing OK runs every commit in
 * registration order, swaps the clone in as Settings.Current and saves it, so cancelling leaves
 * the live settings untouched. AddPage keeps menu entries and page panels in step by index, and
 * SelectPage relies on that. The cache section clears the disk cache immediately and reports doing
 * so through CacheCleared.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using FormFolderDialog = System.Windows.Forms.FolderBrowserDialog;
using FormDialogResult = System.Windows.Forms.DialogResult;

namespace ImageViewer {
	// 환경설정
	// 왼쪽에 목록을 두고 항목을 누르는 대로 오른쪽에 그 내용을 보여 줍니다(윈도우 탐색기와 같은 방식).
	// 항목은 창 높이와 바뀌는 내용에 따라 나뉘지 않고 제각기 먼저 그립니다.
	internal sealed class SettingsWindow : Window {
		// 설정
		readonly Settings s = Settings.Current.Clone();
		/// <summary>
		/// Each control adds one action here that copies its final state into s; none of them runs
		/// before OK.
		/// </summary>
		readonly List<Action> commits = new List<Action>();

		/// <summary>
		/// pages and menu hold one child per section, at the same index.
		/// </summary>
		readonly Grid pages = new Grid();
		readonly StackPanel menu = new StackPanel();
		/// <summary>
		/// Assigned in BuildSlide; ShowUsage must not run before that.
		/// </summary>
		TextBlock usage;
		/// <summary>
		/// Set as soon as the clear button is pressed, whether the dialog later ends with OK or
		/// with cancel.
		/// </summary>
		public bool CacheCleared;

		public SettingsWindow(Window owner) {
			Owner = owner;
			Title = L.T("환경설정");
			FontFamily = UI.Text;
			FontSize = 12.5;
			Width = 620;
			Height = 620;
			ResizeMode = ResizeMode.NoResize;
			WindowStartupLocation = WindowStartupLocation.CenterOwner;
			ShowInTaskbar = false;
			Background = UI.Card;

			Grid root = new Grid();
			root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
			root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

			// 항목 목록
			StackPanel nav = new StackPanel { Margin = new Thickness(0, 30, 0, 0) };
			nav.Children.Add(menu);
			root.Children.Add(new Border { Child = nav, Background = UI.Brush("#EFEFEC") });

			// 선택된 항목의 내용
			DockPanel right = new DockPanel { Margin = new Thickness(34, 28, 30, 20) };
			StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal,
				HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
			Button ok = new Button { Content = L.T("확인"), Width = 92, Height = 32, IsDefault = true,
				Style = Look.Action(true), Margin = new Thickness(0, 0, 8, 0) };
			Button cancel = new Button { Content = L.T("취소"), Width = 92, Height = 32, IsCancel = true,
				Style = Look.Action(false) };
			// Commits must run before the swap, because they write into s, which then becomes the
			// live settings object and is saved.
			ok.Click += delegate {
				foreach (Action a in commits) a(); Settings.Current = s; s.Save(); DialogResult = true; };
			buttons.Children.Add(ok);
			buttons.Children.Add(cancel);
			DockPanel.SetDock(buttons, Dock.Bottom);
			right.Children.Add(buttons);
			right.Children.Add(pages);
			Grid.SetColumn(right, 1);
			root.Children.Add(right);
			Content = root;

			// Sections get indexes 0, 1 and 2 in call order, matching their menu entries.
			AddPage(L.T("폴더 설정"), L.T("타임라인, 마이 앨범, 휴대폰 사진을 모아 둘 폴더를 정합니다."),
				BuildFolders());
			AddPage(L.T("이미지 보기"), L.T("한장씩 볼 때와 전체 화면에서 사진을 보여 주는 방법을 정합니다."),
				BuildView());
			AddPage(L.T("슬라이드 · 캐시"), L.T("슬라이드의 넘김과 캐시를 정합니다."), BuildSlide());
			// Must follow the AddPage calls, because every page starts collapsed.
			SelectPage(0);
		}

		void SelectPage(int index) {
			// Each menu Border's Tag carries the selected flag that the hover handlers check, so
			// hovering never repaints the selected entry.
			for (int i = 0; i < pages.Children.Count; i++) {
				bool on = i == index;
				pages.Children[i].Visibility = on ? Visibility.Visible : Visibility.Collapsed;
				// The casts rely on AddPage having put a Border wrapping a TextBlock at the same
				// index.
				Border b = (Border)menu.Children[i];
				b.Tag = on;
				b.Background = on ? UI.Ink : Brushes.Transparent;
				TextBlock t = (TextBlock)b.Child;
				t.Foreground = on ? Brushes.White : UI.Ink;
				t.FontWeight = on ? FontWeights.Bold : FontWeights.Normal;
			}
		}

		void AddPage(string title, string note, StackPanel body) {
			// Taken before adding, so it equals this section's position in both menu and pages.
			int index = menu.Children.Count;
			Border item = new Border {
				Child = new TextBlock { Text = title, FontSize = 13 },
				Padding = new Thickness(22, 11, 10, 11),
				Background = Brushes.Transparent,
				Cursor = Cursors.Hand,
				Tag = false,
			};
			item.MouseEnter += delegate { if (!(bool)item.Tag) item.Background = UI.Hover; };
			item.MouseLeave += delegate { if (!(bool)item.Tag) item.Background = Brushes.Transparent; };
			item.MouseLeftButtonUp += delegate { SelectPage(index); };
			menu.Children.Add(item);

			StackPanel page = new StackPanel();
			page.Children.Add(new TextBlock { Text = note, Foreground = UI.Sub,
				Margin = new Thickness(0, 0, 0, 14), TextWrapping = TextWrapping.Wrap });
			page.Children.Add(body);
			page.Visibility = Visibility.Collapsed;
			pages.Children.Add(page);
		}

		// ---- 조각들 ----

		static StackPanel Group(StackPanel page, string header) {
			// Adds a divider and a bold header to the page, then returns an empty panel beneath
			// them for the section's rows.
			page.Children.Add(new Border { Height = 1, Background = UI.Line });
			page.Children.Add(new TextBlock { Text = header, FontSize = 14, FontWeight = FontWeights.Bold,
				Foreground = UI.Ink, Margin = new Thickness(0, 16, 0, 11) });
			StackPanel body = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
			page.Children.Add(body);
			return body;
		}

		void Check(Panel parent, string label, bool value, Action<bool> set) {
			CheckBox cb = new CheckBox { Content = label, IsChecked = value, Margin = new Thickness(0, 0, 0, 9),
				VerticalAlignment = VerticalAlignment.Center };
			parent.Children.Add(cb);
			// The box is read only at commit, so toggling it and then cancelling changes nothing.
			commits.Add(delegate { set(cb.IsChecked == true); });
		}

		/// <summary>
		/// Check boxes that act as radio buttons: a click checks the clicked box and clears the
		/// rest, so clicking the checked one keeps it checked. If value matches no index, no box
		/// starts checked. The commit then calls set only if the user picks one, leaving the
		/// setting as it was.
		/// </summary>
		void Radios(Panel parent, string[] labels, int value, Action<int> set, int columns) {
			UniformGrid row = new UniformGrid { Columns = columns };
			List<CheckBox> boxes = new List<CheckBox>();
			for (int i = 0; i < labels.Length; i++) {
				CheckBox cb = new CheckBox {
					Content = labels[i], IsChecked = (i == value), Margin = new Thickness(0, 0, 0, 9),
				};
				cb.Click += delegate { foreach (CheckBox o in boxes) o.IsChecked = (o == cb); };
				boxes.Add(cb);
				row.Children.Add(cb);
			}
			parent.Children.Add(row);
			commits.Add(delegate {
				for (int i = 0; i < boxes.Count; i++) if (boxes[i].IsChecked == true) set(i); });
		}

		/// <summary>
		/// On commit the text is parsed with the invariant culture and clamped to min..max. With
		/// 0.5 and 3600, an entry of 0.1 stores 0.5 and 5000 stores 3600. A comma decimal such as
		/// 1,5 or any other unparsable text leaves the setting unchanged. The row is returned so
		/// callers can add controls beside the box.
		/// </summary>
		StackPanel Number(Panel parent, string label, string unit, double value, double min, double max, Action<double> set) {
			StackPanel row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
			row.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, MinWidth = 96 });
			TextBox box = new TextBox {
				Text = value.ToString(CultureInfo.InvariantCulture), Width = 64, Height = 26,
				Padding = new Thickness(4, 0, 4, 0), TextAlignment = TextAlignment.Right,
				VerticalContentAlignment = VerticalAlignment.Center, BorderBrush = UI.Brush("#CFCFCB"),
			};
			row.Children.Add(box);
			row.Children.Add(new TextBlock { Text = unit, VerticalAlignment = VerticalAlignment.Center,
				Margin = new Thickness(7, 0, 0, 0) });
			parent.Children.Add(row);
			commits.Add(delegate {
				double v;
				if (double.TryParse(box.Text.Trim(),
					NumberStyles.Float, CultureInfo.InvariantCulture, out v))
					set(Math.Max(min, Math.Min(max, v)));
			});
			return row;
		}

		// 폴더 줄: 주석, 경로 칸과 찾아보기
		void FolderRow(Panel parent, string note, string pickTitle, string value, Action<string> set) {
			parent.Children.Add(new TextBlock { Text = note, TextWrapping = TextWrapping.Wrap,
				Margin = new Thickness(0, 0, 0, 10), Foreground = UI.Sub, LineHeight = 19 });

			DockPanel row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
			Button browse = new Button { Content = L.T("찾아보기"), Width = 84, Height = 28,
				Margin = new Thickness(8, 0, 0, 0), Style = Look.Action(false) };
			TextBox box = new TextBox { Text = value ?? "", Height = 28,
				Padding = new Thickness(6, 0, 6, 0), VerticalContentAlignment = VerticalAlignment.Center,
				BorderBrush = UI.Brush("#CFCFCB") };
			DockPanel.SetDock(browse, Dock.Right);
			row.Children.Add(browse);
			row.Children.Add(box);
			parent.Children.Add(row);
			browse.Click += delegate {
				using (FormFolderDialog dialog = new FormFolderDialog()) {
					dialog.Description = pickTitle;
					// The folder dialog opens at whatever path is currently typed in the box.
					dialog.SelectedPath = box.Text.Trim();
					dialog.ShowNewFolderButton = true;
					if (dialog.ShowDialog() == FormDialogResult.OK) box.Text = dialog.SelectedPath;
				}
			};
			// Surrounding spaces and double quotes are stripped, so a pasted quoted path is stored
			// without quotes; an empty box stores an empty string.
			commits.Add(delegate { set(box.Text.Trim().Trim('"')); });
		}

		StackPanel BuildFolders() {
			StackPanel page = new StackPanel();

			StackPanel g = Group(page, L.T("타임라인 폴더"));
			FolderRow(g, L.T("타임라인에 사진을 올리면 이 폴더로 복사됩니다. 타임라인 폴더는 타임라인 버튼으로 여러 개 만들 수 있으며 이 폴더 아래에 만들어 집니다."),
				L.T("타임라인 사진을 모아 둘 폴더를 고르세요."),
				s.TimelineFolder, delegate(string v) { s.TimelineFolder = v; });

			g = Group(page, L.T("마이 앨범 폴더"));
			FolderRow(g, L.T("이 폴더 안의 폴더들이 마이 앨범에 나옵니다. 새 앨범도 이 폴더 안에 만들어지고, "
					+ "탐색기에서 폴더를 만들거나 지워도 그대로 따라옵니다. "
					+ "폴더 위치를 정하지 않으면 '내 사진\\브릭뷰 앨범'을 씁니다."),
				L.T("새 앨범을 만들 폴더를 고르세요."),
				s.AlbumFolder, delegate(string v) { s.AlbumFolder = v; });

			g = Group(page, L.T("휴대폰 사진 폴더"));
			FolderRow(g, L.T("휴대폰에서 받은 사진과 동영상은 이 폴더 아래에 저장됩니다. "
					+ "폴더 위치를 정하지 않으면 '내 사진\\휴대폰 사진'에 저장됩니다."),
				L.T("휴대폰에서 받은 사진을 둘 폴더를 고르세요."),
				s.PhoneFolder, delegate(string v) { s.PhoneFolder = v; });

			return page;
		}

		StackPanel BuildView() {
			StackPanel page = new StackPanel();

			// 언어
			StackPanel g = Group(page, L.Korean ? "화면 언어 · Language" : "Language");
			string[] languages = { "auto", "ko", "en" };
			// The stored code is lowercased and looked up, and null counts as auto. An unknown
			// code gives -1, which is raised to 0, so Auto is shown checked.
			int languageNow = Math.Max(0, Array.IndexOf(languages,
				(s.Language ?? "auto").ToLowerInvariant()));
			Radios(g, new[] { L.T("자동"), "한국어", "English" }, languageNow,
				delegate(int v) { s.Language = languages[v]; }, 3);
			g.Children.Add(new TextBlock { Text = L.T("자동은 윈도우 언어를 따릅니다. 바꾼 언어는 브릭뷰를 다시 켜면 적용됩니다."),
				Foreground = UI.Sub, TextWrapping = TextWrapping.Wrap });

			g = Group(page, L.T("사진 보기"));
			Check(g, L.T("사진 방향 자동으로 바로 세우기"), s.AutoRotate,
				delegate(bool v) { s.AutoRotate = v; });
			Check(g, L.T("확대·축소할 때 매끄럽게"), s.SmoothScaling,
				delegate(bool v) { s.SmoothScaling = v; });
			Check(g, L.T("다음 사진 미리 읽어 두기"), s.UseImageCache,
				delegate(bool v) { s.UseImageCache = v; });

			g = Group(page, L.T("보기 방법"));
			// Radio positions map to the stored FitMode values 0, 3 and 4. Any other stored mode
			// shows the first choice, and OK then writes 0.
			int[] fitModes = { 0, 3, 4 };
			Radios(g, new[] { L.T("화면보다 큰 이미지는 화면에 맞게"), L.T("화면의 세로에 맞게"), L.T("원 이미지 크기로 보여줌") },
				Math.Max(0, Array.IndexOf(fitModes, s.FitMode)),
				delegate(int v) { s.FitMode = fitModes[v]; }, 1);

			g = Group(page, L.T("한장씩 보기의 마우스 휠"));
			// Only the second choice stores true.
			Radios(g, new[] { L.T("앞으로/뒤로"), L.T("크게/작게") }, s.WheelZoom ? 1 : 0,
				delegate(int v) { s.WheelZoom = (v == 1); }, 2);

			g = Group(page, L.T("바탕색"));
			string[] colorLabels = { L.T("검정"), L.T("진한 회색"), L.T("회색"), L.T("흰색") };
			string[] colors = { "#000000", "#2B2B2B", "#808080", "#FFFFFF" };
			// Matching ignores case. A colour not in the list shows black checked, and OK then
			// writes black.
			int colorNow = Math.Max(0, Array.FindIndex(colors,
				delegate(string c) { return string.Equals(c, s.ViewerBackground, StringComparison.OrdinalIgnoreCase); }));
			Radios(g, colorLabels, colorNow,
				delegate(int v) { s.ViewerBackground = colors[v]; }, 4);

			return page;
		}

		StackPanel BuildSlide() {
			StackPanel page = new StackPanel();

			StackPanel g = Group(page, L.T("슬라이드"));
			Number(g, L.T("넘기는 간격"), L.T("초"), s.SlideInterval, 0.5, 3600,
				delegate(double v) { s.SlideInterval = v; });
			// The level is truncated after clamping, so 2.7 stores 2. The returned row also
			// receives the fade checkbox, which has its own commit.
			StackPanel row = Number(g, L.T("넘김 시간"), "(1~10)", s.SlideFadeLevel, 1, 10,
				delegate(double v) { s.SlideFadeLevel = (int)v; });
			CheckBox fade = new CheckBox { Content = L.T("부드러운 전환"), IsChecked = s.SlideFade,
				Margin = new Thickness(26, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
			row.Children.Add(fade);
			commits.Add(delegate { s.SlideFade = (fade.IsChecked == true); });

			g = Group(page, L.T("캐시"));
			g.Children.Add(new TextBlock { Text = L.T("한 번 본 폴더는 저장해 두었다가 다음에 바로 보여 줍니다."),
				Foreground = UI.Sub, Margin = new Thickness(0, 0, 0, 10), TextWrapping = TextWrapping.Wrap });
			// Clamped to 10..100000 and then truncated, so 12.9 stores 12.
			Number(g, L.T("최대 크기"), "MB", s.DiskCacheLimitMB, 10, 100000,
				delegate(double v) { s.DiskCacheLimitMB = (int)v; });
			StackPanel box = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
			usage = new TextBlock { VerticalAlignment = VerticalAlignment.Center, MinWidth = 193 };
			Button clear = new Button { Content = L.T("캐시 비우기"), Width = 88, Height = 28, Style = Look.Action(false) };
			TextBlock note = new TextBlock { Foreground = UI.Accent, Margin = new Thickness(0, 0, 0, 8),
				Visibility = Visibility.Collapsed };
			clear.Click += async delegate {
				// The button stays disabled while clearing, so a second click cannot start another
				// clear.
				clear.IsEnabled = false;
				CacheCleared = true;
				note.Text = L.T("캐시를 비우는 중입니다. 잠시 기다려 주세요...");
				note.Visibility = Visibility.Visible;
				// Runs the clear on the thread pool so the window stays responsive. The lines
				// after the await continue on the window's thread, where updating usage and note
				// is allowed.
				await System.Threading.Tasks.Task.Run(delegate { ThumbService.ClearDisk(); });
				ShowUsage();
				note.Text = L.T("캐시를 비웠습니다.");
				clear.IsEnabled = true;
			};
			box.Children.Add(usage);
			box.Children.Add(clear);
			g.Children.Add(box);
			g.Children.Add(note);
			g.Children.Add(new TextBlock { Text = L.T("위치:") + " " + AppPaths.CacheDir,
				Foreground = UI.Sub, TextWrapping = TextWrapping.Wrap });
			// Fills the usage line once when the page is built; after that it is refreshed only
			// when a clear finishes.
			ShowUsage();

			return page;
		}

		void ShowUsage() {
			// Reads ThumbService.DiskUsage fresh on each call.
			usage.Text = L.T("지금 사용량") + "  " + UI.Size(ThumbService.DiskUsage);
		}
	}
}
