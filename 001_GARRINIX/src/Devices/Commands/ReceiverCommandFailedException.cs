/*
 * Exception for a failed receiver command. The second constructor records the command; with only a
 * message given, Command stays null.
 */
using System;
#nullable enable
namespace GARRINIX.Devices.Commands
{
    public class ReceiverCommandFailedException : Exception
    {
        public ReceiverCommandFailedException(string message)
            : base(message)
        {
        }

        public ReceiverCommandFailedException(string message, ReceiverCommand command) : base(message)
        {
            Command = command;
        }

        public ReceiverCommand? Command { get; }
    }
}
