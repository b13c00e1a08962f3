/*
 * Drives one mount axis through an AxisDriver and converts between degrees and raw motor counts,
 * using the full-rotation count and a zero count read from the hardware at construction. Rates are
 * multiples of the sidereal rate. StartMoving clamps a rate, turns it into a speed value and a
 * rate class, checks both and starts the motor; UpdateMovementRate only changes the speed when the
 * direction stays the same. Every public operation and the limit timer take m_lock, so commands
 * from callers and from the timer thread never interleave. Subclasses supply goto handling through
 * the abstract members.
 */
using System;
using System.Threading;

namespace MountDriver
{
    public abstract class AxisController
 	{
        protected AxisDriver m_driver;
        protected Axis m_axis;
        /// <summary>
        /// Raw value read from the driver at start-up; CalculateSpeedValue divides it by the rate,
        /// so a larger rate gives a smaller speed value.
        /// </summary>
        protected int m_siderealSpeed;
        /// <summary>
        /// Motor counts in one full 360-degree turn of the axis.
        /// </summary>
        protected int m_fullRotationCount;
        /// <summary>
        /// Raw count that reads as 0 degrees; set to the position at start-up, so the axis first
        /// reports 0 (plus any backlash offset), and moved by CalibrateZeroPoint.
        /// </summary>
        protected int m_zeroCount;
        protected DateTime m_cameToRestAt;
        private Timer m_timer;
        /// <summary>
        /// In degrees; added to the reported position while the last direction was negative.
        /// </summary>
        protected double m_backlashAmount;

        public AxisController(CommsLayer comms, Axis axis)
        {
            // Initialize queries the hardware, so construction throws DriverException when the
            // motor does not answer.
            m_driver = new AxisDriver(comms, axis);

            m_axis = axis;

            Initialize();
        }

        /// <summary>
        /// Stop is called while this lock is already held (in UpdateMovementRate and the timer
        /// callback); this works because a C# lock is re-entrant for the same thread.
        /// </summary>
        protected object m_lock = new object();

        public bool IsMoving
        {
            get
            {
                lock (m_lock)
                {
                    // A goto the subclass still tracks counts as moving even when the motor status
                    // says it has stopped.
                    return IsGotoInProgress() || m_driver.GetStatus().Running;
                }
            }
        }

        public void Stop()
        {
            lock (m_lock)
            {
                CancelAsyncGoto();
                StopMotor();
            }
        }

        public void StartMoving(double rate, bool bForTracking, bool bForGoto)
        {
            lock (m_lock)
            {
                // Goto moves pass bForGoto so the goto they belong to is kept; any other move
                // abandons it.
                if (!bForGoto)
                {
                    CancelAsyncGoto();
                }

                // A rate of exactly 0 falls through to Negative; UpdateMovementRate filters 0 out
                // before calling here.
                Direction direction = rate > 0 ? Direction.Positive : Direction.Negative;
                    
                // The motor is halted before direction, rate class and speed are changed.
                StopMotor();
                
                // Example: a rate of -100 becomes 100, is lifted to 187 by SanitiseRate, and so
                // runs in the Fast class.
                rate = SanitiseRate(Math.Abs(rate));

                int speedValue = CalculateSpeedValue(rate);

                // The threshold 32 matches the branch in CalculateSpeedValue, so the speed value
                // always belongs to the chosen class.
                MotorRate mr = rate <= 32 ? MotorRate.Normal : MotorRate.Fast;

                // An out-of-range speed value for its class rejects the move and leaves the motor
                // stopped.
                if (!CheckMotorSettings(mr, speedValue))
                {
                    throw new DriverException("Invalid rate requested", MountErrorCodes.BadParameter);
                }

                m_driver.SetMotorDirection((int)direction, (int)mr);
                m_driver.SetMotorSpeedValue(speedValue);
                m_driver.RunMotor();

                // Tracking moves are not watched by the limit timer; other altitude moves restart
                // it, replacing any earlier timer.
                if (m_axis == Axis.Altitude && !bForTracking)
                {
                    StartLimitMonitoringTimer();
                }
            }
        }

        /// <summary>
        /// If the motor already runs in the requested direction, only the speed value changes and
        /// the Normal/Fast class chosen at start stays; CheckMotorSettings is not consulted on that
        /// path. Otherwise StartMoving restarts the motor as a tracking move, which also cancels
        /// any goto.
        /// </summary>
        public void UpdateMovementRate(double rate)
        {
            lock (m_lock)
            {
                if (rate == 0)
                {
                    Stop();
                    return;
                }

                Direction desiredDirection = rate > 0 ? Direction.Positive : Direction.Negative;

                Status currentStatus = m_driver.GetStatus();

                Direction lastDirection = currentStatus.LastDirection;

                // A reversal or an idle motor needs a full restart, because this class sets
                // direction only in StartMoving.
                if ((desiredDirection != lastDirection) || !currentStatus.Running)
                {
                    StartMoving(rate, true, false);
                    return;
                }
              
                rate = SanitiseRate(Math.Abs(rate));

                int speedValue = CalculateSpeedValue(rate);

                m_driver.SetMotorSpeedValue(speedValue);
            }
        }

        public double GetPosition()
        {
            lock (m_lock)
            {
                double d = InternalGetPosition();

                // implement backlash correction
                // The scope driver assumes the scope constantly moves in one direction
                // However, there is (much) backlash in the motor gear trains, and the scope 
                // can change direction.

                // We maintain backlash correction by applying an offset, whenever the scope direction is
                // reversed. Note that the driver automatically compensates for backlash when commanded
                // to move.  This offset is used by clients when using the slew and synch facilities.

                Status status = m_driver.GetStatus();
                if (status.LastDirection == Direction.Negative)
                {
                    d += m_backlashAmount;
                }

                // Folds the result into -180..180: 190 gives 190 - floor(370/360)*360 = -170, and
                // -190 gives -190 + floor(370/360)*360 = 170.
                if (d > 180)
                {
                    d -= (Math.Floor((d + 180) / 360) * 360);
                }
                if (d < -180)
                {
                    d += (Math.Floor((180 - d) / 360) * 360);
                }

                return d;
            }
        }

        /// <summary>
        /// Re-bases the zero count so the axis reports currentPositionInDegrees, and returns how
        /// far that differs from the previous reading. Example with a hypothetical 360000 counts
        /// per turn: a raw count of 5000 and 90 degrees give a zero count of 5000 - 90000 = -85000,
        /// and InternalGetPosition then yields (5000 + 85000) * 360 / 360000 = 90.
        /// </summary>
        public double CalibrateZeroPoint(double currentPositionInDegrees)
        {
            lock (m_lock)
            {
                // check backlash!

                Status status = m_driver.GetStatus();
                if (status.LastDirection == Direction.Negative)
                {
                    // Removed here because GetPosition adds it back while the last direction stays
                    // negative.
                    currentPositionInDegrees -= m_backlashAmount;
                }

                int newAbsolutePos = m_driver.GetAxisPosition();

                // GetPosition runs before ZeroCount changes, so the difference is measured against
                // the old calibration.
                double deltaZero = currentPositionInDegrees - GetPosition();
                // The int cast truncates the count toward zero.
                int newZeroPos = newAbsolutePos - (int)((currentPositionInDegrees * FullRotationCount) / 360.0d);

                ZeroCount = newZeroPos;

                return deltaZero;
            }
        }

        private void StartLimitMonitoringTimer()
        {
            DisposeOfTimer();

            // First tick after one second, then every second, on a thread-pool thread.
            m_timer = new Timer(LimitTimerCallBack, null, 1000, 1000);
        }

        private void DisposeOfTimer()
        {
            if (m_timer != null)
            {
                m_timer.Dispose();

                m_timer = null;
            }
        }

        private void LimitTimerCallBack(object o)
        {
            lock (m_lock)
            {
                try
                {
                    // The timer ends itself once the motor has stopped, including on the tick
                    // after a limit stop.
                    if (!m_driver.GetStatus().Running)
                    {
                        DisposeOfTimer();
                        return;
                    }
                    double position = GetPosition();

                    // Stops only when moving towards a limit, so the axis can still be driven back
                    // out of the forbidden range; the upper limit has a 0.1 degree margin.
                    if (position < 0 && m_driver.GetStatus().LastDirection == Direction.Negative)
                    {
                        Stop();
                    }

                    if (position > m_maxAltitude + 0.1 && m_driver.GetStatus().LastDirection == Direction.Positive)
                    {
                        Stop();
                    }
                }
                catch (Exception)
                {
                    try
                    {
                        Stop();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Degrees; replaced only through SetLimit on the altitude axis.
        /// </summary>
        protected double m_maxAltitude = 80;
        
        /// <summary>
        /// Ignored on every axis but altitude; the timer uses the new value on its next check.
        /// </summary>
        public void SetLimit(double altitudeLimit)
        {
            if (m_axis != Axis.Altitude)
            {
                return;
            }

            m_maxAltitude = altitudeLimit;
        }

        public void SetBacklash(double backlashAmount)
        {
            m_backlashAmount = backlashAmount;
        }

        /// <summary>
        /// Raw degrees without backlash or wrapping: a raw count of 95000, a zero of 5000 and
        /// 360000 counts per turn give 90 degrees.
        /// </summary>
        private double InternalGetPosition()
        {
            int axisPosition = m_driver.GetAxisPosition() - ZeroCount;

            return (axisPosition * 360.0d) / FullRotationCount;
        }

        /// <summary>
        /// Normal needs a value above 11 and Fast a value from 34 to 149; any other class, such as
        /// Goto, is refused.
        /// </summary>
        private bool CheckMotorSettings(MotorRate mr, int speedValue)
        {
            if (mr == MotorRate.Fast)
            {
                return (speedValue > 33) && (speedValue < 150);
            }
            else
            {
                return (mr == MotorRate.Normal) && (speedValue > 11);
            }
        }

        /// <summary>
        /// The speed value is inversely proportional to the rate; the Fast branch scales the
        /// sidereal value by 34.13 before dividing.
        /// </summary>
        protected Int32 CalculateSpeedValue(double rate)
        {
            if (rate <= 32)
            {
                return (Int32)Math.Round(SiderealSpeedValue / rate);
            }
            else
            {
                return (Int32)Math.Round(SiderealSpeedValue * 34.13d / rate);
            }
        }

        double SiderealSpeedValue
        {
            get
            {
                return m_siderealSpeed;
            }
        }

        /// <summary>
        /// Caps rates at 800 and lifts any rate above 32 and below 186 to 187. Rates up to 32 and
        /// from 186 to 800 pass unchanged, so 100 becomes 187 while 186 stays 186.
        /// </summary>
        protected Double SanitiseRate(double rate)
        {
            if (rate > 800)
            {
                rate = 800;
            }
            if (rate < 186)
            {
                if (rate > 32)
                {
                    rate = 187;
                }
            }

            return rate;
        }

        public abstract void MoveToAsync(double p);

        protected abstract bool IsGotoInProgress();

        protected abstract void CancelAsyncGoto();

        /// <summary>
        /// Turns a target in degrees into a raw count, the inverse of InternalGetPosition; azimuth
        /// targets first pass through MinimizeMovement.
        /// </summary>
        protected int CalculatePositionCount(double position)
        {
            // when moving to a point, we should never have to go the long way
            // round - use backlash correction again.

            position = MinimizeMovement(position);

            return (int)((position * FullRotationCount) / 360.0d) + ZeroCount;
        }

        /// <summary>
        /// Azimuth only: a target more than 240 degrees away is shifted by 360 so the axis goes the
        /// short way, and smaller differences keep the target as it is. Example: from 10 to 350 the
        /// difference is 340, so the target becomes -10, a 20 degree move; from 350 to 10 it
        /// becomes 370.
        /// </summary>
        private double MinimizeMovement(double position)
        {
            if (m_axis == Axis.Altitude)
            {
                return position;
            }

            double currentPos = InternalGetPosition();
            double diff = position - currentPos;

            if (Math.Abs(diff) < 160)
                return position;

            if (diff > 240)
            {
                return position - 360;
            }

            if (diff < -240)
            {
                return position + 360;
            }

            return position;
        }

        protected int FullRotationCount
        {
            get
            {
                return m_fullRotationCount;
            }
        }

        int ZeroCount
        {
            get
            {
                return m_zeroCount;
            }
            set
            {
                m_zeroCount = value;
            }
        }

        protected void StopMotor()
        {
            m_driver.StopMotor();
            // Records when the axis last came to rest; Initialize starts it at DateTime.MinValue.
            m_cameToRestAt = DateTime.Now;
        }

        /// <summary>
        /// Reads the sidereal speed value, the counts per turn and the current raw position once;
        /// this class does not re-read them.
        /// </summary>
        private void Initialize()
        {
            if (!m_driver.IsMotorPresent())
            {
                throw new DriverException("Motor driver for the " + m_axis.ToString() + " axis not responding", MountErrorCodes.HardwareProblem);
            }

            m_siderealSpeed = m_driver.GetSiderealRate();
            m_fullRotationCount = m_driver.GetPrecision();
            m_zeroCount = m_driver.GetAxisPosition();

            m_cameToRestAt = DateTime.MinValue;
        }
    }
}
