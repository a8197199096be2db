using System.Runtime.InteropServices;

namespace ImageViewer
{
    internal static class Native
    {
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        public static extern int StrCmpLogicalW(string a, string b);
    }
}
