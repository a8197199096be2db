using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ImageViewer
{
    /// <summary>
    /// One listing entry, file or folder. FolderReader never sets Length for folders, so it stays
    /// zero there.
    /// </summary>
    public sealed class FileItem
    {
        public string FullPath;
        public string Name;
        public bool IsFolder;
        public long Length;
        public DateTime Modified;
        public DateTime? Taken;
        public bool Selected;
        public BitmapSource Thumb;
        public bool ThumbIsPreview;
        public bool ThumbFailed;
        public BitmapSource[] FolderPreview;
        public FormattedText NameText;
        public double NameTextWidth;
    }
}
