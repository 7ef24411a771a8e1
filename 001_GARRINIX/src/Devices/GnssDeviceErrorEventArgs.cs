/*
 * Reports a device exception and whether it was marked fatal.
 */
namespace GARRINIX.Devices
{
    using System;

    public class GnssDeviceErrorEventArgs : EventArgs
    {
        public GnssDeviceErrorEventArgs(Exception exception, bool fatal)
        {
            Exception = exception;
            Fatal = fatal;
        }

        public Exception Exception { get; }

        public bool Fatal { get; }
    }
}
