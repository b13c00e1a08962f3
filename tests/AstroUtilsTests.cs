using System;
using AstroUtils;
using Xunit;

public class AstroUtilsTests
{
    // Meeus, Astronomical Algorithms, example 13.b: Venus seen from Washington, 1987 April 10, 19:21 UT.
    private static readonly DateTime MeeusTime = new DateTime(1987, 4, 10, 19, 21, 0, DateTimeKind.Utc);
    /// <summary>
    /// Latitude and longitude in degrees, west negative: 38°55'17" N, 77°03'56" W.
    /// </summary>
    private static readonly SkyCoordConverter Washington = new SkyCoordConverter(38 + 55 / 60.0 + 17 / 3600.0, -(77 + 3 / 60.0 + 56 / 3600.0));

    [Fact]
    public void RADecToAltAzMatchesAPublishedExample()
    {
        // Right ascension is in hours (23h09m16.641s); declination is in degrees.
        RADecPosition venus = new RADecPosition(23 + 9 / 60.0 + 16.641 / 3600, -(6 + 43 / 60.0 + 11.61 / 3600));

        AltAzPosition pos = Washington.ConvertRADecToAltAz(venus, MeeusTime);

        Assert.Equal(15.1249, pos.Altitude, 1e-2);
        Assert.Equal(68.0337 + 180, pos.Azimuth, 1e-2); // Meeus counts azimuth from the south
    }

    [Fact]
    public void AltAzToRADecAndBackIsTheSamePlace()
    {
        SkyCoordConverter c = new SkyCoordConverter(51, -1);
        foreach (AltAzPosition start in new[] { new AltAzPosition(30, 100), new AltAzPosition(60, 280) })
        {
            RADecPosition radec = c.ConvertAltAzToRADec(start, MeeusTime);
            AltAzPosition back = c.ConvertRADecToAltAz(radec, MeeusTime);
            Assert.Equal(start.Altitude, back.Altitude, 1e-6);
            Assert.Equal(start.Azimuth, back.Azimuth, 1e-6);
        }

        // far west at an early sidereal time, near the meridian in the east: still within 0..24 hours
        RADecPosition west = new SkyCoordConverter(51, -170).ConvertAltAzToRADec(new AltAzPosition(60, 160), MeeusTime);
        Assert.InRange(west.RightAscension, 0, 24);
    }

    [Fact]
    public void JulianDayAndSiderealTimeMatchPublishedExamples()
    {
        // Meeus, examples 7.a and 12.b
        Assert.Equal(2446895.5, TimeUtils.DateTimeToJulianDay(MeeusTime));
        // Sidereal time is in hours; a tolerance of 1e-4 hours is 0.36 s.
        Assert.Equal(8 + 34 / 60.0 + 57.0896 / 3600, TimeUtils.CalculateSiderealTime(MeeusTime), 1e-4);
        // to the second, give or take the rounding of the day's fraction
        Assert.InRange(TimeUtils.JulianDayToDateTime(2436116.31), new DateTime(1957, 10, 4, 19, 26, 23), new DateTime(1957, 10, 4, 19, 26, 24));
        // January and February count as months 13 and 14 of the year before: J2000.0 is 2000 January 1, 12h
        DateTime j2000 = new DateTime(2000, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        Assert.Equal(2451544.5, TimeUtils.DateTimeToJulianDay(j2000));
        Assert.Equal(18.697374558, TimeUtils.CalculateSiderealTime(j2000), 1e-4);
        Assert.InRange(TimeUtils.JulianDayToDateTime(2451545.0), j2000.AddSeconds(-1), j2000);
    }

    [Fact]
    public void TextForAngles()
    {
        // Minutes take two digits and seconds two decimals. Angles above 180 come out negative, so
        // 200 gives -160.
        Assert.Equal("12°30'00.00\"", Utils.AngleToDegMinSec(12.5));
        Assert.Equal("-0°15'00.00\"", Utils.AngleToDegMinSec(-0.25));
        Assert.Equal("-160°00'00.00\"", Utils.AngleToDegMinSec(200));
        Assert.Equal("RA=5°30'00.00\",Dec=-1°45'00.00\"", new RADecPosition(5.5, -1.75).ToString());
    }
}
