/*
 * Formats an angle in degrees as degrees, minutes and seconds text.
 */
using System;
using System.Text;

namespace AstroUtils
{
    public class Utils
    {
        /// <summary>
        /// Wraps one turn toward -180..180, truncates toward zero for degrees and uses the absolute
        /// fraction for minutes and seconds. A minus sign is written separately only when degrees
        /// is 0, since otherwise the negative integer carries it; -0.5 gives -0°30'00.00".
        /// </summary>
        public static string AngleToDegMinSec(double angle)
        {
            if (angle < -180)
            {
                angle += 360;
            }
            if (angle > 180)
            {
                angle -= 360;
            }
            int degrees = (int)Math.Truncate(angle);

            double fraction = Math.Abs(angle - degrees);
            int minutes = (int)Math.Truncate(fraction * 60);
            double seconds = (fraction * 60 - minutes) * 60;

            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("{0}{1}°{2:00}'{3:00.00}\"", (angle < 0 && degrees == 0) ? "-" : "", degrees, minutes, seconds);

            return sb.ToString();
        }
    }
}
