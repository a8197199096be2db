/*
 * Returns a stream for a camera raw file that a WIC bitmap decoder can read. That is the file
 * itself when an installed codec decodes its first frame; otherwise it is the largest embedded
 * JPEG found by scanning the bytes. Extensions whose codec attempt threw NotSupportedException go
 * into noCodec, which is shared across threads under a lock, so later files with those extensions
 * go straight to the scan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media.Imaging;

namespace ImageViewer
{
	// 카메라 생것 파일(.cr2/.nef/.arw/.orf/... 포함 20여 종)을 엽니다.
	// 1) 윈도우에 설치된 해독기(WIC 코덱)를 씀
	// 2) 그게 없으면 파일 안에 들어 있는 미리보기(가장 큰 jpeg)라도 보여 줌
	internal static class RawReader
	{
		private static readonly HashSet<string> exts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			".cr2", ".cr3", ".crw", ".nef", ".nrw", ".arw", ".srf", ".sr2", ".dng",
			".orf", ".rw2", ".raf", ".pef", ".srw", ".raw", ".rwl", ".mrw", ".erf",
			".kdc", ".dcr", ".x3f", ".3fr", ".mef", ".iiq"
		};

		// 코덱이 없어 실패한 확장자는 다시 시도하지 않음 (파일 하나마다 예외를 던지면 느림)
		private static readonly HashSet<string> noCodec = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		public static IEnumerable<string> Extensions { get { return exts; } }
		public static bool IsRaw(string path) { return exts.Contains(Path.GetExtension(path)); }

		public static Stream Open(string path)
		{
			string ext = Path.GetExtension(path);
			bool okNow;
			// The lock covers only the set access, and probing runs outside it.
			lock (noCodec) okNow = !noCodec.Contains(ext);
			if (okNow)
			{
				FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read,
					FileShare.ReadWrite | FileShare.Delete, 1 << 16, FileOptions.SequentialScan);
				try
				{
					BitmapDecoder d = BitmapDecoder.Create(fs,
						BitmapCreateOptions.DelayCreation | BitmapCreateOptions.IgnoreColorProfile,
						BitmapCacheOption.None);
					if (d.Frames[0].PixelWidth > 0)
					{
						// The probe read from the stream, so it is rewound; on success the caller
						// owns the open FileStream.
						fs.Position = 0;
						return fs;             // 해독기가 읽을 수 있으니 파일 그대로 넘김
					}
				}
				catch (NotSupportedException)
				{
					// Format and COM errors below fall through to the JPEG scan without marking
					// the extension; any other error closes the file and is rethrown.
					lock (noCodec) noCodec.Add(ext);
				}
				catch (FileFormatException)
				{
				}
				catch (System.Runtime.InteropServices.COMException)
				{
				}
				catch
				{
					fs.Dispose();
					throw;
				}
				fs.Dispose();
			}

			byte[] jpg = EmbeddedJpeg(path);
			if (jpg == null)
				throw new NotSupportedException(L.T("이 RAW 파일은 열 수 없습니다. (윈도우에 맞는 해독기가 없고, 파일 안에 미리보기 사진도 없습니다)"));
			return new MemoryStream(jpg, false);
		}

		// 파일 안의 jpeg 사진 한 장 - 가장 큰 것
		private static byte[] EmbeddedJpeg(string path)
		{
			// The scan tests at most 12 candidates that start with FF D8 FF and a listed marker.
			// Each one is decoded from its offset to the end of the file, and the bytes of the
			// largest are copied, trailing data included.
			byte[] d = File.ReadAllBytes(path);
			byte[] best = null;
			long bestPix = 0;
			int tried = 0;
			for (int i = 0; i + 4 < d.Length && tried < 12; i++)
			{
				if (d[i] == 0xFF && d[i + 1] == 0xD8 && d[i + 2] == 0xFF)
				{
					byte m = d[i + 3];
					if (m != 0xE0 && m != 0xE1 && m != 0xDB && m != 0xC4 && m != 0xEE && m != 0xFE) continue;
					tried++;
					try
					{
						using (MemoryStream ms = new MemoryStream(d, i, d.Length - i, false))
						{
							BitmapFrame f = BitmapDecoder.Create(ms,
								BitmapCreateOptions.DelayCreation | BitmapCreateOptions.IgnoreColorProfile,
								BitmapCacheOption.None).Frames[0];
							long pix = (long)f.PixelWidth * f.PixelHeight;
							if (pix > bestPix)
							{
								bestPix = pix;
								best = new byte[d.Length - i];
								Buffer.BlockCopy(d, i, best, 0, best.Length);
							}
						}
					}
					catch
					{
					}
				}
			}
			return best;
		}
	}
}
