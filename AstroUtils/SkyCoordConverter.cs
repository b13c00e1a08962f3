/*
 * Converts between equatorial and horizontal coordinates for an observer at a fixed latitude and
 * longitude in degrees. Both directions go through sidereal time from TimeUtils and
 * DoCoordTransform, a rotation of spherical coordinates by a given angle, which NStarAlignment
 * also uses to model a tilted mount. The trigonometric helpers take and return degrees.
 */
using System;
using System.Linq;

namespace AstroUtils
{
    public class SkyCoordConverter
    {
        private double Latitude;
        private double Longitude;

        public SkyCoordConverter(double latitude, double longitude)
        {
            this.Latitude = latitude;
            this.Longitude = longitude;
        }


        public AltAzPosition ConvertRADecToAltAz(RADecPosition position)
        {
            return ConvertRADecToAltAz(position, DateTime.UtcNow);
        }

        public AltAzPosition ConvertRADecToAltAz(RADecPosition position, DateTime when)
        {
            double sdTime = TimeUtils.CalculateSiderealTime(when);
            // Greenwich sidereal hours plus longitude/15 give local sidereal time in hours, and
            // multiplying by 15 turns it into degrees; the hour angle is that minus RA converted
            // from hours to degrees.
            double lst = (sdTime + (Longitude / 15)) * 15;
            double hourAngle = lst - position.RightAscension * 15;

            // Rotating by the colatitude (90 - Latitude) carries declination and hour angle to
            // altitude and azimuth.
            return DoCoordTransform(90 - Latitude, position.Declination, hourAngle + 180);
        }

        /// <summary>
        /// Rotates a point given as latitude-like theta and longitude-like phi (degrees) by
        /// coordinateAxisRotation degrees about the axis through phi = 90 and 270, returning the
        /// new pair in the same form.
        /// </summary>
        public static AltAzPosition DoCoordTransform(double coordinateAxisRotation, double theta, double phi)
        {
            // A zero rotation would divide by Sin(0) below, so the input is returned unchanged;
            // phi is not normalised on this path.
            if (coordinateAxisRotation == 0)
            {
                return new AltAzPosition(theta, phi);
            }

            // magic derived from trig;

            double sinTheta_n = (Sin(theta) * Cos(coordinateAxisRotation)) - (Cos(theta) * Sin(coordinateAxisRotation) * Cos(phi));
            double theta_n = ASin(sinTheta_n);
            double cosphi_n = (Sin(theta) - (Sin(theta_n) * Cos(coordinateAxisRotation))) / (Cos(theta_n) * Sin(coordinateAxisRotation));

            // Rounding can push the value slightly outside -1..1, where Acos would return NaN.
            if (cosphi_n > 1)
            {
                cosphi_n = 1;
            }
            if (cosphi_n < -1)
            {
                cosphi_n = -1;
            }

            double phi_n = ACos(cosphi_n);
            // Acos only yields 0..180, and this rotation keeps the sign of sin(phi), so points
            // with sin(phi) not positive are mapped to 180..360; phi = 270 gives a result in that
            // half.
            if (Sin(phi) <= 0)
            {
                phi_n = 360 - phi_n;
            }
            return new AltAzPosition(theta_n, phi_n);
        }

        public RADecPosition ConvertAltAzToRADec(AltAzPosition position, DateTime when)
        {
            // The inverse rotation by minus the colatitude turns altitude and azimuth back into
            // declination and hour angle (still shifted by 180).
            AltAzPosition tc = SkyCoordConverter.DoCoordTransform(-(90 - Latitude), position.Altitude, position.Azimuth);
            // Removes the 180-degree shift used in the forward conversion; one addition of 360
            // brings a negative value into 0..360.
            double hourAngle = tc.Azimuth - 180;
            if (hourAngle < 0)
                hourAngle += 360;
            double declination = tc.Altitude;

            double sdTime = TimeUtils.CalculateSiderealTime(when);
            double lst = (sdTime + (Longitude / 15)) * 15;
            // RA in hours is (LST - hour angle)/15, brought into range by FixRA.
            double rightAscension = FixRA((lst - hourAngle) / 15);
            return new RADecPosition(rightAscension, declination);
        }

        /// <summary>
        /// Brings an hour value into 0..24: negatives gain 24 until non-negative (-1 becomes 23),
        /// and values above 24 lose 24 once (25 becomes 1).
        /// </summary>
        private double FixRA(double p)
        {
            if (p < 0)
                return FixRA(p + 24);
            if (p > 24)
                return p - 24;
            return p;
        }

        private static double Cot(double angle)
        {
            return 1.0 / Tan(angle);
        }

        private static double Tan(double angle)
        {
            return Math.Tan(DegreesToRadians(angle));
        }

        private static double ArcSin(double p)
        {
            return RadiansToDegrees(Math.Asin(p));
        }

        /// <summary>
        /// x is the first argument, but Atan2 takes y first.
        /// </summary>
        private static double ArcTan(double x, double y)
        {
            return RadiansToDegrees(Math.Atan2(y, x));
        }

        private static double ACos(double val)
        {
            return RadiansToDegrees(Math.Acos(val));
        }
        private static double ASin(double val)
        {
            return RadiansToDegrees(Math.Asin(val));
        }

        private static double RadiansToDegrees(double angle)
        {
            
            return ((angle) * 180D / Math.PI);
        }

        private static double Cos(double angle)
        {
            return Math.Cos(DegreesToRadians(angle));
        }

        private static double Sin(double angle)
        {
            return Math.Sin(DegreesToRadians(angle));
        }

        private static double DegreesToRadians(double angle)
        {
            return (angle) / 180 * Math.PI;
        }
    }
}
