using System.Collections.Generic;

namespace SyvaNex {
    public class Lang {
        private static Dictionary<string, string> mLang = new Dictionary<string, string>();

        /// <summary>
        /// The pack is "key=value" lines, split at the first '='; a new pack replaces the old one.
        /// </summary>
        private static void parseLang(string pack) {
            mLang = new Dictionary<string, string>();
            foreach (var line in pack.Split('\n')) {
                int index = line.IndexOf('=');
                if (index < 0) continue;
                mLang[line.Substring(0, index)] = line.Substring(index + 1).TrimEnd('\r');
            }
        }

        /// <summary>
        /// Forwards the language pack string to parseLang.
        /// </summary>
        public static void init(string str) {
            parseLang(str);
        }

        /// <summary>
        /// {0}, {1}, ... are replaced by the arguments in order; an unknown key gives "".
        /// </summary>
        public static string get(string key, params string[] str) {
            if (!mLang.TryGetValue(key, out var value)) return "";
            for (int i = 0; i < str.Length; i++) value = value.Replace("{" + i + "}", str[i]);
            return value;
        }
    }
}
