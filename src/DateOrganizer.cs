/*
 * Builds and carries out file-move plans that either sort a folder's images into per-day
 * subfolders or pull images from every visible subfolder up into the folder itself. MakePlan or
 * MakeGatherPlan produce a Plan of source-to-target pairs with per-group counts. Run performs the
 * moves, writes the moves that succeeded to a record file, and deletes folders the moves left
 * empty. LastRun reads that record back, and Undo reverses it, rewriting the record with only the
 * moves that failed. Each Run overwrites the record, so only the latest run can be undone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ImageViewer {
    // 일자별 정리·한 곳에 모으기와 마지막 정리 되돌리기
    internal static class DateOrganizer {
        internal sealed class Plan {
            public string Folder;
            public readonly List<KeyValuePair<string, string>> Moves = new List<KeyValuePair<string, string>>();   // 원래 자리 → 옮길 자리
            /// <summary>
            /// Counts files per target group, either the day name or the source subfolder relative
            /// to Folder. Keys are case-insensitive and kept sorted.
            /// </summary>
            public readonly SortedDictionary<string, int> Groups = new SortedDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            public int Count { get { return Moves.Count; } }

            public void Add(string from, string to, string group) {
                Moves.Add(new KeyValuePair<string, string>(from, to));
                int n;
                // For a new group TryGetValue leaves n at 0, so the first Add stores a count of 1.
                Groups.TryGetValue(group, out n);
                Groups[group] = n + 1;
            }
        }

        internal sealed class Result {
            public int Moved, Failed;
            public string FirstError;
        }

        static string RecordFile { get { return AppPaths.Data("organize_undo.txt"); } }

        public static Plan MakePlan(string folder, Action<int, int> progress) {
            var plan = new Plan { Folder = folder };
            var files = Directory.GetFiles(folder).Where(ImageLoader.IsImage)
                                 .OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase).ToList();
            for (int i = 0; i < files.Count; i++) {
                progress(i, files.Count);
                // The yyMMdd format uses the invariant culture, so the day folder name does not
                // depend on the user's locale or calendar.
                string day = PhotoDate.Taken(files[i]).ToString("yyMMdd", CultureInfo.InvariantCulture);
                plan.Add(files[i], Path.Combine(folder, day, Path.GetFileName(files[i])), day);
            }
            PhotoDate.Flush();
            return plan;
        }

        public static Plan MakeGatherPlan(string folder) {
            var plan = new Plan { Folder = folder };
            bool showHidden = Settings.Current.ShowHidden;
            Action<string> walk = null;
            // walk is declared as null first so the lambda can call itself. Each subfolder's
            // images are added before the walk descends into that subfolder, with siblings taken
            // in name order.
            walk = dir => {
                foreach (var sub in new DirectoryInfo(dir).EnumerateDirectories().Where(d => FolderReader.Visible(d, showHidden))
                                 .Select(d => d.FullName).OrderBy(d => Path.GetFileName(d), StringComparer.OrdinalIgnoreCase)) {
                    foreach (var file in Directory.GetFiles(sub).Where(ImageLoader.IsImage)
                                 .OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase)) {
                        // Every target lands directly in folder, so two targets may share a name.
                        // Run passes each name through FreeName before moving.
                        plan.Add(file, Path.Combine(folder, Path.GetFileName(file)), Path.GetRelativePath(folder, sub));
                    }
                    walk(sub);
                }
            };
            walk(folder);
            return plan;
        }

        public static Result Run(Plan plan, Action<int, int> progress) {
            var res = new Result();
            // Holds the paths actually used, after FreeName, because Undo must move files back
            // from where they really ended up.
            var done = new List<KeyValuePair<string, string>>();
            try {
                for (int i = 0; i < plan.Moves.Count; i++) {
                    progress(i, plan.Moves.Count);
                    var m = plan.Moves[i];
                    try {
                        string dir = Path.GetDirectoryName(m.Value);
                        Directory.CreateDirectory(dir);
                        string to = FileOps.FreeName(dir, Path.GetFileNameWithoutExtension(m.Value), Path.GetExtension(m.Value));
                        File.Move(m.Key, to);
                        done.Add(new KeyValuePair<string, string>(m.Key, to));
                        res.Moved++;
                    } catch (Exception ex) {
                        res.Failed++;
                        if (res.FirstError == null) res.FirstError = Path.GetFileName(m.Key) + ": " + ex.Message;
                    }
                }
            } finally {
                // Runs even if the progress callback throws, so moves already made stay undoable.
                // The first line is the folder, then one source-tab-target line per move.
                var sb = new StringBuilder();
                sb.Append(plan.Folder).AppendLine();
                foreach (var m in done) sb.Append(m.Key).Append('\t').Append(m.Value).AppendLine();
                File.WriteAllText(RecordFile, sb.ToString(), Encoding.UTF8);
            }
            // Prunes the folders the files came from. RemoveEmpty never deletes the base folder
            // itself, so sorting by day leaves it in place.
            RemoveEmpty(plan.Folder, done.Select(m => Path.GetDirectoryName(m.Key)));
            return res;
        }

        public static Plan LastRun() {
            try {
                if (!File.Exists(RecordFile)) return null;
                var lines = File.ReadAllLines(RecordFile, Encoding.UTF8);
                // The record needs the folder line plus at least one move.
                if (lines.Length < 2) return null;
                var plan = new Plan { Folder = lines[0] };
                foreach (var line in lines.Skip(1)) {
                    int t = line.IndexOf('\t');
                    // Requiring t > 0 skips lines that have no tab or an empty source path.
                    if (t > 0) plan.Moves.Add(new KeyValuePair<string, string>(line.Substring(0, t), line.Substring(t + 1)));
                }
                return plan.Moves.Count > 0 ? plan : null;
            } catch (Exception ex) { UI.Log(ex); return null; }
        }

        public static Result Undo(Action<int, int> progress) {
            var res = new Result();
            var plan = LastRun();
            if (plan == null) return res;
            var left = new List<KeyValuePair<string, string>>();   // 못 되돌린 것은 기록에 남겨 다시 되돌릴 수 있게 한다
            for (int i = 0; i < plan.Moves.Count; i++) {
                progress(i, plan.Moves.Count);
                var m = plan.Moves[i];
                try {
                    Directory.CreateDirectory(Path.GetDirectoryName(m.Key));
                    // The original directory is recreated first because pruning after a gather may
                    // have deleted it.
                    File.Move(m.Value, m.Key);
                    res.Moved++;
                } catch (Exception ex) {
                    res.Failed++;
                    left.Add(m);
                    if (res.FirstError == null) res.FirstError = Path.GetFileName(m.Value) + ": " + ex.Message;
                }
            }
            // Prunes the target folders, such as day folders that the undo emptied.
            RemoveEmpty(plan.Folder, plan.Moves.Select(m => Path.GetDirectoryName(m.Value)));
            // When every move is restored the record is deleted, so a second Undo returns an empty
            // Result.
            if (left.Count == 0) File.Delete(RecordFile);
            else File.WriteAllLines(RecordFile, new[] { plan.Folder }.Concat(left.Select(m => m.Key + "\t" + m.Value)), Encoding.UTF8);
            return res;
        }

        // 비게 된 폴더를 안쪽부터 지운다(기준 폴더와 다른 파일이 남은 폴더는 둔다)
        static void RemoveEmpty(string folder, IEnumerable<string> dirs) {
            string top = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
            // Longest paths come first so deeper folders are tried before their parents.
            foreach (var start in dirs.Distinct(StringComparer.OrdinalIgnoreCase).OrderByDescending(d => d.Length)) {
                // Climbs from start toward top, stopping before top. For top "p" and start
                // "p/a/b", it deletes b if empty, then a if empty, and stops at the first folder
                // that is missing or still has entries.
                for (string d = Path.GetFullPath(start).TrimEnd(Path.DirectorySeparatorChar);
                     d != null && d.Length > top.Length && d.StartsWith(top, StringComparison.OrdinalIgnoreCase);
                     d = Path.GetDirectoryName(d)) {
                    try {
                        if (!Directory.Exists(d) || Directory.EnumerateFileSystemEntries(d).Any()) break;
                        Directory.Delete(d);
                    } catch (Exception ex) { UI.Log(ex); break; }
                }
            }
        }
    }
}
