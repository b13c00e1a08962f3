using ASCOM.Interface;

namespace ASCOM.ElbeRa_DalteMex
{
    // A band of axis rates. When bSiderealMultiples is set, the figures given are multiples
    // of the sidereal rate; Minimum and Maximum are always in degrees per second, as ASCOM wants.
    public class Rate : IRate
    {
        private const double SiderealDegreesPerSecond = 360.0 / 86164.1;

        private double m_minimum;
        private double m_maximum;

        public Rate(double minimum, double maximum, bool bSiderealMultiples)
        {
            double scale = bSiderealMultiples ? SiderealDegreesPerSecond : 1.0;
            m_minimum = minimum * scale;
            m_maximum = maximum * scale;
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
