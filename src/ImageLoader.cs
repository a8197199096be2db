using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ImageViewer
{
	// 사진 파일을 열어 그림으로 만듦. RAW·PSD는 각자의 읽개를 거침.
	internal static class ImageLoader
	{
		private static readonly HashSet<string> exts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			".jpg", ".jpeg", ".jpe", ".jfif", ".png", ".bmp", ".gif", ".tif", ".tiff", ".webp", ".heic", ".heif"
		};

		// 확장자만 봄 (파일은 열지 않음)
		public static bool IsImage(string path)
		{
			// A bare extension check. The file is never opened.
			return exts.Contains(Path.GetExtension(path)) || RawReader.IsRaw(path) || PsdReader.IsPsd(path);
		}

		public static Stream Open(string path)
		{
			if (RawReader.IsRaw(path)) return RawReader.Open(path);
			if (PsdReader.IsPsd(path)) return PsdReader.Open(path);
			// Other handles may write to, rename or delete the file while it is being read.
			return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
		}

		// maxSize 0 = 원래 크기, 아니면 긴 변을 그 이하로 줄임. quick이면 줄인 크기로 바로 풂(미리보기용).
		public static BitmapSource Load(string path, int maxSize, bool autoRotate, bool quick)
		{
			using (Stream s = Open(path))
			{
				// In quick mode DelayCreation skips decoding pixels. The frame serves only for
				// size and orientation, and the pixels come from the BitmapImage below.
				BitmapFrame frame = BitmapDecoder.Create(s,
					quick ? BitmapCreateOptions.DelayCreation | BitmapCreateOptions.IgnoreColorProfile : BitmapCreateOptions.None,
					quick ? BitmapCacheOption.None : BitmapCacheOption.OnLoad).Frames[0];
				int w = frame.PixelWidth, h = frame.PixelHeight;
				int orientation = autoRotate ? ReadOrientation(frame) : 1;
				bool reduce = maxSize > 0 && Math.Max(w, h) > maxSize;
				BitmapSource bmp = frame;
				if (quick)
				{
					// Rewound because the decoder has already read the header.
					s.Position = 0;
					BitmapImage bi = new BitmapImage();
					bi.BeginInit();
					bi.CacheOption = BitmapCacheOption.OnLoad;
					bi.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
					// Setting one dimension keeps the aspect ratio, so 4000x3000 with maxSize 256
					// decodes to 256x192.
					if (reduce && w >= h) bi.DecodePixelWidth = maxSize;
					else if (reduce) bi.DecodePixelHeight = maxSize;
					bi.StreamSource = s;
					bi.EndInit();
					bmp = bi;
				}
				else if (reduce)
				{
					// For example, 1024 / 4000 gives k = 0.256.
					double k = (double)maxSize / Math.Max(w, h);
					bmp = new TransformedBitmap(frame, new ScaleTransform(k, k));
				}
				// Orientation is applied after scaling. A 90-degree turn swaps the sides, but the
				// long side stays within maxSize.
				if (orientation > 1) bmp = new TransformedBitmap(bmp, OrientationTransform(orientation));
				// Freezing lets the bitmap cross threads. OnLoad caching means it no longer needs
				// the stream after it is disposed.
				bmp.Freeze();
				return bmp;
			}
		}

		// 머리만 읽어 저장된(돌리기 전) 크기를 알려 줌. 실패하면 false.
		public static bool ReadInfo(string path, out int width, out int height, out int bpp)
		{
			if (PsdReader.IsPsd(path)) return PsdReader.ReadSize(path, out width, out height, out bpp);
			return FrameInfo(path, out width, out height, out bpp);
		}

		private static bool FrameInfo(string path, out int width, out int height, out int bpp)
		{
			width = height = bpp = 0;
			try
			{
				using (Stream s = Open(path))
				{
					BitmapFrame f = BitmapDecoder.Create(s,
						BitmapCreateOptions.DelayCreation | BitmapCreateOptions.IgnoreColorProfile,
						BitmapCacheOption.None).Frames[0];
					width = f.PixelWidth;
					height = f.PixelHeight;
					bpp = f.Format.BitsPerPixel;
				}
				// A zero width or height counts as failure.
				return width > 0 && height > 0;
			}
			catch
			{
				return false;
			}
		}

		// EXIF 방향(274): 1~8, 없으면 1
		public static int ReadOrientation(BitmapFrame frame)
		{
			try
			{
				BitmapMetadata md = frame.Metadata as BitmapMetadata;
				if (md != null)
					foreach (string q in new[] { "/app1/ifd/{ushort=274}", "/ifd/{ushort=274}" })
					{
						object v = md.ContainsQuery(q) ? md.GetQuery(q) : null;
						// A value that is not a ushort or lies outside 1 to 8 is ignored, and the
						// next location is tried.
						if (v is ushort && (ushort)v >= 1 && (ushort)v <= 8) return (ushort)v;
					}
			}
			catch
			{
			}
			return 1;
		}

		public static Transform OrientationTransform(int orientation)
		{
			Transform t;
			switch (orientation)
			{
				case 2: t = new ScaleTransform(-1, 1); break;
				case 3: t = new RotateTransform(180); break;
				case 4: t = new ScaleTransform(1, -1); break;
				case 5: t = new MatrixTransform(0, 1, 1, 0, 0, 0); break;     // 대각선 뒤집기
				case 6: t = new RotateTransform(90); break;
				case 7: t = new MatrixTransform(0, -1, -1, 0, 0, 0); break;   // 반대 대각선 뒤집기
				case 8: t = new RotateTransform(270); break;
				default: t = new MatrixTransform(Matrix.Identity); break;
			}
			t.Freeze();
			return t;
		}

		// 보이는 그림만 돌림 (파일은 그대로)
		public static BitmapSource Rotated(BitmapSource source, int degrees)
		{
			TransformedBitmap t = new TransformedBitmap(source, new RotateTransform(degrees));
			t.Freeze();
			return t;
		}
	}
}
