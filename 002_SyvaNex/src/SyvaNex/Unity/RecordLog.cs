/*
 * Mirrors every Unity log message, from any thread, into three files per date stamp, one each for
 * messages, warnings and errors, under the directory given to Init. Write filters by LogLevel,
 * prefixes a date via FUtils.StrFormatWithDate and encodes the text as UTF-16. When a file would
 * pass MaxSingleFileSize, its contents are shifted toward the start to drop the oldest bytes, so
 * the file keeps its size. ClearUp, SendTo and Dispose work on the open streams, so Init must run
 * before them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SyvaNex.Unity
{
    public static class RecordLog
    {
        /// <summary>
        /// Each level is a single bit, so All is 1|2|4 = 7.
        /// </summary>
        public enum ELogLevel : byte
        {
            None = 0,
            Msg = 1,
            Warn = 2,
            Error = 4,
            All = Msg | Warn | Error
        }

        /// <summary>
        /// 日志目录, 自动管理旧日志
        /// </summary>
        public static string BaseDirectory { get; private set; }

        /// <summary>
        /// 最大日志文件数, 多于最大文件数时自动移除最旧的文件
        /// </summary>
        public static ushort MaxLogCount = 24;

        /// <summary>
        /// 单份日志文件的最大长度, 默认30MB, 超出时自动覆盖旧日志
        /// </summary>
        public static uint MaxSingleFileSize = 30 * 1024 * 1024;

        /// <summary>
        /// 覆盖写入时的一次读/写文件的buffer大小, 默认30K
        /// </summary>
        public static uint OverwritingBufferSize = 30 * 1024;

        /// <summary>
        /// 记录日志的最低级别, 低于设置的级别则忽略记录, 默认全部记录
        /// </summary>
        public static ELogLevel LogLevel = ELogLevel.All;

        private static Dictionary<ELogLevel, FileStream> mFiles = new Dictionary<ELogLevel, FileStream>();
        private static object mLocker = new object();

        /// <summary>
        /// 日志文件命名的日期格式, 使用 System.DateTime.Now.ToString(string) 生成字符串
        /// 因 RecordDir 限制最大文件数, 该属性请尽可能短小, 如 MM-dd 可限制日志文件只保留1年
        /// </summary>
        public static string LogDateFormat = "MM-dd";

        public static void Init(string LogDirectory)
        {
            BaseDirectory = LogDirectory;

            // When the directory already holds MaxLogCount files, FIO.DelOldestFile is called once
            // before the current files are opened.
            if (!Directory.Exists(BaseDirectory))
                Directory.CreateDirectory(BaseDirectory);
            else if (Directory.GetFiles(BaseDirectory).Length >= MaxLogCount)
                FIO.DelOldestFile(BaseDirectory);

            CreateFileStream();

            // 监听所有日志
            UnityEngine.Application.logMessageReceivedThreaded += OnLogHandler;
        }

        private static void OnLogHandler(string condition, string stackTrace, UnityEngine.LogType type)
        {
            // Log and Warning map to their own levels; Error, Assert and Exception all go to the
            // error file.
            ELogLevel logLevel = ELogLevel.Error;
            if (type == UnityEngine.LogType.Log)
            {
                logLevel = ELogLevel.Msg;
            }
            else if (type == UnityEngine.LogType.Warning)
            {
                logLevel = ELogLevel.Warn;
            }

            Write(logLevel, condition + "\n" + stackTrace);
        }

        private static void CreateFileStream()
        {
            // Each file name is the current date formatted with LogDateFormat plus .FLogMsg,
            // .FLogWarn or .FLogError; seeking to the end makes a reopen with the same stamp
            // append rather than overwrite.
            mFiles[ELogLevel.Msg] = File.Open(Path.Combine(BaseDirectory, DateTime.Now.ToString(LogDateFormat) + ".FLogMsg"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
            mFiles[ELogLevel.Msg].Seek(0, SeekOrigin.End);

            mFiles[ELogLevel.Warn] = File.Open(Path.Combine(BaseDirectory, DateTime.Now.ToString(LogDateFormat) + ".FLogWarn"), 
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
            mFiles[ELogLevel.Warn].Seek(0, SeekOrigin.End);

            mFiles[ELogLevel.Error] = File.Open(Path.Combine(BaseDirectory, DateTime.Now.ToString(LogDateFormat) + ".FLogError"), 
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
            mFiles[ELogLevel.Error].Seek(0, SeekOrigin.End);
        }

		/// <summary>
		/// 写日志
		/// </summary>
		/// <param name="level">目标日志级别</param>
		/// <param name="args">日志参数</param>
		public static void Write(ELogLevel level, params object[] args)
		{
            // Messages arrive from any thread (logMessageReceivedThreaded), so writes take turns.
            lock (mLocker)
            {
                // 记录日志
                if (FUtils.HexIf(LogLevel, level, true))
                {
                    // level must be Msg, Warn or Error, because mFiles holds entries only for
                    // those three.
                    FileStream fs = mFiles[level];

                    string str = FUtils.StrFormatWithDate(args) + "\n";
                    byte[] bytes = Encoding.Unicode.GetBytes(str);

                    // 防溢出检测:
                    // 如果当前日志文件大小+即将写入的数据的长度超过单个文件最大大小限制
                    // 则将大文件的部分数据读到内存:OverwritingBufferSize,然后写回文件
                    if (fs.Position + bytes.Length > MaxSingleFileSize)
                    {
                        // Traced: each pass reads up to a buffer's worth starting bytes.Length
                        // further on and writes it bytes.Length earlier, so the whole file moves
                        // left by bytes.Length. With a 100-byte message, the first 100 bytes are
                        // dropped and the loop stops at Length - 100, where the new text is then
                        // written, leaving Length unchanged.
                        fs.Position = 0;

                        var buf = new byte[FMath.Min(fs.Length - bytes.Length, OverwritingBufferSize)];

                        while (fs.Position < fs.Length - bytes.Length)
                        {
                            // 移动一份buffer数据长度的数据到内存再读取并写回到文件
                            fs.Position += bytes.Length;
                            int readLength = fs.Read(buf, 0, buf.Length);
                            // 倒退到上次的读取起点开始写入
                            fs.Position -= bytes.Length + readLength;
                            fs.Write(buf, 0, readLength);
                        }
                    }

                    fs.Write(bytes, 0, bytes.Length);
                }
            }
        }

        /// <summary>
        /// 清理所有日志文件
        /// </summary>
        public static void ClearUp()
        {
            // The streams are closed first so their files can be deleted, then fresh ones are
            // opened in the emptied directory.
            foreach(FileStream stream in mFiles.Values)
            {
                stream.Close();
            }

            FIO.ClearDir(BaseDirectory);
            CreateFileStream();
        }

		/// <summary>
		/// 搜集指定的日志文件
		/// </summary>
		/// <param name="level">日志类型</param>
		/// <returns></returns>
		public static string[] CollectionLogFiles(ELogLevel level)
		{
            string levelStr = level.ToString();
            string[] allLogs = Directory.GetFiles(BaseDirectory, "*", SearchOption.AllDirectories);

            // The capacity assumes about a third of the files match, since each date stamp makes
            // three.
            List<string> logs = new List<string>(allLogs.Length / 3);
            for (int i=0; i<allLogs.Length; ++i)
            {
                // This is a suffix match: Warn looks for names ending in FLogWarn.
                if (allLogs[i].EndsWith("FLog" + levelStr))
                {
                    logs.Add(allLogs[i]);
                }
            }

            return logs.ToArray();
        }

		/// <summary>
		/// 将文件上传到服务器, 每个日志文件一次HTTP POST
		/// </summary>
		/// <param name="address">服务器地址</param>
		public static void SendTo(string address)
		{
            // Flushing writes buffered data to disk so the uploaded files are current; only
            // top-level files are sent, unlike the recursive search in CollectionLogFiles.
            foreach (FileStream stream in mFiles.Values)
            {
                stream.Flush();
            }
            using (var client = new System.Net.WebClient())
            {
                foreach (string path in Directory.GetFiles(BaseDirectory))
                {
                    client.UploadFile(address, path);
                }
            }
		}

        public static void Dispose()
        {
            // Unsubscribing first stops further messages from reaching Write before the streams
            // close.
            UnityEngine.Application.logMessageReceivedThreaded -= OnLogHandler;
            foreach (FileStream fileStream in mFiles.Values)
            {
                fileStream.Close();
            }
        }
    }
}
