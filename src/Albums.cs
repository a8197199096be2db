/*
 * Keeps a list of albums, each a display name paired with a folder path, in a tab-separated
 * albums.ini under the app data directory. The file is loaded the first time All is read. Folders
 * are compared after normalizing to a full path without a trailing backslash, ignoring case, so
 * Find, Add and SyncWithRoot agree on what counts as a duplicate. SyncWithRoot matches the list to
 * the visible subfolders of Root, and CreateNew makes a folder under Root and registers it through
 * Add. Each method that changes the list saves the whole list at once, unless the existing file
 * could not be read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;

namespace ImageViewer
{
    // 사용자가 이름을 붙여 관리하는 폴더(앨범).
    // 실제 폴더 하나에 대응한다.
    // 폴더가 아니라 등록 목록(albums.ini)에 있는 것이 기준이라, 목록에서 빼도 사진은 그대로이고
    // 같은 앨범으로 보던 파일 도구·다른 모드도 그대로 동작한다.
    internal sealed class Album
    {
        public string Name;
        public string Folder;
    }

    internal static class Albums
    {
        /// <summary>
        /// Stays null until All is first read; Load then always puts a fresh list here, even when
        /// the file is missing or unreadable.
        /// </summary>
        private static List<Album> all;
        private static bool unread;   // 있는 목록 파일을 읽지 못했으면 빈 목록으로 덮어쓰지 않는다
        public static List<Album> All
        {
            get
            {
                if (all == null) Load();
                return all;
            }
        }

        private static string FilePath => AppPaths.Data("albums.ini");

        // 새 앨범을 만드는 기본 위치. 누가 만들었든(폴더 생성·다른 프로그램) 이 아래에 있으면 앨범이다.
        public static string Root
        {
            get
            {
                // A blank or whitespace-only AlbumFolder setting falls back to a localized folder
                // name under the user's Pictures folder.
                var p = (Settings.Current.AlbumFolder ?? "").Trim();
                return p.Length > 0 ? p : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), L.T("브릭뷰 앨범"));
            }
        }

        static void Load()
        {
            all = new List<Album>();
            try
            {
                if (!File.Exists(FilePath)) return;
                foreach (var line in File.ReadAllLines(FilePath, Encoding.UTF8))
                {
                    // A line is kept only if it has a tab that is neither its first nor its last
                    // character, and it is split at the first tab: "Trip\tD:\Albums\Trip" gives
                    // name "Trip", while "Trip\t" is skipped.
                    var i = line.IndexOf('\t');
                    if (i > 0 && i < line.Length - 1)
                        all.Add(new Album { Name = line.Substring(0, i).Trim(), Folder = line.Substring(i + 1).Trim() });
                }
            }
            catch (Exception ex) { UI.Log(ex); unread = true; }
        }

        public static void Save()
        {
            // If an existing albums.ini failed to load, the list in memory is empty or partial, so
            // writing it would wipe the file.
            if (unread) return;
            try
            {
                var sb = new StringBuilder();
                // Writes one name-tab-folder line per album in list order, which is the format
                // Load reads back.
                foreach (var a in All)
                    sb.Append(a.Name).Append('\t').Append(a.Folder).AppendLine();
                File.WriteAllText(FilePath, sb.ToString(), Encoding.UTF8);
            }
            catch (Exception ex) { UI.Log(ex); }
        }

        /// <summary>
        /// If GetFullPath throws, the input is kept as given. Trailing backslashes are removed only
        /// from strings longer than three characters, so "C:\" keeps its backslash while
        /// "C:\Photos\" becomes "C:\Photos".
        /// </summary>
        static string Normal(string p)
        {
            try { p = Path.GetFullPath(p); } catch { }
            return p.Length <= 3 ? p : p.TrimEnd('\\');
        }

        /// <summary>
        /// Returns the first album whose normalized folder equals the normalized argument, or null
        /// for a null or empty argument.
        /// </summary>
        public static Album Find(string folder)
        {
            if (string.IsNullOrEmpty(folder)) return null;
            var n = Normal(folder);
            foreach (var a in All)
                if (string.Equals(Normal(a.Folder), n, StringComparison.OrdinalIgnoreCase)) return a;
            return null;
        }

        // 앨범 폴더 아래 폴더는 전부 앨범이라고 보고 목록을 맞춘다.
        // 없어진 폴더는 빼고, 새로 생긴 폴더는 이름순으로 뒤에 붙인다.
        public static bool SyncWithRoot()
        {
            var root = Root;
            var rootN = Normal(root);
            var changed = false;
            try
            {
                // 옮겨 담는 위치를 바꾸면 다른 곳에 있던 앨범은 목록에서 빠진다. 폴더와 사진은 그대로.
                var moved = All.RemoveAll(a => !string.Equals(Normal(Path.GetDirectoryName(Normal(a.Folder)) ?? ""), rootN, StringComparison.OrdinalIgnoreCase) || !Directory.Exists(a.Folder));
                if (moved > 0) changed = true;

                // With no Root folder there is nothing to add, so only the removals are saved.
                if (!Directory.Exists(root))
                {
                    if (changed) Save();
                    return changed;
                }

                // Sorting before appending puts new albums in name order after the existing ones,
                // which keep their order.
                var dirs = new List<string>(Directory.GetDirectories(root));
                dirs.Sort(StringComparer.OrdinalIgnoreCase);
                foreach (var d in dirs)
                {
                    // 숨김·시스템 폴더는 휴지통처럼 진짜 폴더다. 앨범으로 세지 않는다.
                    if ((File.GetAttributes(d) & (FileAttributes.Hidden | FileAttributes.System)) != 0) continue;
                    if (Find(d) != null) continue;
                    All.Add(new Album { Name = Path.GetFileName(d), Folder = Normal(d) });
                    changed = true;
                }
            }
            catch (Exception ex) { UI.Log(ex); }
            if (changed) Save();
            return changed;
        }

        public static void Move(Album a, int to)
        {
            var i = All.IndexOf(a);
            if (i < 0) return;
            All.RemoveAt(i);
            if (to > i) to--;
            All.Insert(Math.Max(0, Math.Min(All.Count, to)), a);
            Save();
        }

        /// <summary>
        /// For a folder that is already listed, returns that album unchanged and does not save. An
        /// empty name falls back to the folder's last segment, then to the whole path (for example
        /// "C:\").
        /// </summary>
        public static Album Add(string name, string folder)
        {
            var ex = Find(folder);
            if (ex != null) return ex;
            folder = Normal(folder);
            if (string.IsNullOrWhiteSpace(name)) name = Path.GetFileName(folder);
            if (string.IsNullOrWhiteSpace(name)) name = folder;
            var a = new Album { Name = name.Trim(), Folder = folder };
            All.Add(a);
            Save();
            return a;
        }

        // 이름을 받아 Root 아래 폴더를 만들고 앨범으로 등록한다.
        public static Album CreateNew(Window owner)
        {
            var d = new RenameDialog(owner, "", true) { Title = L.T("새 앨범 만들기 (예: 여행, 가족)") };
            if (d.ShowDialog() != true || string.IsNullOrWhiteSpace(d.Result)) return null;
            var name = d.Result.Trim();
            // Rejects names such as "a/b" before any folder is made, so the new folder always
            // lands directly in Root.
            if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                Msg.Show(owner, L.T("이름에 쓸 수 없는 글자가 있습니다.") + "  \\ / : * ? \" < > |", L.T("브릭뷰"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return null;
            }
            try
            {
                var folder = Path.Combine(Root, name);
                // CreateDirectory does not fail if the folder already exists, and Add then returns
                // the registered album if there is one.
                Directory.CreateDirectory(folder);
                return Add(name, folder);
            }
            catch (Exception ex)
            {
                UI.Log(ex);
                Msg.Show(owner, L.T("앨범 폴더를 만들지 못했습니다.") + "\n" + ex.Message, L.T("브릭뷰"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return null;
            }
        }
    }
}
