/*
 * Converts between calendar dates and Julian Day numbers and computes Greenwich mean sidereal
 * time, which SkyCoordConverter turns into local sidereal time.
 */
using System;

namespace AstroUtils
{
    public class TimeUtils
    {
        /// <summary>
        /// Julian Day at 0h UT of dt's date; the time of day is ignored. January and February count
        /// as months 13 and 14 of the previous year, and c is the Gregorian calendar correction.
        /// For 2000-01-01: year 1999, month 13, a = 19, b = 4, c = -13, f = 2452653, g = 428,
        /// giving 2451544.5.
        /// </summary>
        public static double DateTimeToJulianDay(DateTime dt)
        {
            int year = dt.Month > 2 ? dt.Year : dt.Year - 1;
            int month = dt.Month > 2 ? dt.Month : dt.Month + 12;
            double a = Math.Floor(year / 100.0);
            double b = Math.Floor(a / 4.0);
            double c = 2 - a + b;
            double e = dt.Day;
            double f = Math.Floor(365.25 * (year + 4716));
            double g = Math.Floor(30.6001 * (month + 1));

            return c + e + f + g - 1524.5;
        }

        /// <summary>
        /// Inverse of DateTimeToJulianDay: the whole-day part (after adding 0.5, since Julian days
        /// start at noon) gives year, month and day. The JD of that midnight is then subtracted,
        /// and the rest is split into hours, minutes and seconds, each truncated.
        /// </summary>
        public static DateTime JulianDayToDateTime(double JD)
        {
            double aa = Math.Floor(JD + 0.5);
            double bb = Math.Floor((aa - 1867216.25) / 36524.25);
            double cc = Math.Floor(bb / 4.0);
            double dd = Math.Floor(aa + 1 + bb - cc);
            double ee = Math.Floor(dd + 1524);
            double ff = Math.Floor((ee - 122.1) / 365.25);
            double gg = Math.Floor(365.25 * ff);
            double hh = Math.Floor((ee - gg) / 30.6001);
            double ii = Math.Floor(30.6001 * hh);
            double jj = ee - gg - ii;
            double mm = 0;

            // hh of 14 or 15 means January or February; other values give mm = hh - 1.
            if ((hh - 13 <= 12) && (hh - 13 > 0))
            {
                mm = hh - 13;
            }
            else
            {
                mm = hh - 1;
            }
            double yy = 0;
            // January and February belong to the following year in this March-based reckoning.
            if ((mm == 1.0) || (mm == 2.0))
            {
                yy = ff - 4715;
            }
            else
            {
                yy = ff - 4716;
            }
            DateTime date = new DateTime((int)yy, (int)mm, (int)jj);
            double x = DateTimeToJulianDay(date);
            double timePart = JD - x;
            double hour = Math.Floor((timePart * 24));
            timePart = timePart - (hour / 24);
            double mins = Math.Floor((timePart * 24 * 60));
            timePart = timePart - (mins / 24 / 60);
            double secs = Math.Floor((timePart * 24 * 60 * 60));

            return new DateTime((int)yy, (int)mm, (int)jj, (int)hour, (int)mins, (int)secs);
        }

        /// <summary>
        /// Greenwich mean sidereal time in hours, from 0 up to 24, for a UTC instant.
        /// </summary>
        public static double CalculateSiderealTime(DateTime dt_utc)
        {
            // Calculate Local Sidereal Time based on formula per James Meeus
            // Astronomical Algorithms , Willman-Bell 1991, Chapter 11 p.83-85
            // Example 11.a, p. 84

            double jd = DateTimeToJulianDay(dt_utc);
            // jd is the Julian Day at 0h of the date, so the elapsed hours are added separately.
            DateTime midnight = new DateTime(dt_utc.Year,dt_utc.Month,dt_utc.Day);
            TimeSpan timeSinceMidnight = dt_utc - midnight;
            double utHours = timeSinceMidnight.TotalHours;

            double jd0 = jd + utHours / 24.0;
            // 2451545.0 is the Julian Day of the J2000.0 epoch; jd00 and jj are days since then,
            // and tt is Julian centuries.
            double jd00 = jd0 - 2451545.0;
            double jj = jd - 2451545.0;
            double tt = jd00 / 36525.0;
            // Sidereal time at the epoch, plus the daily drift times days since J2000 at midnight,
            // plus the sidereal rate times UT hours, plus a small century-squared term.
            double gmst = 6.697374558 + (.06570982441908 * jj) + (1.00273790935 * utHours)
                + .000026 * tt * tt;
            // A floor-based modulo keeps the result in 0..24 even for negative values: 30.5
            // becomes 6.5 and -1 becomes 23.
            gmst = (gmst) - (Math.Floor(gmst / 24) * 24);
            
            return gmst;
        }
    }
}
