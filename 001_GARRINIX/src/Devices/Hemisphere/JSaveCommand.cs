/*
 * Sends JSAVE and follows the receiver's two-part reply, " Saving Configuration. Please Wait..."
 * then "$> Save Complete", one character at a time against a fixed expected text. _currentChIndex
 * points into that text, and _saveState moves from None through Acknowledgement, PreSave and
 * Saving to Complete. Matching starts only with a character the base parser rejects as a command
 * id. Timeouts discard progress except in PreSave and Saving, so a slow save can still be
 * followed.
 */
using System;
using GARRINIX.Devices.Commands;
using SELVEREN.Common.Logging;

namespace GARRINIX.Devices.Hemisphere
{
    using System.Linq;

    public class JSaveCommand : HemisphereAsciiCommand
    {
        /// <summary>
        /// Index 39 is the '$' after the first line's CR LF, and index 41 is the space before
        /// "Save".
        /// </summary>
        private readonly char[] _expectedResponse =
            " Saving Configuration. Please Wait...\r\n$> Save Complete\r\n".ToCharArray();

        private int _currentChIndex;

        private JSaveState _saveState;
        /// <summary>
        /// Points at the space before "Save Complete", so rewinding here skips the "$&gt;" prompt.
        /// </summary>
        private const int PreSaveStartIndex = 41;

        public JSaveCommand() : base("JSAVE", "$JSAVE\r\n")
        {
            _currentChIndex = 0;
            Timeout = TimeSpan.FromSeconds(6);
            _saveState = JSaveState.None;
        }

        /// <summary>
        /// Uses the same six-second timeout and reply matching with a caller-supplied id and text.
        /// </summary>
        internal JSaveCommand(string commandId, string command) : base(commandId, command)
        {
            Timeout = TimeSpan.FromSeconds(6);
            _saveState = JSaveState.None;
        }

        /// <summary>
        /// Outside PreSave and Saving, the state, parse state and index go back to the start. In
        /// those two states they survive, so the rest of the reply can still be matched. The base
        /// result is returned either way.
        /// </summary>
        public override TimeSpan OnTimeout(ReceiverReplyArgs unhandledData)
        {
            if (_saveState != JSaveState.Saving && _saveState != JSaveState.PreSave)
            {
                _saveState = JSaveState.None;
                State = ParseState.None;
                _currentChIndex = 0;
            }

            return base.OnTimeout(unhandledData);
        }

        protected override bool OnFieldParsed(string fieldData, int fieldIndex, ILogger logger)
        {
            return true;
        }

        protected override ParseResult ProcessChar(char ch, ReceiverReplyArgs args)
        {
            var result = ParseResult.Unhandled;

            switch (_saveState)
            {
                case JSaveState.None:
                    result = base.ProcessChar(ch, args);
                    // Only characters the base parser rejects are tried against the expected text,
                    // starting with its leading space.
                    if (result == ParseResult.FailedCommandId && ch == _expectedResponse[_currentChIndex])
                    {
                        _saveState = JSaveState.Acknowledgement;
                        
                        ResponseData.Add(ch);
                        _currentChIndex++;
                        State = ParseState.Indeterminant;

                        result = ParseResult.Handled;
                        args.Logger.Debug("JSave state transition from None to Acknowledgement");
                    }
                    break;

                case JSaveState.Acknowledgement:
                    if (ch == _expectedResponse[_currentChIndex])
                    {
                        _currentChIndex++;
                        ResponseData.Add(ch);
                        State = ParseState.Indeterminant;
                        result = ParseResult.Handled;
                        // At the end of the first line ResponseData is cleared, so later Contains
                        // checks see only the second line; _currentChIndex is 39 at that point.
                        if (ch == '\n' && GetResponseString().Contains("Saving Configuration. Please Wait..."))
                        {
                            ResponseData.Clear();
                            _saveState = JSaveState.PreSave;
                            args.Logger.Debug("JSave state transition from Acknowledgement to PreSave");
                        }
                    }
                    else
                    {
                        // A mismatch abandons the whole match and hands the character back as
                        // remainder.
                        _currentChIndex = 0;
                        State = ParseState.None;
                        _saveState = JSaveState.None;
                        result = ParseResult.UnhandledWithRemainder;
                    }
                    break;

                case JSaveState.PreSave:
                    if (ch == _expectedResponse[_currentChIndex])
                    {
                        _currentChIndex++;
                        ResponseData.Add(ch);
                        result = ParseResult.Handled;
                        // The 'e' of "Save" completes " Save" once "$> Sav" has matched, and the
                        // machine then waits for "Complete".
                        if (ch == 'e' && GetResponseString().Contains(" Save"))
                        {
                            _saveState = JSaveState.Saving;
                            args.Logger.Debug("JSave state transition from PreSave to Saving");
                        }
                    }
                    else
                    {
                        // Only the index is rewound; ResponseData keeps what was gathered.
                        _currentChIndex = PreSaveStartIndex;
                        result = ParseResult.UnhandledWithRemainder;
                    }
                    break;

                case JSaveState.Saving:
                    if (ch == _expectedResponse[_currentChIndex])
                    {
                        _currentChIndex++;
                        ResponseData.Add(ch);
                        // The final line feed, with "Save Complete" buffered, ends the command
                        // with Complete.
                        if (ch == '\n' && GetResponseString().Contains("Save Complete"))
                        {
                            _saveState = JSaveState.Complete;
                            result = ParseResult.Complete;
                            args.Logger.Debug("JSave state transition from Saving to Complete");
                        }
                    }
                    else
                    {
                        // Falls back to PreSave at the space before "Save", so a later " Save" can
                        // move it forward again.
                        _currentChIndex = PreSaveStartIndex;
                        args.Logger.Warn("JSave received ' Save', but was not 'Save Complete'. going back to preSave State.");
                        _saveState = JSaveState.PreSave;
                        result = ParseResult.UnhandledWithRemainder;
                    }
                    break;

                // After completion, every further character is left unhandled.
                case JSaveState.Complete:
                    result = ParseResult.Unhandled;
                    break;
            }

            return result;
        }

        private enum JSaveState
        {
            None,
            Acknowledgement,
            PreSave,
            Saving,
            Complete
        }
    }
}
