/*
 * Appends each exception, prefixed with a local timestamp to the millisecond, to Log/Error.txt
 * under the application base directory, creating the folder when needed.
 */
using System;
using System.IO;

namespace ZenviNo
{
    /// <summary>
    /// 日志：异常追加写入程序目录下Log文件夹中的Error.txt
    /// </summary>
    public static class Log
    {
        private static readonly object m_lock = new object();

        public static void SaveError(Exception ex)
        {
            // The lock serializes writers within this process, so entries from concurrent threads
            // do not interleave.
            lock (m_lock)
            {
                string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "Error.txt"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + ex + Environment.NewLine);
            }
        }
    }
}
