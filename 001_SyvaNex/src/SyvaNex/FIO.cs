/*
 * Wraps common file and folder operations: UTF-8 text and byte reads and writes, deletion, removal
 * of the oldest entry in a folder, clearing and recursive copying of folders, shortened MD5
 * strings and paths under the application base directory. CopyDir relies on ClearDir to empty an
 * existing destination before copying into it, and the string MD5 overload delegates to the byte
 * overload.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SyvaNex
{
    /// <summary>
    /// 文件读写操作
    /// </summary>
    public static class FIO
    {
        public static void Write(string path, string content)
        {
            File.WriteAllText(path, content, Encoding.UTF8);
        }
        public static void Write(string path, byte[] content)
        {
            File.WriteAllBytes(path, content);
        }

        public static string ReadString(string path)
        {
            return File.ReadAllText(path, Encoding.UTF8);
        }
        public static byte[] ReadBytes(string path)
        {
            return File.ReadAllBytes(path);
        }

        /// <summary>
        /// Returns false without throwing when the file is missing, and true after deleting it.
        /// </summary>
        public static bool DelFile(string path)//删除文件
        {
            if (!ExistsFile(path)) return false;
            File.Delete(path);
            return true;
        }

        /// <summary>
        /// Scans only the top level of path and deletes the file with the smallest CreationTime; on
        /// ties the first one listed stays chosen, and an empty folder leaves nothing to delete.
        /// </summary>
        public static void DelOldestFile(string path)//删除最早创建的文件
        {
            FileInfo result = null;

            foreach (var filePath in Directory.GetFiles(path, "*", SearchOption.TopDirectoryOnly))
            {
                var tempFile = new FileInfo(filePath);

                if (result == null || tempFile.CreationTime < result.CreationTime)
                {
                    result = tempFile;
                }
            }

            if (result != null)
            {
                result.Delete();
            }
        }

        public static bool DelDirectory(string path, bool all)//删除文件夹
        {
            if (!ExistsDirectory(path)) return false;
            Directory.Delete(path, all);
            return true;
        }

        /// <summary>
        /// Same scan over the top-level subfolders; the chosen one is deleted with all its
        /// contents.
        /// </summary>
        public static void DelOldestDirectory(string path)//删除最早创建的文件夹
        {
            DirectoryInfo result = null;

            foreach (var filePath in Directory.GetDirectories(path, "*", SearchOption.TopDirectoryOnly))
            {
                var tempDir = new DirectoryInfo(filePath);

                if (result == null || tempDir.CreationTime < result.CreationTime)
                {
                    result = tempDir;
                }
            }

            if (result != null)
            {
                result.Delete(true);
            }
        }


        public static bool ExistsFile(string path)//文件是否存在
        {
            return File.Exists(path);
        }
        public static bool ExistsDirectory(string path)//目录是否存在
        {
            return Directory.Exists(path);
        }

        /// <summary>
        /// Keeps the folder itself, deleting its files and then its subfolders recursively, and
        /// returns path so the call can be used inline.
        /// </summary>
        public static string ClearDir(string path)//重置文件夹 存在则清空里面所有文件和子文件夹，反之则创建该文件夹  
        {
            DirectoryInfo dirInfo = new DirectoryInfo(path);
            if (dirInfo.Exists)
            {
                foreach (var fileInfo in dirInfo.GetFiles())
                {
                    fileInfo.Delete();
                }
                foreach (var subDirInfo in dirInfo.GetDirectories())
                {
                    subDirInfo.Delete(true);
                }
            }
            else
            {
                dirInfo.Create();
            }
            return path;
        }

        public static void CopyDir(string src, string dest, string searchPattern = "*", string[] exclude = null, Callback<string, string, int, int> progCall = null)
        {
            // Emptying or creating dest first means File.Copy below, which does not overwrite,
            // meets no existing target.
            if (Directory.Exists(dest))
                ClearDir(dest);
            else
                Directory.CreateDirectory(dest);

            string[] files = Directory.GetFiles(src, searchPattern, SearchOption.AllDirectories);
            var filesLen = files.Length;
            for (int i = 0; i < filesLen; i++)
            {
                var filePath = files[i];
                // Exclusion is a substring match on the full source path, so an entry such as
                // "obj" skips any path containing "obj" anywhere.
                if (exclude != null && Array.Exists(exclude, element => filePath.Contains(element)))
                {
                    continue;
                }

                // Each path from GetFiles starts with src, so cutting src.Length characters leaves
                // the relative part, and trimming the leading separator keeps Path.Combine from
                // treating it as rooted. E.g. src "C:\a" and file "C:\a\b\c.txt" give "\b\c.txt",
                // then "b\c.txt", copied to dest\b\c.txt.
                string newFilePath = filePath.Substring(src.Length);
                string newDestFilePath = Path.Combine(dest, newFilePath.TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                string dir = Path.GetDirectoryName(newDestFilePath);
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                File.Copy(filePath, newDestFilePath);
                // Progress counts positions in the full file list, excluded files included, so it
                // reports i + 1 out of filesLen.
                progCall?.Invoke(filePath, newDestFilePath, i + 1, filesLen);
            }
        }

        public static String GetMD5(byte[] bytes)
        {
            var md5 = new MD5CryptoServiceProvider();
            // Takes the hex of bytes 4 to 11 of the 16-byte MD5 hash and removes the dashes,
            // giving a 16-character string.
            return BitConverter.ToString(md5.ComputeHash(bytes), 4, 8).Replace("-", "");
        }
        public static String GetMD5(Stream v)
        {
            var md5 = new MD5CryptoServiceProvider();
            return BitConverter.ToString(md5.ComputeHash(v), 4, 8).Replace("-", "");
        }
        static public string GetMD5(string str)
        {
            // The string is encoded with Encoding.Default, so the result depends on the platform's
            // default encoding.
            return GetMD5(Encoding.Default.GetBytes(str));
        }

        public static string GetCurDirPath(params string[] paths)
        {
            if (paths == null || paths.Length == 0)
                return AppDomain.CurrentDomain.BaseDirectory;
            else
                return Path.Combine(paths.AddAt(0, AppDomain.CurrentDomain.BaseDirectory));
        }

        /// <summary>
        /// GetFullPath also resolves '.' and '..' segments in the combined path.
        /// </summary>
        public static string GetCurDirPathComplexity(params string[] paths) => Path.GetFullPath(GetCurDirPath(paths));//会转换为绝对路径

    }
}
