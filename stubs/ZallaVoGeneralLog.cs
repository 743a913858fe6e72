// Stand-in for the maker's ZallaVoGeneralLog (logging library): LogInfoWrite appends a line to a
// log file, and ImageHelper hands out an image's pixel handle.
using System;
using System.IO;
using Zallavo.SemiFramework.DefaultConfig;

namespace ZallaVoGeneralLog.Extension
{
    /// <summary>
    /// Writes log lines to Log/{logName}.log under LogDirectory.
    /// </summary>
    public static class LogManagerExtension
    {
        private static readonly object _lock = new object();

        public static string LogDirectory { get; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");

        public static void LogInfoWrite(this string message, string logName = "Info")
        {
            lock (_lock)
            {
                Directory.CreateDirectory(LogDirectory);
                File.AppendAllText(Path.Combine(LogDirectory, logName + ".log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
            }
        }
    }

    /// <summary>
    /// Image helpers.
    /// </summary>
    public static class ImageHelper
    {
        /// <summary>
        /// The handle of the frame's pixels.
        /// </summary>
        public static object GetImageHandle(CameraData cameraData)
        {
            return cameraData.Buffer;
        }
    }
}
