using ASCOM.Interface;
using AstroUtils;

namespace ASCOM.ElbeRa_DalteMex
{
    // A band of axis rates. When bSiderealMultiples is set, the figures given are multiples
    // of the sidereal rate; Minimum and Maximum are always in degrees per second, as ASCOM wants.
    public class Rate : IRate
    {
        /// <summary>
        /// Stored already converted, so Minimum and Maximum return degrees per second whichever
        /// unit the constructor was given.
        /// </summary>
        private double m_minimum;
        private double m_maximum;

        public Rate(double minimum, double maximum, bool bSiderealMultiples)
        {
            // worked the other way round from Telescope.MoveAxis (p / 360 * SecondsInSiderealDay), so that a limit
            // does not come back above itself: 32 stays a slow rate and 800 is not refused
            m_minimum = bSiderealMultiples ? minimum / AstroConstants.SecondsInSiderealDay * 360.0 : minimum;
            m_maximum = bSiderealMultiples ? maximum / AstroConstants.SecondsInSiderealDay * 360.0 : maximum;
        }

        public double Minimum
        {
            get { return m_minimum; }
        }

        public double Maximum
        {
            get { return m_maximum; }
        }
    }
}
