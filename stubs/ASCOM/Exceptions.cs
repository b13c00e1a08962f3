// Stand-in for the ASCOM Platform's exceptions and error codes: only what this driver uses.
using System.Runtime.InteropServices;

namespace ASCOM
{
    public static class ErrorCodes
    {
        public const int NotImplemented = unchecked((int)0x80040400);
        public const int DriverBase = unchecked((int)0x80040500);
    }

    public class DriverException : COMException
    {
        public DriverException(string message, int errorCode)
            : base(message, errorCode)
        {
        }
    }

    public class PropertyNotImplementedException : DriverException
    {
        public PropertyNotImplementedException(string property, bool accessorSet)
            : base(property + (accessorSet ? " write" : " read") + " is not implemented", ErrorCodes.NotImplemented)
        {
        }
    }

    public class MethodNotImplementedException : DriverException
    {
        public MethodNotImplementedException(string method)
            : base(method + " is not implemented", ErrorCodes.NotImplemented)
        {
        }
    }
}
