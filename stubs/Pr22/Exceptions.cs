// Stand-in for the Pr22 document-reader SDK: its exceptions.
using System;

namespace Pr22.Exceptions
{
    public class General : Exception
    {
        public General(string message) : base(message) { }
    }

    public class EntryNotFound : General
    {
        public EntryNotFound(string message) : base(message) { }
    }

    public class InvalidParameter : General
    {
        public InvalidParameter(string message) : base(message) { }
    }
}
