using System;
using System.Data;

namespace WCFLib.KSWebAPI.MobileApp.models
{
    /// <summary>
    /// One button of the attendance terminal: an attendance code with its label and colours
    /// ("#rrggbb", null when the code has none).
    /// </summary>
    public class DochazkaTerminalButton
    {
        public string Nazev { get; set; }
        public string Zkratka { get; set; }
        public string BackgroundColor { get; set; }
        public string ForegroundColor { get; set; }
        public int Kod { get; set; }
    }

    /// <summary>
    /// Everything the terminal screen needs at start: its buttons, whether passes are recorded
    /// per employment (then Pomery lists the current employments), whether GPS is required, and
    /// the server's clock.
    /// </summary>
    public class DochazkaTerminalData
    {
        public DochazkaTerminalButton[] Buttons { get; set; }
        public bool PoPomerech { get; set; }
        public DataTable Pomery { get; set; }
        public bool requireGps { get; set; }
        public DochazkaServerTime ServerTime { get; set; }
    }

    /// <summary>
    /// The server's local time in parts, as JavaScript's Date constructor takes them: Month is
    /// 0-based (January = 0), so callers pass DateTime.Month - 1.
    /// </summary>
    public class DochazkaServerTime
    {
        public DochazkaServerTime(int year, int month, int day, int hour, int minute, int second)
        {
            if (month < 0 || month > 11)
                throw new ArgumentOutOfRangeException(nameof(month), month, "Měsíc se zadává od 0 (leden) do 11 (prosinec).");

            Year = year;
            Month = month;
            Day = day;
            Hour = hour;
            Minute = minute;
            Second = second;
        }

        public int Year { get; set; }
        /// <summary>0 = January ... 11 = December.</summary>
        public int Month { get; set; }
        public int Day { get; set; }
        public int Hour { get; set; }
        public int Minute { get; set; }
        public int Second { get; set; }
    }

    /// <summary>
    /// One recorded attendance pass of a day: its code, the code's name and the time.
    /// </summary>
    public class DochazkaPruchod
    {
        public DochazkaPruchod(int kod, string kodNazev, DateTime cas)
        {
            Kod = kod;
            KodNazev = kodNazev;
            Cas = cas;
        }

        public int Kod { get; set; }
        public string KodNazev { get; set; }
        public DateTime Cas { get; set; }
    }
}
