// Stand-in for Fennotor.Common: the module number, string and object helpers and the log
// (MSLog) that the Smartdok sync calls. The log writes one line an entry to standard error.
using System;

namespace Fennotor.Common
{
    public static class ModuleNumbers
    {
        public const int SmartDokSync = 23;
    }
}

namespace Fennotor.Common.Utils
{
    public static class StringExtensions
    {
        /// <summary>The first <paramref name="length"/> characters, or the whole text when shorter.</summary>
        public static string Left(this string text, int length) =>
            text == null || text.Length <= length ? text : text.Substring(0, length);
    }
}

namespace Fennotor.Common.Utils.ObjectExtensions
{
    public static class ObjectExtensions
    {
        public static bool IsNull(this object value) => value == null;
    }
}

namespace Fennotor.Common.Utils.MSLog
{
    public enum MSLogType
    {
        Information,
        Info,
        Warning,
        Error
    }

    public class MSLogEntry
    {
        public string Description { get; set; }
    }

    public class MSLog
    {
        public void Write(MSLogType type, int module, int topic, string message, MSLogEntry entry = null, bool notify = true)
        {
            var line = $"{DateTime.Now:s} {type} {module}/{topic}: {message} {entry?.Description}";
            Console.Error.WriteLine(line.Replace('\r', ' ').Replace('\n', ' '));
        }
    }
}
