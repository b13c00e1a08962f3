using System;
using System.Text;

namespace AstroUtils
{
    public class Utils
    {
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
            int hours = (int)Math.Truncate(angle);

            double mins = Math.Abs(angle - hours);
            int seconds = (int)Math.Truncate(mins * 60);
            double dfrac = (mins * 60 - seconds) * 60;

            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("{0}{1}°{2:00}'{3:00.00}\"", (angle < 0 && hours == 0) ? "-" : "", hours, seconds, dfrac);

            return sb.ToString();
        }
    }
}
