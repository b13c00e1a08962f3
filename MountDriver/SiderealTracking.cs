/*
 * Keeps the mount following a fixed RA/Dec target. Every five seconds it computes where the target
 * will be in alt/az five seconds ahead and turns the gap from the current position into per-axis
 * rates, in multiples of the sidereal rate, for the MountController. It shares the parent's lock
 * object. m_bShouldBeTracking records that tracking was requested, and m_bActuallyTracking is
 * false while the mount is moved by something else; once that motion ends, the next tick retargets
 * to where the mount points and resumes. Tracking stops when the target leaves the range from 0 to
 * the altitude limit, or after more than five consecutive failed updates.
 */
using System;
using System.Threading;
using AstroUtils;

using System.Windows.Forms;

namespace MountDriver
{
    class SiderealTracking : IDisposable
    {
        private bool m_bShouldBeTracking;
        private bool m_bActuallyTracking;
        private System.Threading.Timer m_timer;
        private Object m_lock;
        private RADecPosition m_trackingTarget;
        private AltAzPosition m_trackingNextStepTarget;
        private AltAzPosition m_trackingLastStepFrom;
        private DateTime m_lastTrackingTime;
        MountController m_parent;
        private double m_altitudeLimit;

        public SiderealTracking(MountController parent, Object lockObj, RADecPosition trackingTargetPos, double altitudeLimit)
        {
            m_parent = parent;
            m_trackingTarget = trackingTargetPos;
            m_lock = lockObj;
            m_altitudeLimit = altitudeLimit;
        }

        /// <summary>
        /// Leaves the timer running, so tracking resumes on a later tick once the parent stops
        /// moving.
        /// </summary>
        public void SuspendTracking()
        {
            lock (m_lock)
            {
                m_bActuallyTracking = false;
            }
        }

        public void StartTracking()
        {
            lock (m_lock)
            {
                m_bShouldBeTracking = true;
                // If the mount is moving, the start is left to the timer.
                m_bActuallyTracking = !m_parent.IsMoving;

                DisposeOfTimer();

                if (m_bActuallyTracking)
                {
                    BeginTrackingCurrentLocation();
                }

                // Ticks every five seconds, matching the five-second look-ahead in
                // UpdateTrackingRates.
                m_timer = new System.Threading.Timer(OnTrackingTimer, null, 5000, 5000);
            }
        }

        public Boolean IsCurrentlyTracking()
        {
            return m_bActuallyTracking;
        }

        /// <summary>
        /// Counts consecutive failures; reset after each successful rate update.
        /// </summary>
        Int32 m_iFailedUpdateCount;

        private void OnTrackingTimer(Object oData)
        {
            try
            {
                lock (m_lock)
                {
                    try
                    {
                        if (!m_bShouldBeTracking)
                        {
                            m_bActuallyTracking = false;
                            DisposeOfTimer();
                            return;
                        }

                        if (m_bActuallyTracking)
                        {
                            UpdateTrackingRates(false);
                        }
                        else if (!m_parent.IsMoving)
                        {
                            // The mount was moved by something else, so whatever it now points at
                            // becomes the new target.
                            UpdateTarget();
                            BeginTrackingCurrentLocation();
                            m_bActuallyTracking = true;
                        }
                    }
                    catch (Exception)
                    {
                        // try a few times before giving up!
                        m_iFailedUpdateCount++;
                        // The sixth consecutive failure stops tracking and the mount; earlier
                        // failures are swallowed and retried on the next tick. The rethrow reaches
                        // the outer catch, which shows the message instead of letting the
                        // exception leave the timer thread.
                        if (m_iFailedUpdateCount > 5)
                        {
                            m_bActuallyTracking = false;
                            m_bShouldBeTracking = false;
                            DisposeOfTimer();
                            try
                            {
                                m_parent.Stop();
                            }
                            catch (Exception)
                            {
                            }
                            throw;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "Tracking Update Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);
            }
        }

        private void UpdateTarget()
        {
            AltAzPosition currentPos = m_parent.GetPosition();
            SkyCoordConverter skyCoordConverter = CreateCoordConverter();
            // Converts at the current UTC time.
            m_trackingTarget = skyCoordConverter.ConvertAltAzToRADec(currentPos, DateTime.UtcNow);
        }

        private void BeginTrackingCurrentLocation()
        {
            UpdateTrackingRates(true);
        }

        // n.b called in lock already.
        private void UpdateTrackingRates(bool bInitial)
        {
            AltAzPosition currentPos = m_parent.GetPosition();
            DateTime now = DateTime.UtcNow;

            if (!bInitial)
            {
                DumpTrackingAccuracy(currentPos, now);
            }

            if (m_trackingNextStepTarget != null)
            {
                // && binds tighter than ||, so each axis counts only while that axis is not
                // moving. A gap above 0.75 arcminutes (0.0125 degrees) from the last step target
                // means the mount did not follow, and the target is taken from where the mount now
                // points.
                if (IsSignificantChange(currentPos.Altitude - m_trackingNextStepTarget.Altitude) && !m_parent.IsAxisMoving(Axis.Altitude)
                                || IsSignificantChange(currentPos.Azimuth - m_trackingNextStepTarget.Azimuth) && !m_parent.IsAxisMoving(Axis.Azimuth))
                {
                    UpdateTarget();
                }
            }

            m_lastTrackingTime = now;

            // Aims five seconds ahead, so moving at the computed rate until the next tick lands on
            // the target.
            DateTime futureTime = now + new TimeSpan(0, 0, 5);
            AltAzPosition target = CreateCoordConverter().ConvertRADecToAltAz(m_trackingTarget, futureTime);

            // n.b. sanity check - don't let it fail silently
            if ((target.Altitude < 0) || (target.Altitude > m_altitudeLimit))
            {
                // A target below the horizon or above the limit ends tracking and stops the mount
                // and the timer.
                StopTracking();
                return;
            }

            m_trackingNextStepTarget = target;
            m_trackingLastStepFrom = currentPos;

            double deltaAlt = target.Altitude - currentPos.Altitude;
            double deltaAz = target.Azimuth - currentPos.Azimuth;

            // Example: a target of 1 and a current azimuth of 359 give -358, which becomes +2, the
            // short way round.
            if (deltaAz < -180)
            {
                deltaAz += 360;
            }
            if (deltaAz > 180)
            {
                deltaAz -= 360;
            }

            // n.b. sanity check - don't let it fail silently
            if ((Math.Abs(deltaAz) > 5) || (Math.Abs(deltaAlt) > 5))
            {
                // More than 5 degrees in 5 seconds is refused. From the timer this counts as a
                // failed update; from StartTracking it reaches the caller before the timer is
                // created.
                throw new DriverException("Catastrophic tracking error - rates calculated exceed 1 degree per second",
                                            MountErrorCodes.InvalidOperation);
            }

            double altRate = deltaAlt / 5;
            double azRate = deltaAz / 5;

            // Convert from degrees per second to multiples of the sidereal rate

            altRate *= AstroConstants.SecondsInSiderealDay / 360.0d;
            // Example: 0.02 degrees of azimuth over five seconds is 0.004 degrees per second,
            // about 0.96 times sidereal with roughly 86164 seconds in a sidereal day.
            azRate *= AstroConstants.SecondsInSiderealDay / 360.0d;

            if (bInitial)
            {
                m_parent.StartMoving(altRate, azRate, true);
            }
            else
            {
                // Running motors only get a new speed value, unless an axis must reverse or has
                // stopped.
                m_parent.UpdateMovementRates(altRate, azRate);
            }
            m_iFailedUpdateCount = 0;
        }

        private bool IsSignificantChange(double deltaAngle)
        {
            // Example: 0.02 degrees is 1.2 arcminutes, which is above 0.75, so it counts as
            // significant.
            return (Math.Abs(deltaAngle) * 60) > (0.25d * 3);
        }

        /// <summary>
        /// Clearing both flags keeps the timer from restarting tracking; when called from a tick,
        /// the timer is disposed inside its own callback.
        /// </summary>
        private void StopTracking()
        {
            m_bActuallyTracking = false;
            m_bShouldBeTracking = false;
            DisposeOfTimer();
            m_parent.Stop();
        }

        private SkyCoordConverter CreateCoordConverter()
        {
            return m_parent.CreateCoordConverter();
        }

        private void DumpTrackingAccuracy(AltAzPosition currentPos, DateTime currentTime)
        {
            TimeSpan deltaTime = currentTime - m_lastTrackingTime;
        }

        /// <summary>
        /// Only stops the timer; the mount keeps its current motion.
        /// </summary>
        public void Dispose()
        {
            DisposeOfTimer();
        }

        private void DisposeOfTimer()
        {
            if (m_timer != null)
            {
                m_timer.Dispose();

                m_timer = null;
            }
        }
    }
}
