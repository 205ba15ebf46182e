/*
 * Appends timestamped lines to a log file on the user's desktop and swallows any I/O error, so
 * logging never throws to callers. The exception overload writes the message and the stack trace
 * as two separate lines. Clear deletes the file.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace PipingManager.Utils
{
    public static class Log
    {
        private static readonly string LogPath =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "revit_plugin.log");

        public static void Write(string message)
        {
            try
            {
                // Only the time of day is stamped, e.g. "[14:05:09] text", so entries from
                // different days can't be told apart.
                string line = $"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}";

                // Явний запис у файл
                System.IO.File.AppendAllText(LogPath, line);
            }
            catch { /* Ігноруємо помилки логу */ }
        }

        // Перегрузка для Exception
        public static void Write(string message, Exception ex)
        {
            Write(message + " | ERROR: " + ex.Message);
            Write("StackTrace: " + ex.StackTrace); // Це дуже важливо
        }

        public static void Clear()
        {
            try
            {
                System.IO.File.Delete(LogPath);
            }
            catch { }
        }
    }
}
