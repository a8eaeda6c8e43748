// Stand-in for Unity's UnityEngine.PlayerPrefs: kept in persistentDataPath/playerprefs.txt, one "kind key=value" a line, written on every change.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        static Dictionary<string, object> prefs;
        static string FilePath => Path.Combine(Application.persistentDataPath, "playerprefs.txt");

        static Dictionary<string, object> Prefs
        {
            get
            {
                if (prefs != null) return prefs;
                prefs = new Dictionary<string, object>();
                if (File.Exists(FilePath))
                    foreach (var line in File.ReadAllLines(FilePath))
                    {
                        int sp = line.IndexOf(' '), eq = line.IndexOf('=');
                        if (sp < 0 || eq < sp) continue;
                        string kind = line.Substring(0, sp), key = Unescape(line.Substring(sp + 1, eq - sp - 1)), v = line.Substring(eq + 1);
                        if (kind == "int" && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) prefs[key] = i;
                        else if (kind == "float" && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) prefs[key] = f;
                        else if (kind == "string") prefs[key] = Unescape(v);
                    }
                return prefs;
            }
        }

        static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("=", "\\e");
        static string Unescape(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
                char c = s[++i];
                sb.Append(c == 'n' ? '\n' : c == 'r' ? '\r' : c == 'e' ? '=' : c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Each set rewrites the whole file at once, unlike Unity, which holds changes in memory
        /// until Save is called or the application quits.
        /// </summary>
        static void Set(string key, object v) { Prefs[key] = v; Save(); }
        public static void SetInt(string key, int v) => Set(key, v);
        public static void SetFloat(string key, float v) => Set(key, v);
        public static void SetString(string key, string v) => Set(key, v ?? "");
        public static int GetInt(string key, int def = 0) => Prefs.TryGetValue(key, out var v) && v is int i ? i : def;
        public static float GetFloat(string key, float def = 0f) => Prefs.TryGetValue(key, out var v) && v is float f ? f : def;
        public static string GetString(string key, string def = "") => Prefs.TryGetValue(key, out var v) && v is string s ? s : def;

        public static void Save()
        {
            var sb = new StringBuilder();
            foreach (var kv in Prefs)
            {
                string kind = kv.Value is int ? "int" : kv.Value is float ? "float" : "string";
                string v = kv.Value is float f ? f.ToString("R", CultureInfo.InvariantCulture) : kv.Value is int i ? i.ToString(CultureInfo.InvariantCulture) : Escape((string)kv.Value);
                sb.Append(kind).Append(' ').Append(Escape(kv.Key)).Append('=').Append(v).Append('\n');
            }
            File.WriteAllText(FilePath, sb.ToString());
        }
    }
}
