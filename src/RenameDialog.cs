/*
 * Asks for a new file or folder name. Confirming stores the trimmed text in Result and sets
 * DialogResult to true, which closes the dialog. Cancel (IsCancel) leaves Result null. On load,
 * the name is preselected the way Explorer does it.
 */
using System.Windows;
using System.Windows.Controls;

namespace ImageViewer
{
    /// <summary>탐색기 스타일 이름 변경 창. 파일은 확장자 앞 이름만 선택 상태로 연다.</summary>
    sealed class RenameDialog : Window
    {
        public string Result;
        readonly TextBox box = new TextBox { Margin = new Thickness(0, 8, 0, 14), Padding = new Thickness(4, 3, 4, 3) };

        public RenameDialog(Window owner, string name, bool isFolder)
        {
            Owner = owner;
            Title = L.T("이름 변경");
            FontFamily = UI.Text;
            Width = 420;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;

            StackPanel pnl = new StackPanel { Margin = new Thickness(16) };
            pnl.Children.Add(new TextBlock { Text = L.T("새 이름") });
            box.Text = name;
            pnl.Children.Add(box);
            StackPanel bar = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            Button ok = new Button { Content = L.T("확인"), Width = 84, Height = 30, IsDefault = true, Margin = new Thickness(0, 0, 8, 0), Style = Look.Action(true) };
            Button no = new Button { Content = L.T("취소"), Width = 84, Height = 30, IsCancel = true, Style = Look.Action(false) };
            // The trimmed text is not checked for emptiness or validity here.
            ok.Click += delegate { Result = box.Text.Trim(); DialogResult = true; };
            bar.Children.Add(ok);
            bar.Children.Add(no);
            pnl.Children.Add(bar);
            Content = pnl;

            Loaded += delegate
            {
                box.Focus();
                // A file's selection stops before its last dot, so "photo.jpg" selects "photo".
                // Folders, names without a dot and names starting with a dot such as ".config" get
                // the whole name selected.
                int dot = isFolder ? -1 : name.LastIndexOf('.');
                box.Select(0, dot > 0 ? dot : name.Length);
            };
        }
    }
}
