/*
 * Turns axis operations into short text commands on a shared CommsLayer: a command letter, the
 * axis number as a digit, then any parameters. A reply beginning with "=" counts as success;
 * anything else throws a DriverException quoting the last command and reply. Numeric values travel
 * as six hex digits, least significant byte first, and Status decodes status replies.
 */
using System;

namespace MountDriver
{
    /// <summary>
    /// Decodes the characters after "=": the first is a digit of mode flags and the second is
    /// nonzero while the motor runs. Example: "310\r" gives mode 3, so flag 2 marks Negative, flag
    /// 1 set with flag 4 clear gives Normal, and running is true.
    /// </summary>
    public struct Status
    {
        public Status(string statusCode)
        {
            int iModeFlags = int.Parse(statusCode.Substring(0, 1));
            int iRunningFlag = int.Parse(statusCode.Substring(1, 1));

            Running = (iRunningFlag != 0);

            LastDirection = ((iModeFlags & 2) == 0) ? Direction.Positive : Direction.Negative;

            // With flag 1 clear the rate is Goto, and flag 4 is not looked at.
            if ((iModeFlags & 1) == 0)
            {
                LastMoveRate = MotorRate.Goto;
                return;
            }
            LastMoveRate = (((iModeFlags & 4) == 0) ? MotorRate.Normal : MotorRate.Fast);
        }

        public Boolean Running;
        public MotorRate LastMoveRate;
        public Direction LastDirection;
    }

    public class AxisDriver
    {
        private Int32 m_axis;
        private CommsLayer m_port;

        public AxisDriver(CommsLayer port, Axis axis)
        {
            m_port = port;
            // The axis enum value is the digit appended to every command.
            m_axis = (int)axis;
        }

        public bool IsMotorPresent()
        {
            string sResponse = m_port.ExecuteCommand("F" + m_axis.ToString());
            return !IsError(sResponse);
        }

        public Int32 GetPrecision()
        {
            return RunCommandWithNumericResult("a");
        }

        public Status GetStatus()
        {
            string sResponse = m_port.ExecuteCommand("f" + m_axis.ToString());

            if (IsError(sResponse))
            {
                HandleFailureResult();
            }

            // Substring(1) drops the leading "="; Status reads only the next two characters.
            return new Status(sResponse.Substring(1));
        }

        private Int32 RunCommandWithNumericResult(string command)
        {
            string sResponse = m_port.ExecuteCommand(command + m_axis.ToString());

            if (IsError(sResponse))
            {
                HandleFailureResult();
            }

            // The reply still ends with "\r"; Parse3ByteValue accepts it because hex parsing
            // allows trailing white space.
            return Parse3ByteValue(sResponse.Substring(1));
        }

        public Int32 GetSiderealRate()
        {
            return RunCommandWithNumericResult("D");
        }

        public Int32 GetAxisPosition()
        {
            return RunCommandWithNumericResult("j");
        }

        public void StopMotor()
        {
            RunCommandWithAckResult("L");
        }

        public void RunMotor()
        {
            RunCommandWithAckResult("J");
        }

        public void SetMotorDirection(Int32 direction, Int32 rate)
        {
            RunCommandWithAckResult("G", rate.ToString() + direction.ToString());
        }

        public void SetMotorSpeedValue(Int32 speedValue)
        {
            RunCommandWithAckResult("I", Format3ByteAsHex(speedValue));
        }

        public void GotoPosition(Int32 targetPosition)
        {
            RunCommandWithAckResult("S", Format3ByteAsHex(targetPosition));
        }

        /// <summary>
        /// Emits the low byte first: 0x123456 gives "563412" and 1000 gives "E80300"; bits above
        /// the third byte are dropped.
        /// </summary>
        public static string Format3ByteAsHex(Int32 Value)
        {
            string sResult;

            Int32 b = Value & 255;
            sResult = b.ToString("X2");

            Value /= 256;
            b = Value & 255;
            sResult += b.ToString("X2");

            Value /= 256;
            b = Value & 255;
            sResult += b.ToString("X2");

            return sResult;
        }

        private void RunCommandWithAckResult(string command)
        {
            RunCommandWithAckResult(command, string.Empty);
        }

        private void RunCommandWithAckResult(string command, string cmdParams)
        {
            string sResponse = m_port.ExecuteCommand(command + m_axis.ToString() + cmdParams);

            if (IsError(sResponse))
            {
                HandleFailureResult();
            }
        }

        /// <summary>
        /// Reads the three byte pairs in the same low-first order: "563412" gives 0x12*65536 +
        /// 0x34*256 + 0x56 = 0x123456. A three-digit reply, which CommsLayer accepts, is shorter
        /// than six characters and throws here.
        /// </summary>
        public static Int32 Parse3ByteValue(string p)
        {
            if (p.Length < 6)
            {
                throw new DriverException("Incomplete data returned from scope mount", MountErrorCodes.HardwareProblem);
            }

            // Substring(4) takes the rest of the string, so it includes the trailing "\r".
            Int32 iDigit3 = int.Parse(p.Substring(4), System.Globalization.NumberStyles.HexNumber);
            Int32 iDigit2 = int.Parse(p.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
            Int32 iDigit1 = int.Parse(p.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);

            return (iDigit3 * 256 * 256) + (iDigit2 * 256) + iDigit1;
        }

        /// <summary>
        /// Always throws; the quoted command and reply are the CommsLayer's stored last command and
        /// last result.
        /// </summary>
        private void HandleFailureResult()
        {
            throw new DriverException("Scope mount responded with an error result : command was '"
                                            + m_port.LastCommand + "', response was '" + m_port.LastResult + "'.",
                                            MountErrorCodes.HardwareProblem);
        }

        private bool IsError(string result)
        {
            return (!result.StartsWith("=") || (string.IsNullOrEmpty(result)));
        }
    }
}
