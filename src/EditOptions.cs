/*
 * Holds plain option data with only small helpers. PhotoEdit records one photo's quarter turns,
 * mirroring, free angle and crop rectangle. TextSig and the fields of EditOptions hold batch-edit
 * choices, grouped by section. EditOptions also turns the chosen crop ratio index into a number.
 */
using System;

namespace ImageViewer {
	public sealed class PhotoEdit {
		/// <summary>
		/// Count of right turns, kept in 0..3 by masking with 3.
		/// </summary>
		public int Turns;
		public bool Flip;
		public double Angle;
		public bool HasCrop;
		public double CropX, CropY, CropW, CropH;

		/// <summary>
		/// Shallow copy; every field is a value type, so the copy shares nothing with the original.
		/// </summary>
		public PhotoEdit Clone() { return (PhotoEdit)MemberwiseClone(); }
		/// <summary>
		/// Adding 1 and masking with 3 wraps 3 to 0. Every turn and flip clears HasCrop, so a crop
		/// never survives a change of orientation.
		/// </summary>
		public void TurnRight() { Turns = (Turns + 1) & 3; HasCrop = false; }
		/// <summary>
		/// Adding 3 is subtracting 1 modulo 4, so 0 becomes 3 without going negative.
		/// </summary>
		public void TurnLeft() { Turns = (Turns + 3) & 3; HasCrop = false; }
		/// <summary>
		/// Mirroring reverses the turn direction: (4 - Turns) &amp; 3 maps 1 to 3 and 3 to 1 and
		/// keeps 0 and 2. The free angle is negated for the same reason.
		/// </summary>
		public void FlipHorizontal() { Turns = (4 - Turns) & 3; Flip = !Flip; Angle = -Angle; HasCrop = false; }
		/// <summary>
		/// (6 - Turns) &amp; 3 adds a half turn to the horizontal mapping: 0 becomes 2, 2 becomes
		/// 0, and 1 and 3 stay as they are.
		/// </summary>
		public void FlipVertical() { Turns = (6 - Turns) & 3; Flip = !Flip; Angle = -Angle; HasCrop = false; }
	}

	// 화면의 글자 하나(설정도 겸함)
	public sealed class TextSig {
		public bool Use;
		public int Kind;
		public bool Bold;
		public string Text = "";
		/// <summary>
		/// EditOptions.T2 overrides this default with 6, so the two texts start in different
		/// places.
		/// </summary>
		public int Pos = 8;
		public int Opacity = 100;
		public int X = 12;
		public int Y = 10;
		public string Font = "맑은 고딕";
		public int Size = 20;
		public string Color = "#FFFFFF";
		public bool Shadow = true;
		public string ShadowColor = "#000000";
	}

	public sealed class EditOptions {
		/// <summary>
		/// Each name lines up by index with cropValues, which stores long side over short side, so
		/// "3 x 4" gives 4/3 and "1 x 1" gives 1.
		/// </summary>
		public static readonly string[] CropNames = { "3 x 4", "2 x 3", "1 x 1", "16 x 9", "5 x 7", "8 x 10" };
		static readonly double[] cropValues = { 4.0 / 3, 3.0 / 2, 1, 16.0 / 9, 7.0 / 5, 10.0 / 8 };
		public static readonly string[] Extensions = { ".jpg", ".png", ".bmp", ".tif" };
		public static readonly string[] FilmNames = { L.T("없음"), L.T("따뜻한"), L.T("차가운"), L.T("바랜"), L.T("세피아"), L.T("흑백") };

		// ---- 크기 ----
		public bool Resize = true;
		public int ResizeAxis;
		public int ResizeMode;     // 0=픽셀 1=퍼센트
		public int ResizeSize = 750;
		public int ResizePercent = 50;
		public bool ResizeSharpen;
		public bool PortraitSeparate;
		public int PortraitAxis;
		public int PortraitSize = 640;
		// ---- 자리 맞추기 ----
		public bool Crop;
		public int CropRatio;
		public int CropAnchor;
		// ---- 이미지 넣기 ----
		public bool ImgUse;
		public string ImgFile = "";
		public int ImgPos = 8;
		public int ImgOpacity = 100;
		public int ImgX = 10, ImgY = 10;
		public int ImgScaleX = 100, ImgScaleY = 100;
		// ---- 글자 ----
		public TextSig T1 = new TextSig();
		public TextSig T2 = new TextSig { Pos = 6 };
		// ---- 이미지 효과 ----
		public bool Blur, Sharpen, Emboss;
		public int BlurLevel = 1;
		public int SharpenLevel = 3;
		public bool AutoLevel, AutoContrast, Negative, Grayscale;
		public bool Brightness;
		public int BrightnessValue;
		public bool Contrast;
		public int ContrastValue;
		public int Saturation;
		public int Temperature;
		public int Shadows;
		public int Highlights;
		public int Film;
		public int Grain;
		// ---- 회전 ----
		public bool Rotate;
		public int RotateMode;
		public bool NoAutoRotate;
		// ---- 바깥 뜰 ----
		public int FrameKind;      // 0=없음 1=테두리 2=틀
		public int FrameSize = 20;
		public string FrameColor = "#FFFFFF";
		public bool FrameSquare;
		public bool FrameKeepSize = true;
		// ---- 저장 방식 ----
		public int Format;         // 0=JPG 1=PNG 2=BMP 3=TIF
		public int Quality = 95;
		public int FolderMode;     // 0=원본 폴더의 부속 폴더 1=지정 폴더
		public string SubFolder = "brick";
		public string CustomFolder = "";
		public bool Rename;
		public string Prefix = "work_";
		public string Suffix = "";
		public int NumberMode;
		public bool StripExif;

		public double CropLongOverShort {
			// CropRatio is clamped into the table, so 9 reads the last entry, 1.25, and -1 reads
			// the first, 4/3.
			get { return cropValues[Math.Max(0, Math.Min(cropValues.Length - 1, CropRatio))]; }
		}
	}
}
