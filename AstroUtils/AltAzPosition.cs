/*
 * Holds a mutable altitude/azimuth pair in degrees; the copy constructor lets callers shift a
 * position without touching the original.
 */
using System.Diagnostics;

namespace AstroUtils
{
    [DebuggerDisplay("Alt = {Altitude}, Az = {Azimuth}")]
    public class AltAzPosition
    {
        public double Altitude;
        public double Azimuth;

        public AltAzPosition()
        {
        }

        public AltAzPosition(AltAzPosition other)
        {
            Azimuth = other.Azimuth;
            Altitude = other.Altitude;
        }

        public AltAzPosition(double altitude, double azimuth)
        {
            Altitude = altitude;
            Azimuth = azimuth;
        }
    }
}
