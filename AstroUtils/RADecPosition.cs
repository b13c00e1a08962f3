/*
 * Holds an equatorial position whose right ascension is in hours (SkyCoordConverter multiplies it
 * by 15) and declination in degrees, and formats both as degree-minute-second text.
 */
using System.Text;

namespace AstroUtils
{
    public class RADecPosition
    {
        public double Declination;
        public double RightAscension;

        public RADecPosition()
        {
        }

        public RADecPosition(double rightAscension, double declination)
        {
            Declination = declination;
            RightAscension = rightAscension;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("RA={0},Dec={1}", Utils.AngleToDegMinSec(this.RightAscension), Utils.AngleToDegMinSec(this.Declination));
            return sb.ToString();
        }
    }
}
