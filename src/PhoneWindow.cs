/*
 * Runs a phone transfer dialog: it starts a PhoneServer, shows a QR code of the server's address,
 * and turns the server's events into counts and status text. Server events arrive on background
 * threads, and Ui queues each handler onto the window's dispatcher, so the public counters and the
 * controls are changed only there. The order in the constructor matters: files are offered and
 * handlers are wired before Start, and the QR is drawn only after Start succeeds. Closing asks for
 * confirmation while a transfer is busy, and Closed stops the server. RunSelfTest hooks Loaded, so
 * it has to be called before the window is shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Brushes = System.Windows.Media.Brushes;
using Path = System.IO.Path;

namespace ImageViewer
{
    // 'Send/receive photos with a phone' dialog.
    // Phone on same Wi-Fi as PC. PC shows a QR code with its address and a
    // token that is part of the address. Two things both happen here: PHONE
    // SENDS photos in, and PHONE TAKES photos PC sent. Received photos go into
    // a yyMMdd folder inside the chosen folder.
    internal sealed class PhoneWindow : Window
    {
        /// <summary>
        /// Owns the listener for the dialog's whole life; it is stopped in the Closed handler.
        /// </summary>
        private readonly PhoneServer server;
        /// <summary>
        /// Candidate local addresses; addressIndex picks the one encoded in the QR, and the swap
        /// button moves it along.
        /// </summary>
        private readonly List<string> addresses;
        private int addressIndex;
        /// <summary>
        /// Set once the phone connects; ShowState reads it only while nothing has been received or
        /// skipped yet.
        /// </summary>
        private bool connected;

        // Received stuff. Read by caller after the dialog closes.
        public int Photos;
        public int Videos;
        public int Skips;
        public long Bytes;
        public string LastFolder;
        /// <summary>
        /// Built by ShowQr; stays null when there is no address or Start throws, and RunSelfTest
        /// encodes it as is.
        /// </summary>
        public string Url;
        /// <summary>
        /// Counts distinct file indexes, so a phone taking the same file twice counts once.
        /// </summary>
        public int Taken => taken.Count;

        // ---- What it shows
        private readonly Image qr = new Image
        {
            Width = 232,
            Height = 232,
            SnapsToDevicePixels = true
        };

        /// <summary>
        /// A read-only TextBox rather than a TextBlock, so the address can be selected and copied.
        /// </summary>
        private readonly TextBox urlText = new TextBox
        {
            IsReadOnly = true,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            FontSize = 13.0,
            Foreground = UI.Sub,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 0)
        };

        private readonly TextBlock folderText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = UI.Ink
        };

        private readonly TextBlock status = new TextBlock
        {
            FontSize = 14.0,
            FontWeight = FontWeights.Bold,
            Foreground = UI.Ink,
            TextWrapping = TextWrapping.Wrap
        };

        private readonly TextBlock detail = new TextBlock
        {
            Foreground = UI.Sub,
            Margin = new Thickness(0, 5, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };

        /// <summary>
        /// Range 0 to 1 because the Progress handler sets a fraction; hidden until the first
        /// Progress event and again after a save or failure.
        /// </summary>
        private readonly ProgressBar bar = new ProgressBar
        {
            Height = 6,
            Minimum = 0,
            Maximum = 1,
            Margin = new Thickness(0, 9, 0, 0),
            Foreground = UI.Accent,
            Background = UI.Line,
            BorderThickness = new Thickness(0),
            Visibility = Visibility.Hidden
        };

        private readonly Button closeBtn = new Button
        {
            Content = L.T("닫기"),
            Width = 150,
            Height = 32,
            Style = Look.Action(true),
            HorizontalAlignment = HorizontalAlignment.Right
        };

        /// <summary>
        /// Stays collapsed unless ShowQr finds more than one address.
        /// </summary>
        private readonly Button swapBtn = new Button
        {
            Content = L.T("다른 주소"),
            Width = 76,
            Height = 24,
            FontSize = 11.5,
            Style = Look.Action(false),
            Margin = new Thickness(0, 6, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            Visibility = Visibility.Collapsed
        };

        // PC side send (optional).
        private readonly List<string> sendFiles;
        /// <summary>
        /// Total size of the files to send; files whose size can't be read add nothing.
        /// </summary>
        private long sendBytes;

        private readonly TextBlock sendInfo = new TextBlock
        {
            Foreground = UI.AccentInk,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 9),
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed
        };

        /// <summary>
        /// Indexes reported by server.Sent; the set ignores repeats.
        /// </summary>
        private readonly HashSet<int> taken = new HashSet<int>();

        public PhoneWindow(Window owner, List<string> send = null, bool loopbackOnly = false)
        {
            // A null list becomes empty, so Offer and ShowSend always get a list, and ShowSend
            // then shows nothing.
            sendFiles = send ?? new List<string>();
            foreach (string f in sendFiles)
            {
                // A file that can't be read is skipped for the byte total only; it stays in
                // sendFiles and is still offered and counted.
                try { sendBytes += new FileInfo(f).Length; } catch { }
            }
            Owner = owner;
            Title = L.T("휴대폰과 사진 주고받기");

            // Centred on the owner, or on the screen when there is none.
            WindowStartupLocation = owner != null
                ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
            FontFamily = UI.Text;
            FontSize = 12.5;
            Width = 440;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Background = UI.Canvas;

            // ---- The server
            // Root is where received photos are kept.
            server = new PhoneServer(PhonePaths.Root, loopbackOnly);
            server.Offer(sendFiles);
            // Records which offered file the phone took and refreshes the send line.
            server.Sent += index => Ui(() =>
            {
                taken.Add(index);
                ShowSend();
            });
            // In loopback mode the QR only ever points at this machine.
            addresses = loopbackOnly ? new List<string> { "127.0.0.1" } : PhoneServer.LocalAddresses();

            // ---- Layout
            StackPanel stack = new StackPanel { Margin = new Thickness(20, 18, 20, 18) };
            stack.Children.Add(new TextBlock
            {
                Text = L.T("1. 휴대폰을 이 PC와 같은 와이파이(공유기)에 연결합니다.\n2. 휴대폰 카메라로 아래 QR 코드를 비춥니다.\n3. 휴대폰에 뜬 화면에서 사진을 골라 보내거나, PC에서 보낸 사진을 받습니다."),
                LineHeight = 21,
                Foreground = UI.Ink,
                Margin = new Thickness(2, 0, 0, 14),
                TextWrapping = TextWrapping.Wrap
            });

            // QR as a card, address under it in small gray type so that it is
            // copyable when camera is off.
            RenderOptions.SetBitmapScalingMode(qr, BitmapScalingMode.NearestNeighbor);
            StackPanel qrStack = new StackPanel();
            qrStack.Children.Add(qr);
            qrStack.Children.Add(urlText);
            qrStack.Children.Add(swapBtn);
            stack.Children.Add(Look.Card(qrStack, new Thickness(0), new Thickness(14, 14, 14, 12)));

            // Folder.
            DockPanel folderRow = new DockPanel { Margin = new Thickness(2, 14, 0, 0) };
            Button change = new Button { Content = L.T("변경"), Width = 64, Height = 26, Style = Look.Action(false), Margin = new Thickness(8, 0, 0, 0) };
            DockPanel.SetDock(change, Dock.Right);
            folderRow.Children.Add(change);
            TextBlock label = new TextBlock { Text = L.T("저장 폴더") + "  ", Foreground = UI.Sub, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(label, Dock.Left);
            folderRow.Children.Add(label);
            folderRow.Children.Add(folderText);
            stack.Children.Add(folderRow);
            stack.Children.Add(new TextBlock
            {
                Text = L.F("받은 날짜 이름의 폴더(예: {0})를 만들어 그 안에 넣습니다.", DateTime.Now.ToString("yyMMdd")),
                Foreground = UI.Sub,
                FontSize = 11.5,
                Margin = new Thickness(2, 4, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });

            // Progress card
            StackPanel info = new StackPanel();
            info.Children.Add(sendInfo);
            info.Children.Add(status);
            info.Children.Add(detail);
            info.Children.Add(bar);
            stack.Children.Add(Look.Card(info, new Thickness(0, 14, 0, 14), new Thickness(14, 12, 14, 13)));

            stack.Children.Add(closeBtn);
            Content = stack;

            // Fills the folder and send lines before the server starts, so they show even if Start
            // fails.
            ShowFolder();
            ShowSend();
            change.Click += (_, __) => ChangeFolder();
            closeBtn.Click += (_, __) => Close();
            swapBtn.Click += (_, __) =>
            {
                // Wraps around: with 3 addresses, index 2 goes back to 0. The button is only
                // visible with more than one address.
                addressIndex = (addressIndex + 1) % addresses.Count;
                ShowQr();
            };
            // The status changes only while nothing has arrived, so a late Connected event doesn't
            // overwrite the received counts.
            server.Connected += () => Ui(() =>
            {
                connected = true;
                if (Photos + Videos + Skips == 0)
                {
                    ShowState();
                }
            });
            server.Progress += (name, got, len) => Ui(() =>
            {
                bar.Visibility = Visibility.Visible;
                // A length of 0 gives an empty bar instead of a division by zero; 3 MB of 12 MB
                // gives 0.25.
                bar.Value = len > 0 ? (double)got / len : 0.0;
                detail.Text = name + "  " + L.F("받는 중 ({0} / {1})", UI.Size(got), UI.Size(len));
            });
            server.Saved += (path, len) => Ui(() =>
            {
                // Anything PhoneServer.IsVideo rejects is counted as a photo.
                if (PhoneServer.IsVideo(path))
                {
                    Videos++;
                }
                else
                {
                    Photos++;
                }
                Bytes += len;
                // Folder of the most recent save, i.e. the dated folder under the root.
                LastFolder = Path.GetDirectoryName(path);
                bar.Visibility = Visibility.Hidden;
                detail.Text = Path.GetFileName(path);
                ShowState();
            });
            server.Skipped += name => Ui(() =>
            {
                Skips++;
                detail.Text = name + "  " + L.T("(이미 있어서 건너뜀)");
                ShowState();
            });
            // A failed file changes no counter and doesn't call ShowState; only the bar and the
            // detail line react.
            server.Failed += name => Ui(() =>
            {
                bar.Visibility = Visibility.Hidden;
                detail.Text = name + "  " + L.T("받다가 끊겼습니다.");
            });

            // ShowQr and ShowState run only after Start succeeds; if Start throws, no QR is drawn
            // and the exception message is shown instead.
            try
            {
                server.Start();
                ShowQr();
                ShowState();
            }
            catch (Exception ex)
            {
                status.Text = L.T("받을 준비를 하지 못했습니다.");
                detail.Text = ex.Message;
            }

            // Asks only while the server reports Busy; any answer but Yes cancels the close.
            Closing += (_, e) =>
            {
                if (server.Busy &&
                    Msg.Show(this, L.T("아직 받는 중입니다. 그래도 닫을까요?"),
                        L.T("브릭뷰"),
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    e.Cancel = true;
                }
            };
            // Runs once closing is final, whatever closed the window.
            Closed += (_, __) => server.Stop();
        }

        // Server calls arrive on background threads
        private void Ui(Action a)
        {
            // BeginInvoke only queues the action; an exception while queuing is ignored so it
            // never reaches the server's thread.
            try { Dispatcher.BeginInvoke(a); } catch { }
        }

        private void ShowQr()
        {
            // With no address there is nothing to encode; ShowState returns early in this case, so
            // these messages stay.
            if (addresses.Count == 0)
            {
                qr.Source = null;
                urlText.Text = "";
                status.Text = L.T("이 PC가 네트워크에 연결되어 있지 않습니다.");
                detail.Text = L.T("공유기(와이파이나 랜선)에 연결한 뒤 다시 열어 주세요.");
                return;
            }
            Url = "http://" + addresses[addressIndex] + ":" + server.Port + "/" + server.Token;
            qr.Source = QrCode.Render(QrCode.Encode(Url), 8);
            urlText.Text = Url;
            swapBtn.Visibility = addresses.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
            // The position is shown 1-based: index 0 of 2 reads as the 1st of 2.
            swapBtn.ToolTip = L.F("QR 코드를 찍어도 화면이 안 뜨면 눌러 보세요 (이 PC의 주소 {0}개 가운데 {1}번째)", addresses.Count, addressIndex + 1);
        }

        private void ShowState()
        {
            // Keeps the no-network message written by ShowQr.
            if (addresses.Count == 0)
            {
                return;
            }
            int total = Photos + Videos;
            // Until something is saved or skipped, the status only reflects whether the phone has
            // connected.
            if (total == 0 && Skips == 0)
            {
                status.Text = connected
                    ? L.T("휴대폰이 연결되었습니다. 사진을 골라 보내 주세요.")
                    : L.T("휴대폰을 기다리는 중입니다.");
                detail.Text = connected ? "" : L.T("만약 윈도우 방화벽 창이 뜨면 '액세스 허용'을 눌러 주세요.");
                return;
            }
            List<string> parts = new List<string>();
            if (Photos > 0)
            {
                parts.Add(L.N(Photos, "사진 {0}장"));
            }
            if (Videos > 0)
            {
                parts.Add(L.N(Videos, "동영상 {0}개"));
            }
            // When only skips happened, the line says nothing new was received, followed by the
            // skip count.
            string line = parts.Count > 0
                ? L.F("{0} 받음 ({1})", string.Join(", ", parts), UI.Size(Bytes))
                : L.T("새로 받은 것 없음");
            if (Skips > 0)
            {
                line += "  ·  " + L.N(Skips, "이미 있는 {0}개 건너뜀");
            }
            status.Text = line;
            // The close label promises received photos only when at least one photo or video was
            // saved.
            closeBtn.Content = total > 0 ? L.T("닫고 받은 사진 보기") : L.T("닫기");
        }

        private void ShowSend()
        {
            if (sendFiles.Count == 0)
            {
                return;
            }
            // Videos are counted by IsVideo; every other file counts as a photo.
            int videos = sendFiles.Count(f => PhoneServer.IsVideo(f));
            int photos = sendFiles.Count - videos;
            List<string> parts = new List<string>();
            if (photos > 0)
            {
                parts.Add(L.N(photos, "사진 {0}장"));
            }
            if (videos > 0)
            {
                parts.Add(L.N(videos, "동영상 {0}개"));
            }
            // The taken part is added only once the phone has taken at least one file.
            sendInfo.Text = L.T("휴대폰으로 전송:") + " " + string.Join(", ", parts) + " (" + UI.Size(sendBytes) + ")"
                          + (taken.Count > 0 ? "  ·  " + L.N(taken.Count, "휴대폰이 {0}개 받아 감") : "");
            sendInfo.Visibility = Visibility.Visible;
        }

        private void ShowFolder()
        {
            // The full path goes in the tooltip as well, because the text is trimmed with an
            // ellipsis.
            folderText.Text = PhonePaths.Root;
            folderText.ToolTip = PhonePaths.Root;
        }

        private void ChangeFolder()
        {
            using (System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog())
            {
                dlg.Description = L.T("휴대폰에서 받은 사진을 둘 폴더를 고르세요.");
                // The browser opens at the current root.
                dlg.SelectedPath = PhonePaths.Root;
                dlg.ShowNewFolderButton = true;
                if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    return;
                }
                // The new folder is saved to settings first, and then PhonePaths.Root is read back
                // for the server and the label; a cancelled dialog changes nothing.
                Settings.Current.PhoneFolder = dlg.SelectedPath;
                Settings.Current.Save();
                server.SetRoot(PhonePaths.Root);
                ShowFolder();
            }
        }

        // ---- Self test
        // The window sits off screen. The QR code (as text and image) and the
        // Url are written to outDir, screenshots are taken at the start and
        // near the end, and after the given seconds the counts are written out
        // and the window closes.
        public void RunSelfTest(string outDir, int seconds)
        {
            // Placed off screen so the window still renders and lays out without being seen.
            Left = -3000;
            Top = 0;
            ShowInTaskbar = false;
            // Waits for Loaded so Content has a size for the screenshots and Url has been built by
            // the constructor.
            Loaded += (_, __) =>
            {
                Directory.CreateDirectory(outDir);
                bool[,] code = QrCode.Encode(Url);
                StringBuilder sb = new StringBuilder();
                // One text line per row, with '1' for a dark module and '0' for a light one.
                for (int y = 0; y < code.GetLength(0); y++)
                {
                    for (int x = 0; x < code.GetLength(1); x++)
                    {
                        sb.Append(code[y, x] ? '1' : '0');
                    }
                    sb.Append('\n');
                }
                File.WriteAllText(Path.Combine(outDir, "qr.txt"), sb.ToString());
                SavePng(QrCode.Render(code, 8), Path.Combine(outDir, "qr.png"));
                File.WriteAllText(Path.Combine(outDir, "url.txt"), Url);

                DispatcherTimer shot = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                int tick = 0;
                shot.Tick += (_2, __2) =>
                {
                    // Ticks come once a second. With seconds = 10 the shots are taken at ticks 1
                    // and 9 and the results at tick 10; with seconds = 2 only the start shot is
                    // taken, because the first test already matches at tick 1.
                    if (++tick == 1 || tick == seconds - 1)
                    {
                        FrameworkElement el = (FrameworkElement)Content;
                        // The bitmap is the content's current size at 96 dpi.
                        RenderTargetBitmap bmp = new RenderTargetBitmap(
                            (int)el.ActualWidth, (int)el.ActualHeight,
                            96, 96, PixelFormats.Pbgra32);
                        DrawingVisual dv = new DrawingVisual();
                        using (DrawingContext dc = dv.RenderOpen())
                        {
                            // The canvas colour is painted first so the PNG has the window
                            // background instead of transparent areas.
                            dc.DrawRectangle(UI.Canvas, null, new Rect(0, 0, el.ActualWidth, el.ActualHeight));
                            dc.DrawRectangle(new VisualBrush(el), null, new Rect(0, 0, el.ActualWidth, el.ActualHeight));
                        }
                        bmp.Render(dv);
                        SavePng(bmp, Path.Combine(outDir, tick == 1 ? "window_start.png" : "window_end.png"));
                    }
                    // Keeps the timer running until the given number of seconds has passed.
                    if (tick < seconds)
                    {
                        return;
                    }
                    shot.Stop();
                    File.WriteAllText(Path.Combine(outDir, "result.txt"),
                        "photos=" + Photos + "\nvideos=" + Videos + "\nskips=" + Skips +
                        "\nbytes=" + Bytes + "\nfolder=" + LastFolder +
                        "\ntaken=" + Taken + "\nsend=" + sendInfo.Text +
                        "\nstatus=" + status.Text + "\ndetail=" + detail.Text + "\n");
                    // Close still raises Closing, so a transfer in progress would bring up the
                    // confirmation box.
                    Close();
                };
                shot.Start();
            };
        }

        /// <summary>
        /// Writes a single-frame PNG, replacing any file already at the path.
        /// </summary>
        private static void SavePng(BitmapSource bmp, string path)
        {
            PngBitmapEncoder enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            using (FileStream fs = File.Create(path))
            {
                enc.Save(fs);
            }
        }
    }
}
