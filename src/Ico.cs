/*
 * Holds icon outlines as path-markup strings laid out on a 24×24 grid and turns them into stroked
 * WPF shapes. Callers pass one of the constants, or the string FromGlyph returns for a
 * one-character glyph, either to Make for a bare 24×24 Path or to Small for that Path scaled into
 * a square Viewbox. The constants set no fill, so an icon shows only through its stroke. One
 * string can back any number of shapes because Make parses it anew on every call.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ImageViewer {
    /// <summary>
    /// Each constant is path mini-language read by Geometry.Parse. Every " M" starts a separate
    /// subpath, lowercase commands are relative to the previous point, and a trailing z closes a
    /// shape. Coordinates are placed on the same 24×24 grid that Make gives each Path, so all icons
    /// share one origin and scale.
    /// </summary>
    internal static class Ico {
        // ---- 24×24 stroke paths ----
        public const string View = "M15 3h6v6 M9 21H3v-6 M21 3l-7 7 M3 21l7-7";
        public const string Grid = "M3 3h7v7H3z M14 3h7v7h-7z M14 14h7v7h-7z M3 14h7v7H3z";
        /// <summary>
        /// Splits the 16-unit square running from 4 to 20 into thirds: 4 + 16/3 ≈ 9.33 and 4 + 32/3
        /// ≈ 14.67, giving a 3×3 grid. ThumbMedium splits the same square once at 12 for a 2×2
        /// grid, and ThumbLarge leaves it whole.
        /// </summary>
        public const string ThumbSmall =
            "M4 4h16v16H4z M9.33 4v16 M14.67 4v16 M4 9.33h16 M4 14.67h16";
        public const string ThumbMedium = "M4 4h16v16H4z M12 4v16 M4 12h16";
        public const string ThumbLarge = "M4 4h16v16H4z";
        public const string Play = "M6 3l14 9-14 9z";
        public const string Edit = "M17 3a2.828 2.828 0 1 1 4 4L7.5 20.5 2 22l1.5-5.5L17 3z";
        public const string Decorate =
            "M12 19l7-7 3 3-7 7-3-3z M18 13l-1.5-7.5L2 2l3.5 14.5L13 18l5-5z M2 2l7.586 7.586 M13 11a2 2 0 1 1-4 0a2 2 0 1 1 4 0z";
        public const string Printer =
            "M6 9V2h12v7 M6 18H4a2 2 0 0 1-2-2v-5a2 2 0 0 1 2-2h16a2 2 0 0 1 2 2v5a2 2 0 0 1-2 2h-2 M6 14h12v8H6z";
        public const string Phone =
            "M7 2h10a2 2 0 0 1 2 2v16a2 2 0 0 1-2 2H7a2 2 0 0 1-2-2V4a2 2 0 0 1 2-2z M11 18h2";
        public const string Share = "M4 12v8a2 2 0 0 0 2 2h12a2 2 0 0 0 2-2v-8 M16 6l-4-4-4 4 M12 2v13";
        public const string RotateLeft = "M2 4v6h6 M4.51 15a9 9 0 1 0 2.13-9.36L2 10";
        public const string RotateRight = "M22 4v6h-6 M19.49 15a9 9 0 1 1-2.12-9.36L22 10";
        public const string Copy = "M11 9h9a2 2 0 0 1 2 2v9a2 2 0 0 1-2 2h-9a2 2 0 0 1-2-2v-9a2 2 0 0 1 2-2z M5 15H4a2 2 0 0 1-2-2V4a2 2 0 0 1 2-2h9a2 2 0 0 1 2 2v1";
        public const string Trash = "M3 6h18 M19 6v14a2 2 0 0 1-2 2H7a2 2 0 0 1-2-2V6 M8 6V4a2 2 0 0 1 2-2h4a2 2 0 0 1 2 2v2 M10 11v6 M14 11v6";
        /// <summary>
        /// Each dot is a circle of radius 0.6 drawn as two half-circle arcs. For the first dot, it
        /// starts at (5.6,12), arcs 1.2 left to (4.4,12) and arcs back, because a single arc whose
        /// end equals its start draws nothing. With the 2-unit stroke from Make, each dot renders
        /// as a disc about 0.6·2 + 2 = 3.2 units wide.
        /// </summary>
        public const string More = "M5.6 12a0.6 0.6 0 1 1-1.2 0a0.6 0.6 0 1 1 1.2 0z M12.6 12a0.6 0.6 0 1 1-1.2 0a0.6 0.6 0 1 1 1.2 0z M19.6 12a0.6 0.6 0 1 1-1.2 0a0.6 0.6 0 1 1 1.2 0z";
        /// <summary>
        /// Uses the same two-arc circle, here with radius 10 centred on (12,12): from (22,12) to
        /// (2,12) and back. The trailing M12 6v6l4 2 then draws the two clock hands out from the
        /// centre.
        /// </summary>
        public const string Timeline = "M22 12a10 10 0 1 1-20 0a10 10 0 1 1 20 0z M12 6v6l4 2";
        public const string Preview = "M5 3h14a2 2 0 0 1 2 2v14a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2z M15 3v18";
        public const string Settings = "M15 12a3 3 0 1 1-6 0a3 3 0 1 1 6 0z M19.4 15a1.65 1.65 0 0 0 0.33 1.82l0.06 0.06a2 2 0 0 1 0 2.83 2 2 0 0 1-2.83 0l-0.06-0.06a1.65 1.65 0 0 0-1.82-0.33 1.65 1.65 0 0 0-1 1.51V21a2 2 0 0 1-2 2 2 2 0 0 1-2-2v-0.09A1.65 1.65 0 0 0 9 19.4a1.65 1.65 0 0 0-1.82 0.33l-0.06 0.06a2 2 0 0 1-2.83 0 2 2 0 0 1 0-2.83l0.06-0.06a1.65 1.65 0 0 0 0.33-1.82 1.65 1.65 0 0 0-1.51-1H3a2 2 0 0 1-2-2 2 2 0 0 1 2-2h0.09A1.65 1.65 0 0 0 4.6 9a1.65 1.65 0 0 0-0.33-1.82l-0.06-0.06a2 2 0 0 1 0-2.83 2 2 0 0 1 2.83 0l0.06 0.06a1.65 1.65 0 0 0 1.82 0.33H9a1.65 1.65 0 0 0 1-1.51V3a2 2 0 0 1 2-2 2 2 0 0 1 2 2v0.09a1.65 1.65 0 0 0 1 1.51 1.65 1.65 0 0 0 1.82-0.33l0.06-0.06a2 2 0 0 1 2.83 0 2 2 0 0 1 0 2.83l-0.06 0.06a1.65 1.65 0 0 0-0.33 1.82V9a1.65 1.65 0 0 0 1.51 1H21a2 2 0 0 1 2 2 2 2 0 0 1-2 2h-0.09a1.65 1.65 0 0 0-1.51 1z";
        public const string Fullscreen =
            "M8 3H5a2 2 0 0 0-2 2v3 M21 8V5a2 2 0 0 0-2-2h-3 M16 21h3a2 2 0 0 0 2-2v-3 M3 16v3a2 2 0 0 0 2 2h3";
        public const string ZoomOut = "M19 11a8 8 0 1 1-16 0a8 8 0 1 1 16 0z M21 21l-4.35-4.35 M8 11h6";
        /// <summary>
        /// Matches ZoomOut except for the extra vertical stroke M11 8v6. It crosses the horizontal
        /// bar at (11,11), turning the minus into a plus inside the same lens.
        /// </summary>
        public const string ZoomIn = "M19 11a8 8 0 1 1-16 0a8 8 0 1 1 16 0z M21 21l-4.35-4.35 M8 11h6 M11 8v6";
        public const string Fit = "M4 4h16v16H4z M9 9h6v6H9z";
        public const string Back = "M19 12H5 M12 19l-7-7 7-7";
        public const string LineTool = "M3 21L10 14 M13.5 10.5L14.5 9.5 M17.5 6.5L18.5 5.5 M21 3L21 3";
        public const string Bucket =
            "M5 11l8-8 8.6 8.6a2 2 0 0 1 0 2.8l-5.2 5.2c-0.8 0.8-2 0.8-2.8 0L5 11z M19 2l-5 5 M22 13h-15 M2 20a2 2 0 1 0 4 0c0-1.6-1.7-2.4-2-4-0.3 1.6-2 2.4-2 4z";
        public const string Exit = "M9 21H5a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2h4 M16 17l5-5-5-5 M21 12H9";
        public const string Forward = "M5 12h14 M12 5l7 7-7 7";
        public const string Up = "M12 19V5 M5 12l7-7 7 7";
        public const string ChevronLeft = "M15 18l-6-6 6-6";
        public const string ChevronRight = "M9 18l6-6-6-6";
        public const string Calendar =
            "M5 4h14a2 2 0 0 1 2 2v14a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2V6a2 2 0 0 1 2-2z M16 2v4 M8 2v4 M3 10h18";
        public const string Folder = "M22 19a2 2 0 0 1-2 2H4a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2h5l2 3h9a2 2 0 0 1 2 2z";
        public const string Plus = "M12 5v14 M5 12h14";
        public const string Minus = "M5 12h14";
        public const string MinusCircle = "M22 12a10 10 0 1 1-20 0a10 10 0 1 1 20 0z M8 12h8";
        public const string ChevronDown = "M6 9l6 6 6-6";
        public const string FolderTree =
            "M20 10a1 1 0 0 0 1-1V6a1 1 0 0 0-1-1h-2.5a1 1 0 0 1-0.8-0.4l-0.9-1.2A1 1 0 0 0 15 3h-2a1 1 0 0 0-1 1v5a1 1 0 0 0 1 1z M20 21a1 1 0 0 0 1-1v-3a1 1 0 0 0-1-1h-2.9a1 1 0 0 1-0.88-0.55l-0.42-0.85a1 1 0 0 0-0.92-0.6H13a1 1 0 0 0-1 1v5a1 1 0 0 0 1 1z M3 5a2 2 0 0 0 2 2h3 M3 3v13a2 2 0 0 0 2 2h3";
        public const string Pencil = "M17.59 1.32L22.68 6.41L12.07 17.02L5.99 20.13L3.87 18.01L6.98 11.93z M14.76 4.15L19.85 9.24 M6.98 11.93L12.07 17.02";
        public const string Felt = "M16.6 2.45L21.55 7.4L12 16.95L8.61 17.8L6.63 19.78A1.7 1.7 0 0 1 4.22 17.37L6.2 15.39L7.05 12z M7.05 12l4.95 4.95 M6.2 15.39l2.41 2.41";
        public const string Dropper = "M2 22l1-1h3l9-9 M3 21v-3l9-9 M15 6l3.4-3.4a2.1 2.1 0 1 1 3 3L18 9l0.4 0.4a2.1 2.1 0 1 1-3 3l-3.8-3.8a2.1 2.1 0 1 1 3-3l0.4 0.4z";
        public const string Image = "M5 3h14a2 2 0 0 1 2 2v14a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2z M10 8.5a1.5 1.5 0 1 1-3 0a1.5 1.5 0 1 1 3 0z M21 15l-5-5L5 21";
        public const string Close = "M18 6L6 18 M6 6l12 12";
        public const string Star = "M12 2l3.09 6.26L22 9.27l-5 4.87 1.18 6.88L12 17.77l-6.18 3.25L7 14.14 2 9.27l6.91-1.01L12 2z";
        public const string Undo = "M3 7v6h6 M21 17a9 9 0 0 0-9-9a9 9 0 0 0-6 2.3L3 13";
        public const string Redo = "M21 7v6h-6 M3 17a9 9 0 0 1 9-9a9 9 0 0 1 6 2.3L21 13";
        public const string Save = "M19 21H5a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2h11l5 5v11a2 2 0 0 1-2 2z M17 21v-8H7v8 M7 3v5h8";
        public const string Marker = "M12 19l7-7 3 3-7 7-3-3z M18 13l-1.5-7.5L2 2l3.5 14.5L13 18l5-5z M2 2l7.586 7.586 M13 11a2 2 0 1 1-4 0a2 2 0 1 1 4 0z";
        public const string Highlighter = "M9 11l-6 6v3h9l3-3 M22 12l-4.6 4.6a2 2 0 0 1-2.8 0l-5.2-5.2a2 2 0 0 1 0-2.8L14 4";
        public const string Eraser = "M7 21l-4.3-4.3a2.4 2.4 0 0 1 0-3.4l9.6-9.6a2.4 2.4 0 0 1 3.4 0l5.6 5.6a2.4 2.4 0 0 1 0 3.4L13 21 M22 21H7 M5 11l9 9";
        public const string TextBox = "M4 7V4h16v3 M9 20h6 M12 4v16";
        public const string FlipH = "M12 2v20 M8 6H5a1 1 0 0 0-1 1v10a1 1 0 0 0 1 1h3 M16 6h3a1 1 0 0 1 1 1v10a1 1 0 0 1-1 1h-3";
        public const string FlipV = "M2 12h20 M6 8V5a1 1 0 0 1 1-1h10a1 1 0 0 1 1 1v3 M6 16v3a1 1 0 0 0 1 1h10a1 1 0 0 0 1-1v-3";
        public const string Polaroid = "M5 3h14a2 2 0 0 1 2 2v14a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2z M7 7h10v8H7z";

        /// <summary>
        /// Maps a one-character glyph string to one of the constants above. Null, the empty string,
        /// anything longer than one char and any character not listed below all yield null. A
        /// surrogate pair takes two chars, so it also yields null. Callers therefore need to check
        /// the result before handing it to Make or Small.
        /// </summary>
        public static string FromGlyph(string glyph) {
            if (glyph == null || glyph.Length != 1) {
                return null;
            }
            // The char is cast to int so the cases can be written as hex code units. Matching is
            // exact, with no case folding or normalisation.
            switch ((int) glyph[0]) {
                case 0xE72B: return Back;
                case 0xE72A: return Forward;
                case 0xE74A: return Up;
                case 0xE76B: return ChevronLeft;
                case 0xE76C: return ChevronRight;
                case 0xE787: return Calendar;
                case 0xE710: return Plus;
                case 0xE8BB: return Close;
                case 0xE734: return Star;
                case 0xE7A7: return Undo;
                case 0xE7A6: return Redo;
                case 0xE74D: return Trash;
                case 0xE74E: return Save;
                case 0xE70F: return Edit;
                case 0xE76D: return Decorate;
                case 0xE7E6: return Highlighter;
                case 0xE75C: return Eraser;
                case 0xE8D2: return TextBox;
                case 0xE91B: return Polaroid;
            }
            return null;
        }

        /// <summary>
        /// Wraps a fresh Path in a size×size Viewbox. Make fixes the Path at 24×24, so the Viewbox
        /// scales the whole grid, padding included, and every icon keeps the same relative margins.
        /// At size 16 the scale is 16/24, so the 2-unit stroke becomes about 1.33
        /// device-independent pixels. The stroke argument replaces the default set in Make. Passing
        /// null leaves nothing visible, since the Path has no fill.
        /// </summary>
        public static Viewbox Small(string data, double size, Thickness margin, Brush stroke) {
            Path p = Make(data);
            p.Stroke = stroke;
            return new Viewbox {
                Child = p,
                Width = size,
                Height = size,
                Margin = margin,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>
        /// Parses data into a new Geometry on each call, so Paths never share one, and
        /// Geometry.Parse throws on malformed markup. The explicit 24×24 size gives every icon the
        /// same layout box however far its strokes reach, which keeps scaling uniform across icons.
        /// Round caps and joins soften line ends and corners at the 2-unit stroke width.
        /// </summary>
        public static Path Make(string data) {
            return new Path {
                Data = Geometry.Parse(data),
                Width = 24,
                Height = 24,
                Stroke = UI.Ink,
                StrokeThickness = 2,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round
            };
        }
    }
}
