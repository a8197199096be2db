/*
 * Sets up and runs the app: it registers code-page encodings and sets the data paths. It then
 * installs a handler that logs unhandled UI exceptions, shows them, and keeps running. Next it
 * clears the last share temp folder and loads settings and language. Finally it opens either a
 * self-test window chosen by the first argument or the main window. AppPaths.Init has to come
 * before Settings.Load because the settings file path depends on it. ThumbService starts only for
 * the windows opened after the decorate and phone tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;

namespace ImageViewer
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            // Any first argument starting with "--" asks for portable mode (unless BRICKVIEW_HOME
            // is set), so test runs keep their data next to the executable.
            AppPaths.Init(args.Length > 0 && args[0].StartsWith("--"));
            var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            app.DispatcherUnhandledException += (s, e) =>
            {
                UI.Log(e.Exception);
                Msg.Show(L.T("오류가 발생했습니다.") + "\n" + e.Exception.Message + "\n\n" + L.T("자세한 내용:") + " " + AppPaths.LogFile, L.T("브릭뷰"), MessageBoxButton.OK, MessageBoxImage.Error);
                // Marking the exception handled keeps the app open after the message box.
                e.Handled = true;
            };

            // 지난번 공유에 쓴 임시 폴더를 비운다.
            try
            {
                // A failed delete is ignored, for example when a file in it is still in use.
                if (Directory.Exists(ShareWindow.TempDir)) Directory.Delete(ShareWindow.TempDir, true);
            }
            catch { }

            Settings.Load();
            L.Init(Settings.Current.Language);

            if (args.Length >= 3 && args[0] == "--decorate-test")
            {
                var decorate = new DecorateWindow(null, args[1]);
                decorate.RunSelfTest(args[2]);
                app.Run(decorate);
                return;
            }
            if (args.Length >= 2 && args[0] == "--phone-test")
            {
                // The phone test takes the working folder in args[1], an optional number in
                // args[2] (default 40), and files from args[3] on. It points PhoneFolder at a
                // "recv" subfolder for this run only.
                Settings.Current.PhoneFolder = Path.Combine(args[1], "recv");
                var files = new List<string>();
                for (int i = 3; i < args.Length; i++) files.Add(args[i]);
                var phone = new PhoneWindow(null, files, true);
                phone.RunSelfTest(args[1], args.Length >= 3 ? int.Parse(args[2]) : 40);
                app.Run(phone);
                return;
            }

            ThumbService.Start();

            if (args.Length >= 3 && args[0] == "--edit-test")
            {
                var w = new MainWindow(args[1]);
                w.RunEditTest(args[1], args[2]);
                app.Run(w);
                return;
            }
            if (args.Length >= 3 && args[0] == "--thumb-test")
            {
                var w = new MainWindow(args[1]);
                var mode = args.Length >= 4 ? args[3] : "";
                // The optional fourth argument turns on one of four modes; any other value leaves
                // all four off.
                w.RunThumbTest(args[1], args[2], mode == "all", mode == "size", mode == "enter", mode == "band");
                app.Run(w);
                return;
            }
            if (args.Length >= 4 && args[0] == "--date-test")
            {
                var w = new MainWindow(args[1]);
                w.RunDateTest(args[1], args[2], args[3]);
                app.Run(w);
                return;
            }
            if (args.Length >= 3 && args[0] == "--manual-shots")
            {
                var w = new MainWindow(args[1]);
                w.RunManualShots(args[1], args[2]);
                app.Run(w);
                return;
            }

            // Otherwise the first argument, if any, is passed to the main window, or null when
            // there are no arguments.
            app.Run(new MainWindow(args.Length > 0 ? args[0] : null));
        }
    }
}
