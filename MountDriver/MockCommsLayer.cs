/*
 * Simulates the port: each command goes to one of two MockMountAxis objects, picked by the axis
 * digit after the command letter ("1" selects the first), without opening a serial port.
 */
using System;

namespace MountDriver
{
    class MockCommsLayer : CommsLayer
    {
        public MockCommsLayer()
        {
            Axes[0] = new MockMountAxis();
            Axes[1] = new MockMountAxis();

            PortName = "MOCK";
        }

        MockMountAxis[] Axes = new MockMountAxis[2];

        public override string ExecuteCommand(string command, out DateTime commandTime)
        {
            commandTime = DateTime.Now;

            int iAxis = int.Parse(command.Substring(1, 1));

            return Axes[iAxis - 1].HandleCommand(command);
        }
    }
}
