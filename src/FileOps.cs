/*
 * Manages image files on disk: clipboard copy, cut and paste of file lists, copying or moving into
 * a folder, deletion, format conversion and rotation. Copy and cut put a file drop list and a
 * "Preferred DropEffect" value on the system clipboard, and Paste reads that value back to choose
 * between moving and copying. Paste and Transfer run the same per-item steps through the Visual
 * Basic FileSystem calls, which show the shell's progress and conflict dialogs; a user cancel
 * stops the whole batch. ConvertFormat and RotateFile both encode into a temporary file through
 * Encode and only then move it into place.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.VisualBasic.FileIO;

namespace ImageViewer {
    internal static class FileOps {
        // 클립보드(복사/잘라내기)
        public static void ToClipboard(IEnumerable<FileItem> items, bool cut) {
            var paths = new List<string>();
            foreach (var it in items) paths.Add(it.FullPath);
            PathsToClipboard(paths, cut);
        }
        public static void PathsToClipboard(IEnumerable<string> paths, bool cut) {
            var list = new StringCollection();
            foreach (var p in paths) list.Add(p);
            if (list.Count == 0) return;
            var d = new DataObject();
            d.SetFileDropList(list);
            // The value is a DROPEFFECT bit mask written as a 4-byte integer: 2 is move, 5 is copy
            // plus link. Paste tests only bit 2, so cut reads as move and copy reads as copy.
            d.SetData("Preferred DropEffect", new MemoryStream(BitConverter.GetBytes(cut ? 2 : 5))); // 2=이동, 1/5=복사
            // Passing true keeps the data on the clipboard after this application exits.
            Clipboard.SetDataObject(d, true);
        }
        /// <summary>
        /// Clipboard access can throw while another process holds the clipboard open, and that case
        /// is reported as no files.
        /// </summary>
        public static bool ClipboardHasFiles() { try { return Clipboard.ContainsFileDropList(); } catch { return false; } }
        // 클립보드 파일을 폴더에 붙여넣기 (잘라내기면 이동)
        public static int Paste(string folder) {
            if (!Clipboard.ContainsFileDropList()) return 0;
            StringCollection paths = Clipboard.GetFileDropList();
            bool move = false; try {
                var ms = Clipboard.GetDataObject().GetData("Preferred DropEffect") as MemoryStream;
                // Any failure while reading the effect leaves move false, so an unreadable effect
                // falls back to copying.
                if (ms != null) { var b = new byte[4]; ms.Position = 0; ms.Read(b, 0, 4); move = (BitConverter.ToInt32(b, 0) & 2) != 0; }
            } catch { }
            int done = 0;
            foreach (string src in paths) {
                // Paths that no longer exist are skipped and not counted.
                bool isDir = Directory.Exists(src); if (!isDir && !File.Exists(src)) continue;
                string dst = Path.Combine(folder, Path.GetFileName(src));
                // The item already lives in the target folder: a cut does nothing, and a copy gets
                // a fresh name from UniqueCopyName.
                if (string.Equals(Path.GetFullPath(src), Path.GetFullPath(dst), StringComparison.OrdinalIgnoreCase)) {
                    if (move) continue;              // 같은 폴더에 잘라내기 붙여넣기는 무시
                    dst = UniqueCopyName(dst);       // 같은 폴더에 복사 붙여넣기 -> 복사본 이름
                }
                // Both sides end with a backslash, so only true descendants match. With src C:\A
                // and folder C:\A\B, "C:\A\B\" starts with "C:\A\" and the item is skipped. With
                // folder C:\AB, "C:\AB\" does not match, so the paste goes ahead. A folder pasted
                // into itself is skipped the same way.
                if (isDir && (Path.GetFullPath(folder) + "\\").StartsWith(Path.GetFullPath(src).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)) continue; // 자기 하위로 붙여넣기 금지
                try {
                    // ThrowException turns a cancel in the shell dialog into
                    // OperationCanceledException, which ends the loop and leaves later items
                    // untouched. Any other exception leaves this method.
                    if (isDir) { if (move) FileSystem.MoveDirectory(src, dst, UIOption.AllDialogs, UICancelOption.ThrowException); else FileSystem.CopyDirectory(src, dst, UIOption.AllDialogs, UICancelOption.ThrowException); }
                    else { if (move) FileSystem.MoveFile(src, dst, UIOption.AllDialogs, UICancelOption.ThrowException); else FileSystem.CopyFile(src, dst, UIOption.AllDialogs, UICancelOption.ThrowException); }
                    // MoveSidecar is called only when the source file is gone after the move, so a
                    // move that left the source in place does not touch it.
                    if (move && !isDir && !File.Exists(src)) DecorateWindow.MoveSidecar(src, dst);
                    done++;
                } catch (OperationCanceledException) { break; }
            }
            // Clearing after a cut stops a second paste from trying to move the same files, which
            // are now missing.
            if (move && done > 0) { try { Clipboard.Clear(); } catch { } }
            return done;
        }
        /// <summary>
        /// Runs the same per-item steps as Paste on the given paths, with two differences. An item
        /// whose target is its own path is always skipped, for a copy as well. The clipboard is not
        /// read or changed.
        /// </summary>
        public static int Transfer(IEnumerable<string> paths, string folder, bool move) {
            int done = 0;
            foreach (string src in paths) {
                bool isDir = Directory.Exists(src); if (!isDir && !File.Exists(src)) continue;
                string dst = Path.Combine(folder, Path.GetFileName(src));
                if (string.Equals(Path.GetFullPath(src), Path.GetFullPath(dst), StringComparison.OrdinalIgnoreCase)) continue;
                if (isDir && (Path.GetFullPath(folder) + "\\").StartsWith(Path.GetFullPath(src).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)) continue; // 자기 하위로 이동 금지
                try {
                    if (isDir) { if (move) FileSystem.MoveDirectory(src, dst, UIOption.AllDialogs, UICancelOption.ThrowException); else FileSystem.CopyDirectory(src, dst, UIOption.AllDialogs, UICancelOption.ThrowException); }
                    else { if (move) FileSystem.MoveFile(src, dst, UIOption.AllDialogs, UICancelOption.ThrowException); else FileSystem.CopyFile(src, dst, UIOption.AllDialogs, UICancelOption.ThrowException); }
                    if (move && !isDir && !File.Exists(src)) DecorateWindow.MoveSidecar(src, dst);
                    done++;
                } catch (OperationCanceledException) { break; }
            }
            return done;
        }
        static string UniqueCopyName(string path) {
            string dir = Path.GetDirectoryName(path), stem = Path.GetFileNameWithoutExtension(path), ext = Path.GetExtension(path);
            // For example, "a.png" becomes "a - 복사본.png" (the text passes through L.T), then "a -
            // 복사본 (2).png", "(3)" and so on, until no file or folder has that name.
            string cand = Path.Combine(dir, stem + L.T(" - 복사본") + ext); int n = 2;
            while (File.Exists(cand) || Directory.Exists(cand)) { cand = Path.Combine(dir, stem + L.T(" - 복사본") + " (" + n + ")" + ext); n++; }
            return cand;
        }
        // 삭제: 휴지통으로 보냄(true) 또는 영구 삭제(false)
        public static void Delete(FileItem it, bool recycle) {
            // Only error dialogs are shown, and a cancel in one of them reaches the caller as
            // OperationCanceledException.
            RecycleOption ro = recycle ? RecycleOption.SendToRecycleBin : RecycleOption.DeletePermanently;
            if (it.IsFolder) FileSystem.DeleteDirectory(it.FullPath, UIOption.OnlyErrorDialogs, ro, UICancelOption.ThrowException);
            else FileSystem.DeleteFile(it.FullPath, UIOption.OnlyErrorDialogs, ro, UICancelOption.ThrowException);
        }

        // 파일 확장자를 jpg 또는 png로 "변경" (디코드 후 새 이름으로 저장)
        static bool IsJpegName(string ext) { return ext == ".jpg" || ext == ".jpeg" || ext == ".jpe" || ext == ".jfif"; }
        static bool HasJpegHeader(string path) {
            try {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                    // Only the first two bytes, FF D8, are checked, and a file that cannot be
                    // opened counts as not JPEG. FileShare.ReadWrite allows opening a file that
                    // another process holds open for writing.
                    return fs.ReadByte() == 0xFF && fs.ReadByte() == 0xD8; // SOI, 확장자와 무관하게 JPEG
                }
            } catch { return false; }
        }
        internal static string FreeName(string dir, string stem, string ext) {
            string path = Path.Combine(dir, stem + ext);
            // For example, if "x.png" is taken, "x (2).png" is tried, then "x (3).png". Names used
            // by folders are skipped too.
            for (int n = 2; File.Exists(path) || Directory.Exists(path); n++) path = Path.Combine(dir, stem + " (" + n + ")" + ext);
            return path;
        }
        /// <summary>
        /// Returns 0 when nothing is done. Returns 1 when a JPEG was only renamed to .jpg, so the
        /// old name is gone. Returns 2 when a new file was encoded beside the original, which stays
        /// in place. targetExt must be lowercase with its dot, because it is compared with the
        /// lowercased current extension.
        /// </summary>
        public static int ConvertFormat(string path, string targetExt, out string result) {
            result = null;
            string curExt = Path.GetExtension(path).ToLowerInvariant();
            string dir = Path.GetDirectoryName(path), stem = Path.GetFileNameWithoutExtension(path);
            if (curExt == targetExt) return 0;
            // For example, "p.jpeg" holding real JPEG bytes is renamed to "p.jpg", or to "p
            // (2).jpg" if that is taken, without re-encoding. A file with a JPEG name but no SOI
            // marker falls through to a full decode.
            if (targetExt == ".jpg" && IsJpegName(curExt) && HasJpegHeader(path)) {
                result = FreeName(dir, stem, ".jpg");
                File.Move(path, result); // 실제 JPEG 바이트는 그대로 두고 확장자만 맞춤
                return 1;
            }
            if (targetExt == ".png" && curExt == ".png") return 0;
            BitmapSource raw = ImageLoader.Load(path, 0, true, false);
            BitmapSource src = raw;
            if (targetExt == ".jpg") {
                // JPEG는 투명을 유지할 수 없으므로 흰 배경으로 합성
                var dv = new DrawingVisual();
                // At 96 DPI one unit is one pixel, so drawing into a rect of the pixel size fills
                // the bitmap exactly, whatever DPI the source carries.
                var rect = new Rect(0, 0, raw.PixelWidth, raw.PixelHeight);
                using (var dc = dv.RenderOpen()) {
                    dc.DrawRectangle(Brushes.White, null, rect);
                    dc.DrawImage(raw, rect);
                }
                var flat = new RenderTargetBitmap(raw.PixelWidth, raw.PixelHeight, 96, 96, PixelFormats.Pbgra32);
                flat.Render(dv);
                // Bgr24 drops the alpha channel, which after the white fill no longer carries
                // anything.
                src = new FormatConvertedBitmap(flat, PixelFormats.Bgr24, null, 0);
            }
            result = FreeName(dir, stem, targetExt);
            string tmp = result + ".converting.tmp";
            // Encoding under a temp name means a failed encode never leaves a partial file under
            // the result name. The finally block removes the temp file if the move did not happen.
            try { Encode(targetExt, BitmapFrame.Create(src), tmp); File.Move(tmp, result); }
            finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }
            return 2;
        }

        // 파일 메타데이터/색상 프로필 보존한 채 회전
        public static bool CanRotate(string path) {
            switch (Path.GetExtension(path).ToLowerInvariant()) {
                case ".jpg": case ".jpeg": case ".jpe": case ".jfif": case ".png":
                // These are the extensions Encode can write back, with JPEG handled by its default
                // case.
                case ".bmp": case ".tif": case ".tiff": return true;
                default: return false;
            }
        }
        /// <summary>
        /// The folder name goes through L.T, so backups land in a differently named folder for each
        /// UI language.
        /// </summary>
        public static string OriginalFolderName { get { return L.T("원본"); } }
        public static void RotateFile(string path, int degrees, bool keepOriginal) {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            BitmapFrame frame;
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                frame = BitmapDecoder.Create(fs, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
            int orientation = ImageLoader.ReadOrientation(frame);
            var tg = new TransformGroup();
            // The stored EXIF orientation is applied first, so the rotation by degrees is relative
            // to the image as it is displayed.
            if (orientation > 1) tg.Children.Add(ImageLoader.OrientationTransform(orientation));
            tg.Children.Add(new RotateTransform(degrees));
            var rotated = new TransformedBitmap(frame, tg);
            BitmapMetadata md = null;
            try {
                var src = frame.Metadata as BitmapMetadata;
                if (src != null) {
                    md = src.Clone();
                    foreach (string q in new[] { "/app1/ifd/{ushort=274}", "/ifd/{ushort=274}" })
                        if (md.ContainsQuery(q)) md.SetQuery(q, (ushort)1); // 화면에 픽셀로 이미 반영됨
                    // The embedded thumbnail is dropped because it keeps the old orientation.
                    try { if (md.ContainsQuery("/app1/thumb")) md.RemoveQuery("/app1/thumb"); } catch { }
                }
            } catch { md = null; }
            string tmp = path + ".rotating.tmp";
            try {
                try { Encode(ext, BitmapFrame.Create(rotated, null, md, frame.ColorContexts), tmp); }
                catch { Encode(ext, BitmapFrame.Create(rotated), tmp); }
                string backup = null;
                if (keepOriginal) {
                    string dir = Path.Combine(Path.GetDirectoryName(path), OriginalFolderName);
                    Directory.CreateDirectory(dir);
                    backup = Path.Combine(dir, Path.GetFileName(path));
                }
                // An existing backup is never overwritten. The original from the first rotation is
                // kept, and later rotations replace the file in place.
                if (backup != null && !File.Exists(backup)) {
                    // 원본을 원본 폴더로 옮기고(보관), 회전본을 원래 이름으로 둔다. 같은 폴더 안이라 롤백 가능
                    File.Move(path, backup);
                    // If the rotated file cannot take the original name, the original is moved
                    // back before the error is rethrown.
                    try { File.Move(tmp, path); } catch { File.Move(backup, path); throw; }
                } else File.Replace(tmp, path, null);
            }
            finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }
        }
        static void Encode(string ext, BitmapFrame frame, string file) {
            BitmapEncoder enc;
            switch (ext) {
                case ".png": enc = new PngBitmapEncoder(); break;
                case ".bmp": enc = new BmpBitmapEncoder(); break;
                case ".tif": case ".tiff": enc = new TiffBitmapEncoder(); break;
                // Any extension other than png, bmp, tif and tiff is written as JPEG at quality
                // 96. FileMode.Create truncates an existing file.
                default: enc = new JpegBitmapEncoder { QualityLevel = 96 }; break;
            }
            enc.Frames.Add(frame);
            using (var fs = new FileStream(file, FileMode.Create, FileAccess.Write))
                enc.Save(fs);
        }
    }
}
