using System;
using System.IO;

namespace ImageViewer
{
    // 휴대폰에서 받은 사진을 두는 곳.
    internal static class PhonePaths
    {
        public static string Root
        {
            get
            {
                string p = (Settings.Current.PhoneFolder ?? "").Trim();
                return p.Length > 0 ? p : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), L.T("휴대폰 사진"));
            }
        }
    }
}
