// Stand-in for the Pr22 document-reader SDK: the event arguments its device raises.
using System;
using Pr22.ECardHandling;
using Pr22.Imaging;

namespace Pr22.Events
{
    public class ConnectionEventArgs : EventArgs
    {
        public int DeviceNumber;
    }

    public class UpdateEventArgs : EventArgs
    {
        public int part;
    }

    public class PageEventArgs : EventArgs
    {
        public int Page;
        public ErrorCodes Status;
    }

    public class ImageEventArgs : EventArgs
    {
        public int Page;
        public Light Light;
    }

    public class AuthEventArgs : EventArgs
    {
        public AuthProcess Authentication;
        public ErrorCodes Result;
    }

    public class FileEventArgs : EventArgs
    {
        public File FileId;
        public ErrorCodes Result;
    }
}
