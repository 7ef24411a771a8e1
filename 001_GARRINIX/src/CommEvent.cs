/*
 * Flag set of communication events. Each member is a distinct bit, from 1 to 256.
 */
using System;

namespace GARRINIX
{
    [Flags]
    internal enum CommEvent
    {
        RXCHAR = 1,
        RXFLAG = 2,
        TXEMPTY = 4,
        CTS = 8,
        DSR = 16,
        RLSD = 32,
        BREAK = 64,
        ERR = 128,
        RING = 256
    }
}
