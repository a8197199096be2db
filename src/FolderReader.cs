using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ImageViewer
{
    // 폴더 안의 하위 폴더와 사진 목록. 시스템 파일은 늘 빼고, 숨김 파일은 설정에 따라 뺌.
    internal static class FolderReader
    {
        internal static bool Visible(FileSystemInfo i, bool showHidden)
        {
            FileAttributes a = i.Attributes;
            // System entries are always left out. Hidden entries appear only when showHidden is
            // true.
            return (a & FileAttributes.System) == 0 && (showHidden || (a & FileAttributes.Hidden) == 0);
        }

        public static List<FileItem> Read(string folder, bool showHidden, bool includeFolders)
        {
            DirectoryInfo dir = new DirectoryInfo(folder);
            List<FileItem> list = new List<FileItem>();
            if (includeFolders)
                foreach (DirectoryInfo d in dir.EnumerateDirectories())
                    if (Visible(d, showHidden))
                        list.Add(new FileItem { FullPath = d.FullName, Name = d.Name, IsFolder = true, Modified = d.LastWriteTime });
            // Files are kept by extension only, without being opened. Folders are never filtered
            // by type.
            foreach (FileInfo f in dir.EnumerateFiles())
                if (Visible(f, showHidden) && ImageLoader.IsImage(f.Name))
                    list.Add(new FileItem { FullPath = f.FullName, Name = f.Name, Length = f.Length, Modified = f.LastWriteTime });
            return list;
        }

        // key: 0 이름(자연 순서), 1 수정한 날짜, 2 크기, 3 종류(확장자). 폴더는 늘 앞에.
        public static void Sort(List<FileItem> items, int key, bool descending)
        {
            Comparison<FileItem> by;
            switch (key)
            {
                case 1: by = (a, b) => a.Modified.CompareTo(b.Modified); break;
                case 2: by = (a, b) => a.Length.CompareTo(b.Length); break;
                case 3: by = (a, b) => string.Compare(Path.GetExtension(a.Name), Path.GetExtension(b.Name), StringComparison.OrdinalIgnoreCase); break;
                // Key 0 or an unknown key makes every pair equal, so the name tiebreak below
                // decides the order.
                default: by = (a, b) => 0; break;
            }
            items.Sort((a, b) =>
            {
                // Returned before the descending flip, so folders stay first in both directions.
                if (a.IsFolder != b.IsFolder) return a.IsFolder ? -1 : 1;
                int c = by(a, b);
                // Ties fall back to natural name order, where "2.jpg" comes before "10.jpg".
                if (c == 0) c = Native.StrCmpLogicalW(a.Name, b.Name);
                return descending ? -c : c;
            });
        }

        public static bool HasSubFolders(string folder, bool showHidden)
        {
            try { return new DirectoryInfo(folder).EnumerateDirectories().Any(d => Visible(d, showHidden)); }
            catch { return false; }
        }

        public static IEnumerable<string> SubFolders(string folder, bool showHidden)
        {
            // A folder that cannot be read gives an empty list rather than an error.
            try
            {
                List<string> list = new DirectoryInfo(folder).EnumerateDirectories()
                    .Where(d => Visible(d, showHidden)).Select(d => d.FullName).ToList();
                list.Sort(Native.StrCmpLogicalW);
                return list;
            }
            catch { return new string[0]; }
        }
    }
}
