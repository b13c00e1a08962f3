/*
 * Holds a shared constant: the length of a sidereal day in seconds.
 */
namespace AstroUtils
{
    public class AstroConstants
    {
        public const double SecondsInSiderealDay = 86164.1; // in seconds
    }
}
