/*
 * Makes one temp folder the app's home for the whole test run and hands out fresh subfolders under
 * it. Tests run one at a time because they share process-wide state such as L, Settings.Current
 * and AppPaths.
 */
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ImageViewer.Tests {
    // One temporary data folder for the whole run: AppPaths is process-wide.
    internal static class TestHome {
        static readonly object gate = new object();
        static string root;

        public static string Root {
            get {
                // The lock keeps Root's first-time setup from running twice.
                lock (gate) {
                    if (root == null) {
                        root = Path.Combine(Path.GetTempPath(), "bv-test-" + Guid.NewGuid().ToString("N"));
                        // The variable must be set before AppPaths.Init, which reads where the
                        // app's home is.
                        Environment.SetEnvironmentVariable("BRICKVIEW_HOME", root);
                        AppPaths.Init(false);
                    }
                    return root;
                }
            }
        }

        public static string NewDir() {
            // A GUID name gives each caller an empty folder of its own.
            string d = Path.Combine(Root, "t-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }
    }
}
