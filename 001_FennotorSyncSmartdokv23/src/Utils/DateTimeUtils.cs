using System;
using System.Globalization;

namespace Fennotor.Sync.Smartdok.Utils
{
    public static class DateTimeUtils
    {
        private static readonly DateTime SqlMinValue = new DateTime(1753, 1, 1);
        private static readonly DateTime SqlMaxValue = new DateTime(9999, 12, 31, 23, 59, 59, 997);

        /// <summary>The date clamped into the range of SQL Server's DATETIME.</summary>
        public static DateTime MakeSqlDateValid(this DateTime date) =>
            date < SqlMinValue ? SqlMinValue : date > SqlMaxValue ? SqlMaxValue : date;

        /// <summary>The date in SQL Server's style 121: yyyy-MM-dd HH:mm:ss.fff.</summary>
        public static string DateTime2CustomStringFormat(this DateTime date) =>
            date.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
    }
}
