namespace SyvaNex {
    public class Lang {
        private static void parseLang(string pack) {
        }

        /// <summary>
        /// Forwards the language pack string to parseLang.
        /// </summary>
        public static void init(string str) {
            parseLang(str);
        }

        public static string get(string key, params string[] str) {
            return "";
        }
    }
}
