/*
 * Keeps one open connection per port name, so callers opening the same name share a single serial
 * link; the name "MOCK" gives a simulated one. ExecuteCommand frames a command with ":" and "\r",
 * flushes stale input, sends it, drops the echoed line and reads the reply line. It retries up to
 * five times with a 50 ms pause until the reply passes ResultLooksOk. The last framed command and
 * reply are kept for error messages, and m_lock makes each exchange atomic across threads.
 */
using System;
using System.IO.Ports;
using System.Collections.Generic;
using System.Threading;

namespace MountDriver
{
    public class CommsLayer : IDisposable
    {
        private SerialPort m_port;
        private string m_lastCommand;
        public string PortName;
        private string m_lastResult;

        public string LastCommand    { get { return m_lastCommand; } }
        public string LastResult    { get { return m_lastResult; } }

        /// <summary>
        /// Shared by all callers; entries leave only through Close.
        /// </summary>
        private static Dictionary<string, CommsLayer> m_openedPorts = new Dictionary<string, CommsLayer>();

        /// <summary>
        /// If the serial port fails to open, the constructor throws and nothing is cached, so a
        /// later call tries again.
        /// </summary>
        public static CommsLayer OpenPort(string portName)
        {
            lock (m_openedPorts)
            {
                if (!m_openedPorts.ContainsKey(portName))
                {
                    if (portName == "MOCK")
                    {
                        m_openedPorts.Add(portName, new MockCommsLayer());
                    }
                    else
                    {
                        m_openedPorts.Add(portName, new CommsLayer(portName));
                    }
                }

                return m_openedPorts[portName];
            }
        }

        private object m_lock = new object();

        private CommsLayer(string portName)
        {
            PortName = portName;

            m_port = new SerialPort(portName, 9600, Parity.None, 8, StopBits.One);
            m_port.Handshake = Handshake.None;
            m_port.NewLine = "\r";
            m_port.Open();
            // Set after Open; each ReadLine waits at most 500 ms.
            m_port.ReadTimeout = 500;
        }

        /// <summary>
        /// Used by the mock subclass; no serial port is created, so m_port stays null.
        /// </summary>
        protected CommsLayer() { }

        public string ExecuteCommand(string command)
        {
            DateTime dummy;
            return ExecuteCommand(command, out dummy);
        }

        /// <summary>
        /// After five rejected replies the last one is returned anyway, and callers detect it with
        /// their own "=" check. Each try can wait up to the read timeout.
        /// </summary>
        public virtual string ExecuteCommand(string command, out DateTime commandTime)
        {
            lock (m_lock)
            {
                // Stored framed, so LastCommand in error messages includes ":" and "\r".
                m_lastCommand = ":" + command + "\r";

                commandTime = DateTime.Now;

                int retryCount;

                for (retryCount = 0; retryCount < 5; retryCount++)
                {
                    // The out arguments write straight into m_lastResult and commandTime, so both
                    // reflect the last try.
                    if (ExecuteCommand(m_lastCommand, out m_lastResult, out commandTime) && ResultLooksOk(m_lastResult))
                    {
                        break;
                    }
                    Thread.Sleep(50);
                }

                return m_lastResult;
            }
        }
        
        /// <summary>
        /// Accepts "=" followed by 0, 3 or 6 uppercase hex digits and "\r": "=\r" and "=E80300\r"
        /// pass, while "=e80300\r" and "=12\r" fail.
        /// </summary>
        private bool ResultLooksOk(string result)
        {
            if (string.IsNullOrEmpty(result)) return false;
            if (!result.StartsWith("=")) return false;
            if (!result.EndsWith("\r")) return false;

            string body = result.Substring(1, result.Length - 2);

            switch (body.Length)
            {
                case 0:
                    return true;
                case 3:
                case 6:
                    foreach (var c in body)
                    {
                        if ("0123456789ABCDEF".IndexOf(c) == -1)
                        {
                            return false;
                        }
                    }
                    return true;
                default:
                    return false;
            }
        }

        private bool ExecuteCommand(string command, out string result, out DateTime commandTime)
        {
            // Flushing first keeps a late reply to an earlier try from being read as this try's
            // answer.
            ReadAllOutstanding();
            // Sends m_lastCommand rather than the command parameter; the only caller passes that
            // same string.
            SendCommand(m_lastCommand);

            commandTime = DateTime.Now;

            result = ReadResponse();

            return !IsError(result);
        }

        private bool IsError(string result)
        {
            return (!result.StartsWith("=") || (string.IsNullOrEmpty(result)));
        }

        private void ReadAllOutstanding()
        {
            m_port.ReadExisting();
        }

        private void SendCommand(string command)
        {
            m_port.Write(command);
        }

        private string ReadResponse()
        {
            try
            {
                m_port.ReadLine();  // discard echo'd input

                return m_port.ReadLine() + m_port.NewLine;  // ReadLine drops the terminator that the answer is checked for
            }
            catch (TimeoutException)
            {
                // A timeout yields "", which the "=" check treats as an error, so the loop
                // retries.
                return "";
            }
        }

        public void Dispose()
        {
            if (m_port != null)
            {
                m_port.Close();
            }
        }

        internal static void Close(string portName)
        {
            lock (m_openedPorts)
            {
                // Throws KeyNotFoundException for a name that was never opened; Dispose skips the
                // mock's null port.
                m_openedPorts[portName].Dispose();

                m_openedPorts.Remove(portName);
            }
        }
    }
}
