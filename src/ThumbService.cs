using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ImageViewer
{
    /// <summary>
    /// 썸네일을 뒤에서 만든다. 보이는 항목부터, 한 번 만든 것은 디스크 캐시에 둔다.
    /// </summary>
    internal static class ThumbService
    {
        private const int FolderShotSize = 160;

        private static readonly object gate = new object();
        private static readonly LinkedList<FileItem> queue = new LinkedList<FileItem>();
        private static readonly Dictionary<FileItem, LinkedListNode<FileItem>> queued = new Dictionary<FileItem, LinkedListNode<FileItem>>();
        private static Dictionary<FileItem, int> sizes = new Dictionary<FileItem, int>();
        private static List<FileItem> items = new List<FileItem>();
        private static int generation;

        public static event Action Updated;

        public static int DecodeSize { get; set; } = 220;

        public static void Start()
        {
            int n = Math.Max(1, Math.Min(4, Environment.ProcessorCount / 2));
            for (int i = 0; i < n; i++)
            {
                new Thread(Work) { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "ThumbService" }.Start();
            }
            ThreadPool.QueueUserWorkItem(delegate { TrimDisk(); });
        }

        public static void SetFolder(List<FileItem> list)
        {
            lock (gate)
            {
                generation++;
                queue.Clear();
                queued.Clear();
                items = new List<FileItem>(list);
                Dictionary<FileItem, int> keep = new Dictionary<FileItem, int>();
                foreach (FileItem it in items)
                {
                    if (it.IsFolder || it.ThumbFailed)
                    {
                        continue;
                    }
                    int size;
                    if (it.Thumb != null && sizes.TryGetValue(it, out size))
                    {
                        keep[it] = size;
                        it.ThumbIsPreview = size != DecodeSize;
                        if (!it.ThumbIsPreview)
                        {
                            continue;
                        }
                    }
                    queued[it] = queue.AddLast(it);
                }
                sizes = keep;
                Monitor.PulseAll(gate);
            }
        }

        public static void Prioritize(FileItem item)
        {
            lock (gate)
            {
                LinkedListNode<FileItem> node;
                if (queued.TryGetValue(item, out node) && node != queue.First)
                {
                    queue.Remove(node);
                    queue.AddFirst(node);
                }
            }
        }

        public static BitmapSource FolderShot(string imagePath)
        {
            return Get(imagePath, FolderShotSize, Settings.Current.AutoRotate);
        }

        // 메모리에 든 썸네일을 버리고 지금 폴더를 다시 만든다 (자동 회전을 바꿨을 때).
        public static void ClearMemory()
        {
            lock (gate)
            {
                foreach (FileItem it in items)
                {
                    it.Thumb = null;
                    it.ThumbIsPreview = false;
                    it.ThumbFailed = false;
                }
                SetFolder(items);
            }
        }

        static void Work()
        {
            while (true)
            {
                FileItem it;
                int size, gen;
                lock (gate)
                {
                    while (queue.Count == 0)
                    {
                        Monitor.Wait(gate);
                    }
                    it = queue.First.Value;
                    queue.RemoveFirst();
                    queued.Remove(it);
                    size = DecodeSize;
                    gen = generation;
                }

                BitmapSource bmp = null;
                try
                {
                    bmp = Get(it.FullPath, size, Settings.Current.AutoRotate);
                }
                catch
                {
                }

                lock (gate)
                {
                    if (gen != generation)
                    {
                        continue;
                    }
                    if (bmp != null)
                    {
                        it.Thumb = bmp;
                        it.ThumbIsPreview = false;
                        sizes[it] = size;
                    }
                    else
                    {
                        it.ThumbFailed = true;
                    }
                }
                Action h = Updated;
                if (h != null) h();
            }
        }

        // 디스크 캐시에 있으면 그것을, 없으면 원본을 줄여 읽고 캐시에 남긴다.
        static BitmapSource Get(string path, int size, bool rotate)
        {
            if (!Settings.Current.UseDiskCache)
            {
                return ImageLoader.Load(path, size, rotate, true);
            }
            FileInfo fi = new FileInfo(path);
            string key = path.ToLowerInvariant() + "|" + fi.LastWriteTimeUtc.Ticks + "|" + fi.Length + "|" + size + "|" + (rotate ? 1 : 0);
            string file = Path.Combine(AppPaths.CacheDir, Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(key))) + ".thumb");
            if (File.Exists(file))
            {
                try
                {
                    using (FileStream fs = File.OpenRead(file))
                    {
                        BitmapSource hit = BitmapDecoder.Create(fs, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
                        hit.Freeze();
                        return hit;
                    }
                }
                catch (Exception ex)
                {
                    UI.Log(ex);
                }
            }

            BitmapSource bmp = ImageLoader.Load(path, size, rotate, true);
            try
            {
                // 투명한 그림은 PNG, 나머지는 JPEG로 둔다.
                BitmapEncoder enc = bmp.Format == PixelFormats.Bgra32 || bmp.Format == PixelFormats.Pbgra32 || bmp.Palette != null
                    ? (BitmapEncoder)new PngBitmapEncoder()
                    : new JpegBitmapEncoder { QualityLevel = 90 };
                enc.Frames.Add(BitmapFrame.Create(bmp));
                Directory.CreateDirectory(AppPaths.CacheDir);
                using (FileStream fs = File.Create(file))
                {
                    enc.Save(fs);
                }
            }
            catch (Exception ex)
            {
                UI.Log(ex);
            }
            return bmp;
        }

        // ---------------------------- 디스크 캐시 (WPF 형식을 쓰지 않는다)

        static List<FileInfo> CacheFiles()
        {
            try
            {
                return new DirectoryInfo(AppPaths.CacheDir).GetFiles("*", SearchOption.AllDirectories).ToList();
            }
            catch (Exception ex)
            {
                if (!(ex is DirectoryNotFoundException))
                {
                    UI.Log(ex);
                }
                return new List<FileInfo>();
            }
        }

        public static long DiskUsage
        {
            get { return CacheFiles().Sum(f => f.Length); }
        }

        public static void TrimDisk()
        {
            long limit = (long)Settings.Current.DiskCacheLimitMB << 20;
            List<FileInfo> files = CacheFiles();
            long total = files.Sum(f => f.Length);
            foreach (FileInfo f in files.OrderBy(f => f.LastWriteTimeUtc))
            {
                if (total <= limit)
                {
                    break;
                }
                long length = f.Length;
                try
                {
                    f.Delete();
                    total -= length;
                }
                catch (Exception ex)
                {
                    UI.Log(ex);
                }
            }
        }

        public static void ClearDisk()
        {
            foreach (FileInfo f in CacheFiles())
            {
                try
                {
                    f.Delete();
                }
                catch (Exception ex)
                {
                    UI.Log(ex);
                }
            }
        }
    }
}
