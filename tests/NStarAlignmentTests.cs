/*
 * Xunit tests that check NStarAlignment recovers a known mount tilt and known offsets from
 * synthetic star sightings. They also cover the one-star and no-star cases and the effect of
 * UpdateSyncPoints.
 */
using System;
using AstroUtils;
using Xunit;

public class NStarAlignmentTests
{
    /// <summary>
    /// Makes a noise-free sighting. The point starts with an empty measured position, and then its
    /// MeasuredPos is replaced by where a mount with the given tilt and offsets would see the sky
    /// position.
    /// </summary>
    private static AlignmentPoint PointFor(AltAzPosition sky, AlignmentResult mount)
    {
        AlignmentPoint ap = new AlignmentPoint(sky, new AltAzPosition());
        ap.MeasuredPos = NStarAlignment.TransformSkyToMountPos(ap, mount);
        return ap;
    }

    [Fact]
    public void SeveralStarsGiveTheTiltAndOffsetsOfTheMount()
    {
        AlignmentResult mount = new AlignmentResult();
        mount.MountAzimuthAxisDeviationFromVertical = 1.23;
        mount.MountAzimuthAxisDeviationDirection = 122.0;
        mount.AltitudeOffset = 3.2;
        mount.AzimuthOffset = -3.4;

        NStarAlignment nsa = new NStarAlignment();
        // The three stars differ in azimuth (180, 90, 300) and in altitude (45, 20).
        nsa.AddAlignmentPoint(PointFor(new AltAzPosition(45.0, 180.0), mount));
        nsa.AddAlignmentPoint(PointFor(new AltAzPosition(45.0, 90.0), mount));
        nsa.AddAlignmentPoint(PointFor(new AltAzPosition(20.0, 300.0), mount));
        AlignmentResult ar = nsa.CalculateAlignment();

        // the search settles the direction to a degree or so before it refines the size
        Assert.Equal(1.23, ar.MountAzimuthAxisDeviationFromVertical, 1e-1);
        // Accepts 122 ± 5 degrees.
        Assert.InRange(ar.MountAzimuthAxisDeviationDirection, 117, 127);
        Assert.Equal(3.2, ar.AltitudeOffset, 1e-1);
        Assert.Equal(-3.4, ar.AzimuthOffset, 1e-1);
        // The sightings are exact, so the leftover discrepancy should be close to zero.
        Assert.InRange(ar.DiscrepancyScore, 0, 0.1);
    }

    [Fact]
    public void OneStarGivesOffsetsOnlyAndFollowsTheSyncPoints()
    {
        NStarAlignment nsa = new NStarAlignment();
        // With only one point, offsets are measured minus sky: 41.5 − 40 = 1.5 in altitude, and 97
        // − 100 = −3 in azimuth.
        nsa.AddAlignmentPoint(new AltAzPosition(40, 100), new AltAzPosition(41.5, 97));

        AlignmentResult ar = nsa.CalculateAlignment();
        Assert.Equal(1.5, ar.AltitudeOffset, 1e-9);
        Assert.Equal(-3, ar.AzimuthOffset, 1e-9);
        // A single star gives no tilt at all.
        Assert.Equal(0, ar.MountAzimuthAxisDeviationFromVertical);

        // Each offset moves by its argument: 1.5 + 0.5 = 2, and −3 + 2 = −1.
        nsa.UpdateSyncPoints(0.5, 2);
        ar = nsa.CalculateAlignment();
        Assert.Equal(2, ar.AltitudeOffset, 1e-9);
        Assert.Equal(-1, ar.AzimuthOffset, 1e-9);
    }

    [Fact]
    public void NoStarsIsAnError()
    {
        // CalculateAlignment needs at least one point.
        Assert.Throws<InvalidOperationException>(() => new NStarAlignment().CalculateAlignment());
    }
}
