using System;
using System.Linq;
using System.Security;
using System.Text;
using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.Client.Common
{
	static class StarPromptConsole
	{
		/// <summary>
		/// Indicator that the keypress pertains to keyboard "Shortcut" functionality
		/// </summary>
		/// <param name="keypress">key details</param>
		/// <returns></returns>
		private static bool IsIgnorableKey(ref ConsoleKeyInfo keypress)
		{
			// NUL KeyChar covers arrows, function keys and other keys that produce no character.
			return keypress.Modifiers.HasFlag(ConsoleModifiers.Alt)
				|| keypress.Modifiers.HasFlag(ConsoleModifiers.Control)
				|| keypress.KeyChar == '\0'
				|| keypress.Key == ConsoleKey.Tab
				;
		}

		private static void RenderBackspace()
		{
			int x, y;
			// At column zero the backspace wraps to the last column of the previous line; on the
			// top row it does nothing.
			if (Console.CursorLeft == 0)
			{
				if (Console.CursorTop < 1)
					return;
				x = Console.BufferWidth - 1;
				y = Console.CursorTop - 1;
			}
			else
			{
				x = Console.CursorLeft - 1;
				y = Console.CursorTop;
			}
			Console.SetCursorPosition(x, y);
			Console.Write(' ');
			// Now, go back and wait for input. 
			Console.SetCursorPosition(x, y);
		}

		/// <summary>
		/// Reads a line of input from the console one key at a time.
		/// </summary>
		/// <param name="prompt">Prompt is just the prompt string expected by the user data entry</param>
		/// <param name="getLength">How long is the input so far in length?</param>
		/// <param name="eraseLastChar">Just erase a character from the input</param>
		/// <param name="appendNewChar">Add another character to the input</param>
		/// <param name="keyPressKey">optional character to echo instead of the typed character.</param>
		private static void ReadChars(string prompt, Func<int> getLength, Action eraseLastChar, Action<char> appendNewChar, char? keyPressKey = null)
		{
			Console.Write(prompt);
			ConsoleKeyInfo keypress;
			// Keys are read without echo so the display can be masked; Enter ends input.
			while ((keypress = Console.ReadKey(true)).Key != ConsoleKey.Enter)
			{
				if (keypress.Key == ConsoleKey.Escape)
					// Escape cancels the input.
					throw new dgException(dgErrorNumber.dgEmCANCEL);

				if (keypress.Key == ConsoleKey.Backspace)
				{
					// Check length of the input... there has to be something there first.
					if (getLength() > 0)
					{
						eraseLastChar();
						RenderBackspace();
					}
					continue;
				}

				// Ignore shortcut keys
				if (IsIgnorableKey(ref keypress))
					continue;

				appendNewChar(keypress.KeyChar);
				// Echo the input, but don't expose password on the interactive console
				if (keyPressKey.HasValue)
					Console.Write(keyPressKey.Value);
				else
					Console.Write(keypress.KeyChar);
			}
			// We want cursor to be at the next line.
			Console.WriteLine();
		}

		public static SecureString GetSecure(string prompt)
		{
			SecureString retVal = new SecureString();

			// Read-only on return; the caller owns and disposes it. Escape throws before this,
			// leaving the partial string undisposed.
			ReadChars(prompt, () => retVal.Length, () => retVal.RemoveAt(retVal.Length - 1), c => retVal.AppendChar(c), '*');
			retVal.MakeReadOnly();

			return retVal;
		}

		public static string GetClearText(string prompt)
		{
			StringBuilder retVal = new StringBuilder();
			// Typed text is echoed as is, so this suits only non-secret input.
			ReadChars(prompt, () => retVal.Length, () => --retVal.Length, c => retVal.Append(c));
			return retVal.ToString();
		}
	}
}
