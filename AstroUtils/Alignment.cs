/*
 * Fits a simple pointing model from pairs of true sky positions and the positions a mount reported
 * for them, added through AddAlignmentPoint. CalculateAlignment gives a single point only a
 * constant altitude/azimuth offset. With more points it averages those offsets, then searches for
 * a tilt of the mount's azimuth axis (size and direction) plus offsets that minimise
 * DiscrepancyScore, the mean angular error over all points. Each search step builds candidate
 * AlignmentResults, fits their offsets with CalculateBestOffsets, scores them with
 * CalculateMisalignment and keeps the lowest via FindBestCandidate. All methods share the
 * m_alignmentPoints list, which UpdateSyncPoints can shift in place.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace AstroUtils
{
    /// <summary>
    /// Pairs the true sky position with the position the mount reported for it; both are mutable
    /// references, so UpdateSyncPoints changes MeasuredPos inside the stored instance.
    /// </summary>
    [DebuggerDisplay("(Actual = {ActualPos}), (Measured = {MeasuredPos})")]
    public class AlignmentPoint
    {
        public AltAzPosition ActualPos;
        public AltAzPosition MeasuredPos;

        public AlignmentPoint(AltAzPosition actualPos, AltAzPosition measuredPos)
        {
            ActualPos = actualPos;
            MeasuredPos = measuredPos;
        }
    }
    /// <summary>
    /// All angles are in degrees. The offsets are measured minus actual, applied after the tilt
    /// transform. The deviation direction is the azimuth toward which the axis tilts, and
    /// DiscrepancyScore is a mean error where lower is better. A fresh instance is all zero: no
    /// tilt and no offset.
    /// </summary>
    public class AlignmentResult
    {
        public double AltitudeOffset;
        public double AzimuthOffset;
        public double MountAzimuthAxisDeviationFromVertical;
        public double MountAzimuthAxisDeviationDirection;
        public double DiscrepancyScore;
    }

    public class NStarAlignment
    {
        /// <summary>
        /// Shared by every calculation; the averages divide by its count, which CalculateAlignment
        /// checks is non-zero before any of them run.
        /// </summary>
        List<AlignmentPoint> m_alignmentPoints = new List<AlignmentPoint>();

        public void AddAlignmentPoint(AltAzPosition actualPos, AltAzPosition measuredPos)
        {
            m_alignmentPoints.Add(new AlignmentPoint(actualPos, measuredPos));
        }

        public AlignmentResult CalculateAlignment()
        {
            // Empty input would make the averages divide by zero, so it is rejected up front.
            if (m_alignmentPoints.Count == 0)
            {
                throw new InvalidOperationException("No alignment data specified");
            }

            AlignmentResult result;
            
            // A single point cannot constrain a tilt, so it only gets the constant offset between
            // measured and actual.
            if (m_alignmentPoints.Count == 1)
            {
                result = Do1StarAlignment();
            } else
            {
                result = DoNStarAlignment();
            }

            return result;
        }

        private AlignmentResult DoNStarAlignment()
        {
            AlignmentResult result = GetAverageBasicAlignment();

            // The starting guess needs a score because the searches only accept candidates that
            // beat it.
            CalculateMisalignment(result);

            // A perfect fit from offsets alone needs no tilt search.
            if (result.DiscrepancyScore == 0)
                return result;

            // Three stages: a coarse ring search picks a rough tilt size and one of eight
            // directions, then direction and size are refined in turn around it.
            result = CalculateBetterAlignmentByModifyingScopeTilt(result);
            result = FindBestTiltDirection(result, 10);
            result = FindBestTiltSize(result, result.MountAzimuthAxisDeviationFromVertical);

            return result;
        }

        /// <summary>
        /// Grid search on tilt size: eleven candidates spaced range/5 apart centred on the current
        /// size, then recursion around the winner with a range ten times smaller until it is 0.001
        /// degrees or less. Starting at a tilt of 4, the first pass tries 0, 0.8, ... 8 and the
        /// second tries steps of 0.08 around the best. A starting tilt of 0 returns at once.
        /// </summary>
        private AlignmentResult FindBestTiltSize(AlignmentResult alignment, double range)
        {
            if (range <= 0.001)
            {
                return alignment;
            }
            List<AlignmentResult> candidates = GenerateTiltCandidates(alignment, range);
            AlignmentResult bestCandidate = FindBestCandidate(alignment, candidates);

            return FindBestTiltSize(bestCandidate, range / 10);
        }

        private List<AlignmentResult> GenerateTiltCandidates(AlignmentResult alignment, double range)
        {
            List<AlignmentResult> candidates = new List<AlignmentResult>();
            // i from -5 to 5 gives shifts from -range to +range; each candidate's offsets are
            // refitted for its own tilt rather than copied.
            for (int i = -5; i <= 5; i++)
            {
                AlignmentResult alignmentCandidate = new AlignmentResult();
                alignmentCandidate.MountAzimuthAxisDeviationDirection = alignment.MountAzimuthAxisDeviationDirection;
                alignmentCandidate.MountAzimuthAxisDeviationFromVertical = alignment.MountAzimuthAxisDeviationFromVertical + range * i / 5;
                CalculateBestOffsets(alignmentCandidate);
                candidates.Add(alignmentCandidate);
            }
            return candidates;
        }

        /// <summary>
        /// Grid search on tilt direction: eleven candidates range degrees apart around the current
        /// one, then recursion with range/10. Called with 10 it tries steps of 10 degrees (±50),
        /// then steps of 1 degree (±5), and stops once the range reaches 0.1.
        /// </summary>
        private AlignmentResult FindBestTiltDirection(AlignmentResult alignment, double range)
        {
            if (range <= 0.1)
            {
                return alignment;
            }
            List<AlignmentResult> candidates = GenerateDirectionCandidates(alignment, range);
            AlignmentResult bestCandidate = FindBestCandidate(alignment, candidates);

            return FindBestTiltDirection(bestCandidate, range / 10);
        }

        private List<AlignmentResult> GenerateDirectionCandidates(AlignmentResult alignment, double range)
        {
            List<AlignmentResult> candidates = new List<AlignmentResult>();
            for (int i = -5; i <= 5; ++i)
            {
                AlignmentResult candidate = new AlignmentResult();
                candidate.MountAzimuthAxisDeviationDirection = alignment.MountAzimuthAxisDeviationDirection + range * i;
                candidate.MountAzimuthAxisDeviationFromVertical = alignment.MountAzimuthAxisDeviationFromVertical;
                CalculateBestOffsets(candidate);
                candidates.Add(candidate);
            }
            return candidates;
        }

        /// <summary>
        /// Coarse search: tries tilt sizes 16, 8, 4, ... halving while above 0.0001 degrees, each
        /// at eight directions 45 degrees apart, and returns the first candidate that beats the
        /// starting score. If none does, the offset-only alignment comes back with tilt 0.
        /// </summary>
        private AlignmentResult CalculateBetterAlignmentByModifyingScopeTilt(AlignmentResult alignment)
        {
            for (double dTilt = 16; dTilt > 0.0001; dTilt /= 2)
            {
                List<AlignmentResult> candidates = GenerateTiltCandidates(dTilt);

                AlignmentResult bestCandidate = FindBestCandidate(alignment, candidates);
                if (bestCandidate.DiscrepancyScore < alignment.DiscrepancyScore)
                {
                    CalculateMisalignment(bestCandidate);
                    return bestCandidate;
                }
            }
            return alignment;
        }

        /// <summary>
        /// Scores every candidate in place and returns the one with the strictly lowest
        /// DiscrepancyScore. The baseline must already be scored; it is returned itself when
        /// nothing beats it, and ties go to the earlier one.
        /// </summary>
        private AlignmentResult FindBestCandidate(AlignmentResult baseline, List<AlignmentResult> candidates)
        {
            AlignmentResult bestCandidate = baseline;
            foreach (AlignmentResult candidate in candidates)
            {
                CalculateMisalignment(candidate);
                if (candidate.DiscrepancyScore < bestCandidate.DiscrepancyScore)
                {
                    bestCandidate = candidate;
                }
            }
            return bestCandidate;
        }


        private List<AlignmentResult> GenerateTiltCandidates(double dTilt)
        {
            List<AlignmentResult> candidates = new List<AlignmentResult>();
            for (int i = 0; i < 8; i++)                 // generate candidates at 8 points on vertical deviation "ring"
            {
                AlignmentResult candidate = new AlignmentResult();
                // Directions 0, 45, ... 315 degrees.
                candidate.MountAzimuthAxisDeviationDirection = i * 45;
                candidate.MountAzimuthAxisDeviationFromVertical = dTilt;
                CalculateBestOffsets(candidate);
                candidates.Add(candidate);
            }
            return candidates;
        }

        /// <summary>
        /// Fits the constant offsets for the tilt already set on ar: each point's actual position
        /// is run through the transform, and the mean altitude residual and mean wrapped azimuth
        /// residual are added to the offsets. Candidates arrive with zero offsets, so the sums
        /// become the offsets outright; altitude residuals of 0.2 and 0.4 give an AltitudeOffset of
        /// 0.3.
        /// </summary>
        private void CalculateBestOffsets(AlignmentResult ar)
        {
            AltAzPosition total = new AltAzPosition();

            foreach (AlignmentPoint ap in m_alignmentPoints)
            {
                AltAzPosition newEst = TransformSkyToMountPos(ap, ar);
                total.Altitude += (ap.MeasuredPos.Altitude - newEst.Altitude);
                // Wrapped so that a reading of 359 against a prediction of 1 counts as -2 rather
                // than 358.
                total.Azimuth += EnsureSensibleAzimuthRange(ap.MeasuredPos.Azimuth - newEst.Azimuth);
            }
            total.Altitude /= m_alignmentPoints.Count;
            total.Azimuth /= m_alignmentPoints.Count;

            ar.AltitudeOffset += total.Altitude;
            ar.AzimuthOffset += total.Azimuth;
        }

        /// <summary>
        /// Folds a difference by one turn into -180..180: 350 becomes -10 and -190 becomes 170.
        /// Only one turn is removed.
        /// </summary>
        private double EnsureSensibleAzimuthRange(double p)
        {
            if (p > 180)
                return p - 360;
            if (p < -180)
                return p + 360;
            return p;
        }

        /// <summary>
        /// Scores a model as the mean, over all points, of the distance in degrees between where
        /// the model puts each actual position and where the mount reported it.
        /// </summary>
        private void CalculateMisalignment(AlignmentResult alignmentInfo)
        {
            double dSum = 0;
            foreach (AlignmentPoint ap in m_alignmentPoints)
            {
                AltAzPosition newEst = TransformSkyToMountPos(ap, alignmentInfo);
                dSum += CalculateDeviation(newEst, ap.MeasuredPos);
            }
            alignmentInfo.DiscrepancyScore = dSum / m_alignmentPoints.Count;
        }

        private double CalculateDeviation(AltAzPosition calculatedMountPos, AltAzPosition measuredPos)
        {
            double deltaAlt = calculatedMountPos.Altitude - measuredPos.Altitude;
            double deltaAz = EnsureSensibleAzimuthRange(calculatedMountPos.Azimuth - measuredPos.Azimuth);

            // Altitude and azimuth differences are combined as if on a flat plane, with no scaling
            // of azimuth by altitude.
            return Math.Sqrt(deltaAlt * deltaAlt + deltaAz * deltaAz);
        }

        /// <summary>
        /// Tilts a sky position by verticalDeviationAmount degrees toward
        /// verticalDeviationDirection: azimuth is taken relative to that direction during the
        /// rotation, then shifted back and wrapped once into -180..180.
        /// </summary>
        public static AltAzPosition TransformSkyToMountPos(AltAzPosition skyPos, double verticalDeviationAmount, double verticalDeviationDirection)
        {
            // Copied so the caller's position is not altered by the azimuth shift.
            AltAzPosition newSkyPos = new AltAzPosition(skyPos);
            newSkyPos.Azimuth -= verticalDeviationDirection;
            AltAzPosition transformResult = SkyCoordConverter.DoCoordTransform(verticalDeviationAmount, newSkyPos.Altitude, newSkyPos.Azimuth + 180);
            transformResult.Azimuth -= 180;
            transformResult.Azimuth += verticalDeviationDirection;

            if (transformResult.Azimuth > 180)
                transformResult.Azimuth -= 360;
            if (transformResult.Azimuth < -180)
                transformResult.Azimuth += 360;
            return transformResult;
        }

        /// <summary>
        /// The same tilt transform for a stored point, followed by the constant offsets. The
        /// resulting azimuth is not wrapped, so callers wrap the differences they take from it.
        /// </summary>
        public static AltAzPosition TransformSkyToMountPos(AlignmentPoint point, AlignmentResult alignmentInfo)
        {
            // The copy keeps the stored ActualPos unchanged, since AltAzPosition is a mutable
            // class.
            AltAzPosition s = new AltAzPosition(point.ActualPos);
            s.Azimuth -= alignmentInfo.MountAzimuthAxisDeviationDirection;
            AltAzPosition tr = SkyCoordConverter.DoCoordTransform(alignmentInfo.MountAzimuthAxisDeviationFromVertical, s.Altitude, s.Azimuth + 180);
            tr.Azimuth -= 180;
            tr.Azimuth += alignmentInfo.MountAzimuthAxisDeviationDirection;
            tr.Altitude += alignmentInfo.AltitudeOffset;
            tr.Azimuth += alignmentInfo.AzimuthOffset;
            return tr;
        }

        /// <summary>
        /// Starting guess for several points: the per-point measured-minus-actual offsets averaged,
        /// with no tilt and no score yet. Azimuth differences here are averaged without wrapping.
        /// </summary>
        private AlignmentResult GetAverageBasicAlignment()
        {
            List<AlignmentResult> basicAlignments = new List<AlignmentResult>();

            foreach (AlignmentPoint ap in this.m_alignmentPoints)
            {
                basicAlignments.Add(GetSimpleAlignmentForPoint(ap));
            }

            AlignmentResult total = new AlignmentResult();
            foreach (AlignmentResult r in basicAlignments)
            {
                total.AltitudeOffset += r.AltitudeOffset;
                total.AzimuthOffset += r.AzimuthOffset;
            }

            total.AltitudeOffset /= basicAlignments.Count;
            total.AzimuthOffset /= basicAlignments.Count;

            return total;
        }

        private AlignmentResult Do1StarAlignment()
        {
            AlignmentPoint ap = this.m_alignmentPoints[0];
            return GetSimpleAlignmentForPoint(ap);
        }

        /// <summary>
        /// Offsets that make this one point exact with no tilt; actual (30, 100) and measured (31,
        /// 98) give +1 altitude and -2 azimuth.
        /// </summary>
        private static AlignmentResult GetSimpleAlignmentForPoint(AlignmentPoint data)
        {
            AlignmentResult result = new AlignmentResult();
            result.AltitudeOffset = data.MeasuredPos.Altitude - data.ActualPos.Altitude;
            result.AzimuthOffset = data.MeasuredPos.Azimuth - data.ActualPos.Azimuth;
            return result;
        }

        /// <summary>
        /// Stores the given instance itself, so later changes through either reference are shared.
        /// </summary>
        public void AddAlignmentPoint(AlignmentPoint pt)
        {
            this.m_alignmentPoints.Add(pt);
        }

        /// <summary>
        /// Shifts every stored measured position by the given amounts in degrees; later
        /// CalculateAlignment calls see the shifted values.
        /// </summary>
        public void UpdateSyncPoints(double dChangeInAltitude, double dChangeInAzimuth)
        {
            foreach (AlignmentPoint p in this.m_alignmentPoints)
            {
                p.MeasuredPos.Altitude += dChangeInAltitude;
                p.MeasuredPos.Azimuth += dChangeInAzimuth;
            }
        }
    }
}
