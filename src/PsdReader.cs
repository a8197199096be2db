/*
 * Turns a Photoshop PSD or PSB file into a complete 24-bit bottom-up BMP held in a byte array,
 * using only the merged image that follows the header, color table, resources and layer sections.
 * ReadHead parses and checks the fixed header for both ReadSize, which stops there, and Decode,
 * which does the full conversion. Open wraps Decode in a one-entry cache guarded by a lock. Decode
 * reads each color plane row by row, either raw or unpacked by Unpack, narrows samples to bytes
 * with ToBytes and writes them into BMP rows. CMYK and Lab then get a final pass over the whole
 * image.
 */
using System;
using System.IO;

namespace ImageViewer
{
	// 포토샵 파일(.psd/.psb)을 윈도우즈가 읽을 수 있는 그림(BMP)으로 바꿔 줍니다.
	// 포토샵 전용 코덱이 없어서, 이 파일만으로 PSD/PSB를 읽습니다.
	internal static class PsdReader
	{
		/// <summary>
		/// Held for the whole of Open, so cacheKey and cacheBmp change together and concurrent
		/// opens wait while one decode runs.
		/// </summary>
		private static readonly object gate = new object();
		private static string cacheKey;
		private static byte[] cacheBmp;
		/// <summary>
		/// 160 &lt;&lt; 20 is 167,772,160 bytes, compared against the full BMP length including its
		/// 54-byte header.
		/// </summary>
		private const long KeepLimit = 160L << 20;   // 이보다 큰 그림은 기억해 두지 않음
		/// <summary>
		/// Decode raises its sampling step until the output pixel count is at most this.
		/// </summary>
		private const long MaxPixels = 100000000L;   // 1억 화소

		public static bool IsPsd(string path)
		{
			string e = Path.GetExtension(path);
			return e.Equals(".psd", StringComparison.OrdinalIgnoreCase)
				|| e.Equals(".psb", StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Reads a big-endian unsigned 16-bit value and throws when the second byte is past the
		/// end.
		/// </summary>
		private static int U16(Stream s)
		{
			int hi = s.ReadByte(), lo = s.ReadByte();
			if (lo < 0) throw new EndOfStreamException();
			return (hi << 8) | lo;
		}

		/// <summary>
		/// Joins two big-endian halves, so bytes 00 01 00 02 give 65538; the result fits in a long
		/// without going negative.
		/// </summary>
		private static long U32(Stream s)
		{
			return ((long)U16(s) << 16) | (uint)U16(s);
		}

		/// <summary>
		/// The high half is read first because C# evaluates operands left to right.
		/// </summary>
		private static long U64(Stream s)
		{
			return (U32(s) << 32) | U32(s);
		}

		/// <summary>
		/// Loops because Stream.Read may return fewer bytes than asked for; a zero return means the
		/// file ended early.
		/// </summary>
		private static void Fill(Stream s, byte[] buf, int count)
		{
			int done = 0;
			while (done < count)
			{
				int n = s.Read(buf, done, count - done);
				if (n <= 0) throw new EndOfStreamException(L.T("포토샵 파일이 중간에 끊겼습니다."));
				done += n;
			}
		}

		private sealed class Head
		{
			/// <summary>
			/// True for version 2 (PSB), which widens the layer-section length and the RLE row
			/// counts.
			/// </summary>
			public bool Big;
			public int Channels, W, H, Depth, Mode;
		}

		/// <summary>
		/// Leaves the stream at the color-mode-data length field, which Decode reads next.
		/// </summary>
		private static Head ReadHead(Stream s)
		{
			byte[] sig = new byte[4];
			Fill(s, sig, 4);
			if (sig[0] != '8' || sig[1] != 'B' || sig[2] != 'P' || sig[3] != 'S')
				throw new InvalidDataException(L.T("포토샵 파일이 아닙니다."));
			int ver = U16(s);
			if (ver != 1 && ver != 2)
				throw new InvalidDataException(L.T("알 수 없는 포토샵 파일 버전입니다."));
			// Skips the six reserved bytes after the version.
			s.Seek(6, SeekOrigin.Current);
			Head h = new Head();
			h.Big = (ver == 2);
			h.Channels = U16(s);
			// Height comes before width in the header; a value above int.MaxValue turns negative
			// in the cast and is caught by the check below.
			h.H = (int)U32(s);
			h.W = (int)U32(s);
			h.Depth = U16(s);
			h.Mode = U16(s);
			if (h.W <= 0 || h.H <= 0 || h.Channels <= 0)
				throw new InvalidDataException(L.T("포토샵 파일의 크기 정보가 잘못되었습니다."));
			return h;
		}

		// 크기와 색 비트만 읽음 (가볍게)
		public static bool ReadSize(string path, out int width, out int height, out int bpp)
		{
			// Assigned first so that every failure path returns zeros.
			width = height = bpp = 0;
			try
			{
				using (FileStream f = new FileStream(path, FileMode.Open, FileAccess.Read,
					FileShare.ReadWrite | FileShare.Delete))
				{
					Head h = ReadHead(f);
					width = h.W;
					height = h.H;
					// Counts at most 4 channels for CMYK and 3 otherwise, so extra channels are
					// ignored: 8-bit RGB with alpha (4 channels) gives 24, and 16-bit CMYK with 5
					// channels gives 64.
					bpp = h.Depth * Math.Min(h.Channels, h.Mode == 4 ? 4 : 3);
				}
				return true;
			}
			catch
			{
				// Any failure gives false, including a missing file or a bad header.
				return false;
			}
		}

		// 화면에 보일 수 있는 스트림 하나를 돌려줌.
		// 마지막으로 푼 그림은 기억해 두었다가, 파일이 그대로면 다시 씀.
		public static Stream Open(string path)
		{
			FileInfo fi = new FileInfo(path);
			// A rewrite that keeps the same size and timestamp reuses the cached image.
			string key = path + "|" + fi.LastWriteTimeUtc.Ticks + "|" + fi.Length;
			lock (gate)
			{
				if (cacheKey == key && cacheBmp != null)
					return new MemoryStream(cacheBmp, false);
				// Cleared before decoding so the old image can be freed first, and a Decode that
				// throws leaves the cache empty.
				cacheKey = null;
				cacheBmp = null;
				byte[] bmp = Decode(path);
				if (bmp.Length <= KeepLimit)
				{
					cacheKey = key;
					cacheBmp = bmp;
				}
				return new MemoryStream(bmp, false);
			}
		}

		private static byte[] Decode(string path)
		{
			using (FileStream f = new FileStream(path, FileMode.Open, FileAccess.Read,
				FileShare.ReadWrite | FileShare.Delete, 1 << 20, FileOptions.SequentialScan))
			{
				Head h = ReadHead(f);

				if (h.Depth != 1 && h.Depth != 8 && h.Depth != 16 && h.Depth != 32)
					throw new NotSupportedException(L.F("이 포토샵 파일의 색 깊이({0}비트)는 읽을 수 없습니다.", h.Depth));

				// 컬러 정보 — 색 상태표(인덱스 색) 그림은 256개짜리 색표가 들어 있음
				long clutLen = U32(f);
				byte[] clut = null;
				// Only indexed color takes the table: 256 red, then 256 green, then 256 blue; any
				// extra bytes are skipped below.
				if (h.Mode == 2 && clutLen >= 768)
				{
					clut = new byte[768];
					Fill(f, clut, 768);
					clutLen -= 768;
				}
				f.Seek(clutLen, SeekOrigin.Current);

				// 덧붙은 정보(이미지 리소스) — 건너뜀
				f.Seek(U32(f), SeekOrigin.Current);

				// 레이어·마스크 정보 — 합쳐진 그림만 쓰므로 건너뜀
				f.Seek(h.Big ? U64(f) : U32(f), SeekOrigin.Current);

				// kind is the number of planes read: 1 for bitmap, gray, indexed and duotone, 3
				// for RGB and Lab, 4 for CMYK; later channels are never read.
				int kind;
				switch (h.Mode)
				{
					case 0:  // 비트맵 · 2:색 상태표 · 8:2색조(듀오톤) — 채널 하나짜리 사진
					case 1:  // 그레이
					case 2:
					case 8:  kind = 1; break;
					case 3:  // RGB
					case 9:  // Lab
						kind = 3; break;
					case 4:  // CMYK
						kind = 4; break;
					default:
						throw new NotSupportedException(L.T("이 포토샵 파일의 색 방식은 읽을 수 없습니다."));
				}
				if (h.Channels < kind)
					throw new InvalidDataException(L.T("포토샵 파일의 채널 수가 모자랍니다."));

				// 0 is uncompressed and 1 is PackBits RLE.
				int comp = U16(f);
				if (comp != 0 && comp != 1)
					throw new NotSupportedException(L.T("이 포토샵 파일의 압축 방식은 읽을 수 없습니다."));

				int w = h.W, hh = h.H;
				// 1-bit rows pack 8 pixels per byte, rounded up, so w=10 gives 2; otherwise
				// w×bytes per sample, so 16-bit w=10 gives 20.
				int rowBytes = (h.Depth == 1) ? (w + 7) / 8 : w * (h.Depth / 8);

				// 너무 큰 사진은 줄여서 담음
				int step = 1;
				while ((long)(w / step) * (hh / step) > MaxPixels) step++;
				// For example, 12000×10000 is 120M pixels, so step becomes 2 and the output is
				// 6000×5000. Max keeps at least one pixel when a side is shorter than step.
				int ow = Math.Max(1, w / step), oh = Math.Max(1, hh / step);

				// Three bytes per pixel, rounded up to a multiple of 4: ow=5 gives 15, which
				// becomes 16.
				long stride = (ow * 3L + 3L) & ~3L;
				byte[] bmp = new byte[54L + stride * oh];
				BmpHeader(bmp, ow, oh, (int)stride);

				// Holds the fourth (K) plane, one byte per output pixel, because it can only be
				// applied after C, M and Y are written.
				byte[] mask = (h.Mode == 4) ? new byte[(long)ow * oh] : null;

				// 줄마다 바이트 수 목록 (RLE로 압축된 그림만)
				int[] rl = null;
				// The length table lists every row of every channel, 2 bytes each in PSD and 4 in
				// PSB. Its size is checked against the remaining bytes before allocating.
				if (comp == 1)
				{
					long rows = (long)h.Channels * hh;
					if (rows * (h.Big ? 4 : 2) > f.Length - f.Position)
						throw new EndOfStreamException(L.T("포토샵 파일이 중간에 끊겼습니다."));
					rl = new int[rows];
					byte[] lens = new byte[rl.Length * (h.Big ? 4 : 2)];
					Fill(f, lens, lens.Length);
					int p = 0;
					for (int i = 0; i < rl.Length; i++)
					{
						if (h.Big) { rl[i] = (lens[p] << 24) | (lens[p + 1] << 16) | (lens[p + 2] << 8) | lens[p + 3]; p += 4; }
						else { rl[i] = (lens[p] << 8) | lens[p + 1]; p += 2; }
						// A 4-byte PSB length above int.MaxValue becomes negative and is rejected
						// here.
						if (rl[i] < 0)
							throw new InvalidDataException(L.T("포토샵 파일의 크기 정보가 잘못되었습니다."));
					}
				}

				byte[] raw = new byte[rowBytes];
				// Sized for ordinary packed rows and replaced by a larger array only after the
				// remaining file length is checked.
				byte[] pkd = new byte[rowBytes * 2 + 256];
				byte[] line = new byte[w];

				// 채널(plane)마다 한 줄씩 읽음
				for (int c = 0; c < kind; c++)
					for (int y = 0; y < hh; y++)
					{
						int oy = y / step;
						// Rows off the sampling grid, or past oh when hh is not a multiple of step
						// (hh=5, step=2 gives oh=2, so y=4 is dropped), are skipped by their
						// stored size so the stream stays aligned.
						if (y % step != 0 || oy >= oh)
						{
							f.Seek(comp == 0 ? rowBytes : rl[c * hh + y], SeekOrigin.Current);
							continue;
						}
						if (comp == 0)
						{
							Fill(f, raw, rowBytes);
						}
						else
						{
							int n = rl[c * hh + y];
							if (n > pkd.Length)
							{
								if (n > f.Length - f.Position)
									throw new EndOfStreamException(L.T("포토샵 파일이 중간에 끊겼습니다."));
								pkd = new byte[n];
							}
							Fill(f, pkd, n);
							Unpack(pkd, n, raw, rowBytes);
						}
						ToBytes(raw, line, w, h.Depth);
						if (step > 1)
						{
							// Decimates in place; this is possible because x*step never falls
							// behind x.
							for (int x = 1; x < ow; x++) line[x] = line[x * step];
						}
						// BMP rows are stored bottom-up.
						long p2 = 54 + stride * (oh - 1 - oy);
						// Here kind is 1, so only c=0 runs; BMP pixels are B,G,R, so red goes to
						// offset 2.
						if (h.Mode == 2 && clut != null)
						{
							for (int x = 0; x < ow; x++, p2 += 3)
							{
								int i = line[x];
								bmp[p2 + 2] = clut[i];
								bmp[p2 + 1] = clut[256 + i];
								bmp[p2] = clut[512 + i];
							}
						}
						else if (kind == 1)
						{
							// Gray, bitmap, duotone and indexed images without a table write the
							// same value to B, G and R.
							for (int x = 0; x < ow; x++, p2 += 3)
							{
								byte v = line[x];
								bmp[p2] = v; bmp[p2 + 1] = v; bmp[p2 + 2] = v;
							}
						}
						else if (c == 3)
						{
							System.Buffer.BlockCopy(line, 0, mask, oy * ow, ow);
						}
						else
						{
							// Plane c lands at byte 2-c: R/C/L in the red slot, G/M/a in green and
							// B/Y/b in blue, where LabToRgb expects them.
							p2 += 2 - c;
							for (int x = 0; x < ow; x++, p2 += 3) bmp[p2] = line[x];
						}
					}

				// 포토샵 CMYK는 값이 뒤집혀 저장되므로, C·M·Y에 K를 곱하면 RGB가 됨.
				if (h.Mode == 4)
				{
					for (int y = 0; y < oh; y++)
					{
						long p2 = 54 + stride * (oh - 1 - y);
						int row = y * ow;
						for (int x = 0; x < ow; x++, p2 += 3)
						{
							// Scales by K/255: C stored as 200 with K=128 gives 200*128/255 = 100.
							int a = mask[row + x];
							bmp[p2] = (byte)(bmp[p2] * a / 255);
							bmp[p2 + 1] = (byte)(bmp[p2 + 1] * a / 255);
							bmp[p2 + 2] = (byte)(bmp[p2 + 2] * a / 255);
						}
					}
				}
				else if (h.Mode == 9)
				{
					LabToRgb(bmp, ow, oh, stride);
				}

				return bmp;
			}
		}

		/// <summary>
		/// Writes little-endian BITMAPFILEHEADER and BITMAPINFOHEADER fields. The positive height
		/// marks a bottom-up image, and the untouched compression field stays 0 (uncompressed).
		/// </summary>
		private static void BmpHeader(byte[] b, int w, int h, int stride)
		{
			b[0] = 66; b[1] = 77;                       // 서명 BM
			Put32(b, 2, b.Length); 					    // 파일 크기
			Put32(b, 10, 54);                           // 데이터 위치
			Put32(b, 14, 40); 						    // BITMAPINFOHEADER 크기
			Put32(b, 18, w); 							// 너비
			Put32(b, 22, h); 							// 높이
			b[26] = 1;								    // 색 평면 수
			b[28] = 24;                                 // 픽셀당 비트 수
			Put32(b, 34, stride * h); 					// 데이터 크기
			Put32(b, 38, 3780); 						// 가로 DPI ~96 dpi
			Put32(b, 42, 3780); 						// 세로 DPI ~96 dpi
		}

		private static void Put32(byte[] b, int o, int v)
		{
			b[o] = (byte)v; b[o + 1] = (byte)(v >> 8);
			b[o + 2] = (byte)(v >> 16); b[o + 3] = (byte)(v >> 24);
		}

		// 포토샵식 RLE 풀기
		private static void Unpack(byte[] src, int n, byte[] dst, int want)
		{
			// A header 0..127 copies h+1 literal bytes, -1..-127 repeats the next byte 1-h times
			// (FE 07 gives 07 07 07), and -128 does nothing; copies are clamped to both buffers.
			int i = 0, j = 0;
			while (i < n && j < want)
			{
				sbyte h = (sbyte)src[i++];
				if (h >= 0)
				{
					int c = Math.Min(h + 1, Math.Min(want - j, n - i));
					Buffer.BlockCopy(src, i, dst, j, c);
					// i moves by the full literal length even when fewer bytes were copied, so a
					// short buffer ends the loop.
					i += h + 1;
					j += c;
				}
				else if (h != -128)
				{
					if (i >= n) break;                 // 끊긴 파일 — 가진 만큼만 보여 줌
					byte v = src[i++];
					int c = Math.Min(1 - h, want - j);
					for (int k = 0; k < c; k++) dst[j++] = v;
				}
			}
			// Zeroes the rest of the row so it holds no bytes from the previous row.
			if (j < want) Array.Clear(dst, j, want - j);
		}

		// 채널 한 줄(w 화소 · 비트 단위)을 바이트(0=검정 … 255=흰색)로 바꿈.
		// 32비트 실수는 0~255만으로는 까맣고 밝은 곳 차이를 살리지 못하니 감마를 적용해 둠.
		private static void ToBytes(byte[] row, byte[] line, int w, int depth)
		{
			if (depth == 8) { Buffer.BlockCopy(row, 0, line, 0, w); return; }
			if (depth == 16)
			{
				// Samples are big-endian, so 0x1234 keeps 0x12.
				for (int i = 0; i < w; i++) line[i] = row[i * 2];   // 상위 8비트
				return;
			}
			if (depth == 1)
			{
				// Bits are read MSB first, and a set bit means black: i=9 tests byte 1 with mask
				// 0x40.
				for (int i = 0; i < w; i++) line[i] = (row[i >> 3] & (0x80 >> (i & 7))) != 0 ? (byte)0 : (byte)255;
				return;
			}
			// 32비트 실수 — 0~1 범위로 자름
			byte[] one = new byte[4];
			for (int i = 0; i < w; i++)
			{
				// Floats are stored big-endian and are reversed for BitConverter.ToSingle on a
				// little-endian machine.
				one[0] = row[i * 4 + 3]; one[1] = row[i * 4 + 2];
				one[2] = row[i * 4 + 1]; one[3] = row[i * 4];
				double v = BitConverter.ToSingle(one, 0);
				// For example, 0.5 becomes 0.5^(1/2.2) ≈ 0.73, and the line below turns that into
				// 186.
				if (v <= 0) v = 0; else if (v >= 1) v = 1; else v = Math.Pow(v, 1 / 2.2);
				line[i] = (byte)(v * 255.0 + 0.5);
			}
		}

		// Lab을 RGB로 바꿈 (D50 기준).
		// 포토샵 Lab의 a·b 성분은 128을 0으로 삼아 저장됨.
		private static void LabToRgb(byte[] bmp, int w, int h, long stride)
		{
			for (int y = 0; y < h; y++)
			{
				long p = 54 + stride * y;
				for (int x = 0; x < w; x++, p += 3)
				{
					// L is read from the red slot and scaled to 0..100; a and b come from the
					// green and blue slots. White, L=255 with a=b=128, gives X=0.96422, Y=1,
					// Z=0.82521, and then R=G=B=255.
					double l = bmp[p + 2] * 100.0 / 255.0;
					double a = bmp[p + 1] - 128;
					double b = bmp[p] - 128;
					double fy = (l + 16) / 116;
					double fx = fy + a / 500;
					double fz = fy - b / 200;
					double X = 0.96422 * Finv(fx), Y = Finv(fy), Z = 0.82521 * Finv(fz);
					bmp[p + 2] = Gamma(3.1338561 * X - 1.6168667 * Y - 0.4906146 * Z);
					bmp[p + 1] = Gamma(-0.9787684 * X + 1.9161415 * Y + 0.0334540 * Z);
					bmp[p] = Gamma(0.0719453 * X - 0.2289914 * Y + 1.4052427 * Z);
				}
			}
		}

		/// <summary>
		/// Inverts the CIE Lab f: it cubes above 6/29 and uses the linear segment below, where
		/// 16/116 equals 4/29.
		/// </summary>
		private static double Finv(double t)
		{
			return t > 6.0 / 29 ? t * t * t : (t - 16.0 / 116) * 3 * (6.0 / 29) * (6.0 / 29);
		}

		private static byte Gamma(double v)
		{
			// sRGB encoding: linear below 0.0031308 and a 1/2.4 power above; the result is clamped
			// to 0..255 and rounded.
			v = (v <= 0.0031308) ? 12.92 * v : 1.055 * Math.Pow(v, 1 / 2.4) - 0.055;
			return (byte)(v <= 0 ? 0 : v >= 1 ? 255 : v * 255 + 0.5);
		}
	}
}
