/*
 * Supplies the product name, author details and a short version string for the about window and
 * the Excel calendar.
 */
using System.Reflection;

namespace CalendarWidget
{
    /// <summary>
    /// Данные для окна «О программе» и Excel-календаря.
    /// </summary>
    public static class AppInfo
    {
        public const string ProductName = "Расписание";
        public const string AuthorName = "Иван Петров";
        public const string AuthorUrl = "https://author.example/";

        public static string VersionText
        {
            get
            {
                var v = Assembly.GetExecutingAssembly().GetName().Version;
                return v != null ? $"{v.Major}.{v.Minor}" : "1.0";
            }
        }
    }
}
