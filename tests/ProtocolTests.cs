/*
 * Tests the mount's serial protocol. They cover the three-byte hex encoding, status-string
 * decoding, and how an error reply from the port reaches callers of AxisDriver.
 */
using System;
using MountDriver;
using Xunit;

public class ProtocolTests
{
    // A serial line on which the mount answers every command with an error.
    private class ErrorAnsweringPort : CommsLayer
    {
        public override string ExecuteCommand(string command, out DateTime commandTime)
        {
            commandTime = DateTime.Now;
            // Every command gets the same reply, whatever it is.
            return "!0\r";
        }
    }

    [Fact]
    public void ThreeByteValuesAreLowByteFirstHex()
    {
        // 0x20501A splits into the bytes 20, 50 and 1A, which are written lowest first as
        // "1A5020". Parsing reverses this.
        Assert.Equal("1A5020", AxisDriver.Format3ByteAsHex(0x20501A));
        Assert.Equal(0x20501A, AxisDriver.Parse3ByteValue("1A5020"));
        // Four characters are only two bytes, so parsing is refused.
        Assert.Throws<DriverException>(() => AxisDriver.Parse3ByteValue("1A50"));
    }

    [Fact]
    public void StatusDecodesRunningDirectionAndRate()
    {
        // Each status string is pinned to its running flag, direction and rate.
        Status fastForward = new Status("51");
        Assert.True(fastForward.Running);
        Assert.Equal(Direction.Positive, fastForward.LastDirection);
        Assert.Equal(MotorRate.Fast, fastForward.LastMoveRate);

        Status slowReverse = new Status("30");
        Assert.False(slowReverse.Running);
        Assert.Equal(Direction.Negative, slowReverse.LastDirection);
        Assert.Equal(MotorRate.Normal, slowReverse.LastMoveRate);

        Assert.Equal(MotorRate.Goto, new Status("20").LastMoveRate);
    }

    [Fact]
    public void AnErrorAnswerBecomesADriverException()
    {
        AxisDriver driver = new AxisDriver(new ErrorAnsweringPort(), Axis.Altitude);
        // A missing motor is reported as false rather than thrown. The position query raises the
        // error code instead.
        Assert.False(driver.IsMotorPresent());
        DriverException e = Assert.Throws<DriverException>(() => driver.GetAxisPosition());
        Assert.Equal((int)MountErrorCodes.HardwareProblem, e.ErrorCode);
    }
}
