/*
 * Keeps the mount's alignment: the tilt of its azimuth axis as a distance from the zenith and a
 * direction, plus the current position and per-axis backlash. All of it is persisted under the
 * "Alignment" subkey, read on construction and saved on Dispose. Sky and mount coordinates use the
 * same transform, and the reverse conversion turns the tilt direction by 180 degrees. SyncTo adds
 * each sync to an in-memory NStarAlignment and replaces the tilt with the fitted result.
 */
using System;
using AstroUtils;

namespace MountDriver
{
    public class MountAlignment : RegistryPersistedObject, IDisposable
    {
        protected override string GetSubKey()
        {
            return "Alignment";
        }

        public MountAlignment()
        {
            ReadAll();
            m_syncCount = 0;
        }

        [Persist]
        public double CurrentAltitude;
        [Persist]
        public double CurrentAzimuth;
        [Persist]
        public double MountVerticalOffsetFromZenithDistance;
        [Persist]
        public double MountVerticalOffsetFromZenithDirection;

        /// <summary>
        /// Default backlash values in degrees.
        /// </summary>
        [Persist]
        public double AltitudeBacklash = 0.164;
        [Persist]
        public double AzimuthBacklash = 0.127;

        int m_syncCount;
        NStarAlignment m_nstar;

        public void Dispose()
        {
            SaveAll();
        }

        internal AltAzPosition SkyCoordsToMountCoords(AltAzPosition skyPos)
        {
            return NStarAlignment.TransformSkyToMountPos(skyPos, MountVerticalOffsetFromZenithDistance, MountVerticalOffsetFromZenithDirection);
        }

        internal AltAzPosition MountCoordsToSkyCoords(AltAzPosition mountPos)
        {
            return NStarAlignment.TransformSkyToMountPos(mountPos, MountVerticalOffsetFromZenithDistance, MountVerticalOffsetFromZenithDirection + 180);
        }

        internal void SyncTo(AltAzPosition actualPos, AltAzPosition measuredPos)
        {
            if (m_nstar == null)
            {
                m_nstar = new NStarAlignment();
            }

            m_nstar.AddAlignmentPoint(new AlignmentPoint(actualPos, measuredPos));

            AlignmentResult ar = m_nstar.CalculateAlignment();

            MountVerticalOffsetFromZenithDirection = ar.MountAzimuthAxisDeviationDirection;
            MountVerticalOffsetFromZenithDistance = ar.MountAzimuthAxisDeviationFromVertical;
        }

        /// <summary>
        /// Needs an earlier SyncTo; before that m_nstar is null and this call throws
        /// NullReferenceException.
        /// </summary>
        internal void UpdateSyncPoints(double dChangeInAltitude, double dChangeInAzimuth)
        {
            m_nstar.UpdateSyncPoints(dChangeInAltitude, dChangeInAzimuth);
        }
    }
}
