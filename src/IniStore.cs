/*
 * Turns an object's public instance fields into key=value lines and back, using reflection. Fields
 * of class type other than string are followed recursively and flattened into dotted keys such as
 * T1.Text, and null ones are left out. Values are written and parsed with the invariant culture.
 * Load walks the same dotted path to find each field, and Copy moves values field by field between
 * two objects of the same shape.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace ImageViewer {
	internal static class IniStore {
		public static string Text(object obj) {
			StringBuilder sb = new StringBuilder();
			Write(obj, "", sb);
			return sb.ToString();
		}

		public static void Save(object obj, string file) {
			StringBuilder sb = new StringBuilder();
			Write(obj, "", sb);
			// Creates the folder first so writing does not fail when it does not exist yet.
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			File.WriteAllText(file, sb.ToString(), Encoding.UTF8);
		}

		static void Write(object obj, string prefix, StringBuilder sb) {
			foreach (FieldInfo f in obj.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public)) {
				object v = f.GetValue(obj);
				if (f.FieldType.IsClass && f.FieldType != typeof(string)) {
					if (v != null) Write(v, prefix + f.Name + ".", sb);
				}
				else {
					sb.Append(prefix).Append(f.Name).Append('=')
						.AppendLine(Convert.ToString(v, CultureInfo.InvariantCulture));
				}
			}
		}

		public static void Copy(object from, object to) {
			foreach (FieldInfo f in from.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public)) {
				object v = f.GetValue(from);
				if (f.FieldType.IsClass && f.FieldType != typeof(string)) {
					object mine = f.GetValue(to);
					// Nested objects are copied into, not replaced, and are skipped when either
					// side is null.
					if (v != null && mine != null) Copy(v, mine);
				}
				else f.SetValue(to, v);
			}
		}

		public static void Load(object obj, string file) {
			if (!File.Exists(file)) return;
			foreach (string line in File.ReadAllLines(file, Encoding.UTF8)) {
				int eq = line.IndexOf('=');
				// Skips lines with no '=' and lines whose key is empty.
				if (eq <= 0) continue;
				object target = obj;
				string[] path = line.Substring(0, eq).Trim().Split('.');
				FieldInfo field = null;
				for (int i = 0; i < path.Length && target != null; i++) {
					field = target.GetType().GetField(path[i], BindingFlags.Instance | BindingFlags.Public);
					if (field == null) break;
					// Only the last path segment is assigned; earlier segments step into nested
					// objects. An unknown name or a null object ends the walk, and the line is
					// skipped.
					if (i < path.Length - 1) target = field.GetValue(target);
				}
				if (field == null || target == null) continue;
				string text = line.Substring(eq + 1);
				try {
					// Strings keep the text after '=' untouched; other types are trimmed and
					// converted. A value that fails to convert is ignored, and the field keeps its
					// current value.
					if (field.FieldType == typeof(string)) field.SetValue(target, text);
					else field.SetValue(target, Convert.ChangeType(text.Trim(), field.FieldType, CultureInfo.InvariantCulture));
				}
				catch {
				}
			}
		}
	}
}
