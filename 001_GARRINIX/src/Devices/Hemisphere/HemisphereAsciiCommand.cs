using System;
using System.Text;
using SELVEREN.Common.Logging;
using GARRINIX.Devices.Commands;

namespace GARRINIX.Devices.Hemisphere
{
	/// <summary>
	/// Base class for commands that have text input and output
	/// </summary>
	public abstract class HemisphereAsciiCommand : ReceiverCommand
	{
		#region Private fields
		/// <summary>
		/// Holds the command id followed by a comma, so a reply header only matches when the id is
		/// complete and not merely a prefix of a longer id.
		/// </summary>
		private readonly char[] _commandIdCharacters;
		private int _commandIdCharIndex;

		private StringBuilder _fieldData;
		private int _fieldIndex;
		#endregion Private fields

		#region Constructors and destructor
		/// <summary>
		/// Every constructor appends the comma to the id; a null or empty id leaves only the comma
		/// to match.
		/// </summary>
		protected internal HemisphereAsciiCommand(string commandId, string command)
			: base(commandId, command, (Func<ReceiverReplyArgs, ParseResult>)null)
		{
			_commandIdCharacters = (commandId + ",").ToCharArray();
		}

		protected internal HemisphereAsciiCommand(string commandId, string command, string fixedReply)
			: base(commandId, command, fixedReply)
		{
			_commandIdCharacters = (commandId + ",").ToCharArray();
		}

		protected internal HemisphereAsciiCommand(string commandId, byte[] command)
			: base(commandId, command, (Func<ReceiverReplyArgs, ParseResult>)null)
		{
			_commandIdCharacters = (commandId + ",").ToCharArray();
		}
		#endregion Constructors and destructor

		#region Data members
		protected internal ParseState State { get; protected set; }

		protected internal enum ParseState
		{
			None,
			Indeterminant,  // Seen $
			CommandId,      // Seen $>
			Fields,         // After the Command Id
			CarriageReturn, // After reading the fields, we've seen <CR>
			Complete,
			CompleteWithRemainder,
			Failed,
			FailedCommandId,	// Failure to match the command name
			FailedUnknown,
			Unknown,        // Seen $> U
			Unhandled,
			UnhandledWithRemainder
		}
		#endregion Data Members


		#region Overrides of ReceiverCommand
		protected override ParseResult ProcessChar(char ch, ReceiverReplyArgs args)
		{
			// Commands with a fixed reply skip the field parser and use the base class's
			// comparison.
			if (!string.IsNullOrEmpty(FixedResponse))
			{
				return base.ProcessChar(ch, args);
			}

			string fieldData;

			switch (State)
			{
				case ParseState.None:
				case ParseState.Indeterminant:
				case ParseState.FailedCommandId:
				case ParseState.Unhandled:
				case ParseState.UnhandledWithRemainder:
					// If we've seen an $ then we know this is the start of something
					// If we see a > and have seen $, then this might be a command identifier
					if (ch == '$' || (ch == '>' && ResponseData.Count == 1))
					{
						State = ParseState.Indeterminant;
						ResponseData.Add(ch);
						if (ch == '>')
						{
							_commandIdCharIndex = 0;
							State = ParseState.CommandId;
							return ParseResult.Handled;
						}
						return ParseResult.Handled;
					}
					// Characters were already buffered, so the caller is told that buffered data
					// remains even though this character did not fit.
					if (ResponseData.Count > 0)
					{
						State = ParseState.UnhandledWithRemainder;
						return ParseResult.UnhandledWithRemainder;
					}
					State = ParseState.Unhandled;
					return ParseResult.Unhandled;

				case ParseState.CommandId:
					if (_commandIdCharIndex < _commandIdCharacters.Length && ch == _commandIdCharacters[_commandIdCharIndex])
					{
						ResponseData.Add(ch);
						++_commandIdCharIndex;
						if (_commandIdCharIndex == _commandIdCharacters.Length)
						{
							State = ParseState.Fields;
							return ParseResult.Handled;
						}
						return ParseResult.Handled;
					}
					// A mismatch right after "$>" on a 'U' is treated as the start of an
					// unknown-command reply rather than a failure.
					if (ResponseData.Count >= 2 && ResponseData[0] == '$' && ResponseData[1] == '>' && ch == 'U')
					{
						ResponseData.Add(ch);
						State = ParseState.Unknown;
						return ParseResult.Handled;
					}
					State = ParseState.FailedCommandId;
					return ParseResult.FailedCommandId;

				case ParseState.Fields:
					// Delimiters are stored too, so the buffered reply keeps its commas and line
					// ends.
					ResponseData.Add(ch);
					if (GatherFieldInfo(ch, out fieldData))
					{
						// The field index only advances on success; a rejected field stops parsing
						// for the rest of the reply.
						if (OnFieldParsed(fieldData, _fieldIndex, args.Logger))
						{
							++_fieldIndex;
						}
						else
						{
							State = ParseState.Failed;
							return ParseResult.Failed;
						}
						// A lone '\n' completes the reply, while '\r' waits for the following
						// '\n'.
						if (ch == '\n' || ch == '\r')
						{
							State = (ch == '\r' ? ParseState.CarriageReturn : ParseState.Complete);
							return (State == ParseState.Complete ? ParseResult.Complete : ParseResult.Handled);
						}
						return ParseResult.Handled;
					}
					return ParseResult.Handled;

				case ParseState.CarriageReturn:
					// A '\r' not followed by '\n' drops back to None instead of completing.
					State = (ch == '\n' ? ParseState.Complete : ParseState.None);
					return (ch == '\n' ? ParseResult.Complete : ParseResult.Unhandled);

				case ParseState.Complete:
				case ParseState.CompleteWithRemainder:
					// Any character after completion is reported as remainder for the next parser.
					State = ParseState.CompleteWithRemainder;
					return ParseResult.CompleteWithRemainder;

				case ParseState.Failed:
					return ParseResult.Failed;

				case ParseState.FailedUnknown:
					// Characters of an unknown-command reply are consumed up to the line end, then
					// the buffer is cleared so the failure does not leave stale data.
					ResponseData.Add(ch);
					if (ch == '\n')
					{
						ResponseData.Clear();
						State = ParseState.Failed;
						return ParseResult.Failed;
					}
					return ParseResult.Handled;

				case ParseState.Unknown:
					if (ch == ',')
					{
						var responseString = GetResponseString();
						// The unknown-command reply only fails this command when the text before
						// the first comma contains this command's id; otherwise it belongs to
						// someone else.
						if (responseString.Contains(CommandId))
						{
							ResponseData.Add(ch);
							State = ParseState.FailedUnknown;
							return ParseResult.Handled;
						}

						State = ParseState.UnhandledWithRemainder;
						return ParseResult.UnhandledWithRemainder;
					}
					ResponseData.Add(ch);
					return ParseResult.Handled;

				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		/// <summary>
		/// Not called by the parser itself; the index otherwise keeps counting across replies.
		/// </summary>
		protected void ResetFieldIndex()
		{
			_fieldIndex = 0;
		}

		#endregion Overrides of ReceiverCommand

		/// <summary>
		/// Implement as <code>true</code> if the field is valid and <code>false</code> if not.
		/// </summary>
		/// <param name="fieldData">The field test without the comma or line terminator.</param>
		/// <param name="fieldIndex">The index of the field.</param>
		/// <returns>Return <code>true</code> if the field is processed successfully and <code>false</code>
		/// otherwise.</returns>
		protected abstract bool OnFieldParsed(string fieldData, int fieldIndex, ILogger logger);

		/// <summary>
		/// Accumulate characters individually until a comma or line delimiter characters occur.
		/// </summary>
		/// <param name="ch">The next character in the string.</param>
		/// <param name="result">The accumulated string</param>
		/// <returns><code>true</code> when the accumulated string is complete, with the value in <paramref name="result"/></returns>
		private bool GatherFieldInfo(char ch, out string result)
		{
			// Created lazily on the first field character.
			if (_fieldData == null)
			{
				_fieldData = new StringBuilder();
			}

			switch (ch)
			{
				case '\n':
				case '\r':
				// The comma and line terminators end a field and are never included in its text;
				// consecutive delimiters yield an empty field.
				case ',':
					result = _fieldData.ToString();
					_fieldData.Clear();
					return true;

				default:
					_fieldData.Append(ch);
					result = null;
					return false;
			}
		}
	}
}
