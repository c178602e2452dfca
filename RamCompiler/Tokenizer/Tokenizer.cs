/*
 * Splits RAM assembly text into tokens line by line. A line is read as an optional label and
 * colon, an operation name, an optional * or = marker, an optional number or identifier, and an
 * optional ; comment. Anything else before the newline throws InvalidDataException. Tokenize
 * buffers one line's tokens in EmittedTokens, closes them with EndStatement and yields them, so
 * input is only read as the caller enumerates. TokenizerReader tracks the line and column used in
 * error text.
 */
namespace RamCompiler.Tokenizer
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Linq;
	using System.IO;
	using System.Numerics;

	public class Tokenizer
	{
		private TokenizerReader Reader;
		private List<Token> EmittedTokens;

		public Tokenizer(TextReader reader)
		{
			Reader = new TokenizerReader(reader);
			EmittedTokens = new List<Token>();
		}

		public IEnumerable<Token> Tokenize()
		{
			// Peek returns -1 at end of input, which ends the loop; EndInput is then yielded once.
			while (Reader.Peek() != -1)
			{
				EmittedTokens.Clear();

				TokenizeStatement();

				// Emit drops this when the line produced no tokens, so blank and comment-only
				// lines yield nothing.
				Emit(TokenType.EndStatement);

				foreach (var tok in EmittedTokens)
				{
					yield return tok;
				}

			}

			yield return TokenType.EndInput;
		}

		private string ReadIdentifier()
		{
			RemoveWhitespace();

			int c = Reader.Peek();
			// Text starting with a digit is read as a number, so only a base suffix may follow its
			// digits.
			if (c >= '0' && c <= '9')
			{
				return ReadNumber();
			}

			string ret = "";
			
			while (true)
			{
				c = Reader.Peek();
				if (c == -1 || IdentifierSeparator.Contains((char)c))
				{
					return ret;
				}
				else
				{
					ret += (char)c;
					Reader.Read();
				}
			}
		}

		private string ReadNumber()
		{
			string ret = "";
			int c;

			while (true)
			{
				c = Reader.Peek();
				if (c >= '0' && c <= '9')
				{
					Reader.Read();
					ret += (char)c;
				}
				else
				{
					break;
				}
			}
			
			int p = Reader.Peek();
			// A single trailing o, d or b selects base 8, 10 or 2 and is kept in the text for
			// TryEmitInteger.
			if (p == 'o' || p == 'd' || p == 'b')
			{
				Reader.Read();
				return ret + (char)p;
			}
			else if (p == -1 || IdentifierSeparator.Contains((char)p))
			{
				return ret;
			}
			else
			{
				throw new InvalidDataException(string.Format("A number cannot contain letters on line {0}, column {1}", Reader.Line, Reader.Column));
			}
		}

		private int RemoveWhitespace()
		{
			int ret = 0;
			while (true)
			{
				int c = Reader.Peek();
				// Stops before a newline so RemoveEndLine can consume it as the end of the
				// statement.
				if ( c == -1 || !IsWhitespace((char)c) || c == '\n')
				{
					return ret;
				}
				else
				{
					Reader.Read();
					if (c == '\t')
					{
						// Tabs advance to the next multiple of 8: three spaces and then a tab give
						// 8.
						ret = ret + 8 - (ret % 8);
					}
					else
					{
						ret += 1;
					}
				}
			}
		}

		private static bool IsWhitespace(char c)
		{
			return c == ' ' || c == '\t' || c == '\n' || c == '\r';
		}

		private void Emit(Token token)
		{
			if (EmittedTokens.Count == 0 && token.TokenType == TokenType.EndStatement)
			{
				return;
			}

			EmittedTokens.Add(token);
		}

		private void RemoveComment()
		{
			int c = Reader.Peek();

			if (c == ';')
			{
				Reader.Read();
				while (true)
				{
					c = Reader.Peek();
					// The newline is left unread so RemoveEndLine can consume it.
					if (c == '\n')
					{
						break;
					}
					else if (c == -1)
					{
						return;
					}
					else
					{
						Reader.Read();
					}
				}
			}
		}

		private void RemoveEndLine()
		{
			RemoveWhitespace();
			RemoveComment();
			int c = Reader.Peek();
			if (c == '\n')
			{
				Reader.Read();
				return;
			}
			else if (c == -1)
			{
				return;
			}
			else
			{
				throw new InvalidDataException("Expected label or operation");
			}
		}

		private void TokenizeStatement()
		{
			string str = ReadIdentifier();
			if (str.Length == 0)
			{
				RemoveEndLine();
				return;
			}


			string operationName;
			int c = Reader.Peek();
			// An empty name after the colon means a label-only line such as "loop:", which still
			// emits the label tokens.
			if (c == ':')
			{
				Reader.Read();
				RemoveWhitespace();
				operationName = ReadIdentifier();
				if (operationName.Length == 0)
				{
					RemoveEndLine();
					Emit(TokenType.NextLabel);
					Emit(new IdentifierToken(str));
					return;
				}
			}
			else
			{
				operationName = str;
				str = null;
			}


			if (str != null)
			{
				Emit(TokenType.NextLabel);
				Emit(new IdentifierToken(str));

			}

			EmitOperation(operationName);

			RemoveWhitespace();
			c = Reader.Peek();
			if (c == '*')
			{
				Emit(TokenType.IndirectMode);
				Reader.Read();
				RemoveWhitespace();
			}
			else if (c == '=')
			{
				Emit(TokenType.ImmediateMode);
				Reader.Read();
				RemoveWhitespace();
			}

			// The operand is optional; a number becomes an IntegerToken and anything else an
			// IdentifierToken, such as a jump target.
			string cons = this.ReadIdentifier();

			if (cons.Length > 0)
			{
				if (!TryEmitInteger(cons))
				{
					Emit(new IdentifierToken(cons));
				}
			}

			RemoveEndLine();

		}

		private void EmitOperation(string name)
		{
			switch (name)
			{
				case "HALT":
					Emit(TokenType.Halt);
					break;
				case "LOAD":
					Emit(TokenType.Load);
					break;
				case "STORE":
					Emit(TokenType.Store);
					break;
				case "READ":
					Emit(TokenType.Read);
					break;
				case "WRITE":
					Emit(TokenType.Write);
					break;
				case "ADD":
					Emit(TokenType.Add);
					break;
				case "SUB":
					Emit(TokenType.Subtract);
					break;
				case "DIV":
					Emit(TokenType.Divide);
					break;
				case "MULT":
					Emit(TokenType.Multiply);
					break;
				case "JUMP":
					Emit(TokenType.Jump);
					break;
				case "JZ":
					Emit(TokenType.JumpZero);
					break;
				case "JGZ":
					Emit(TokenType.JumpGreaterZero);
					break;
				case "REPORT":
					Emit(TokenType.ReportStatus);
					break;
				default:
					throw new InvalidDataException("Operation not supported");
			}
		}

		private bool TryEmitInteger(string str)
		{
			// Text not starting with a digit is an identifier; ReadIdentifier sends digit-led text
			// through ReadNumber.
			if (str[0] < '0' || str[0] > '9')
			{
				return false;
			}
			char c = str[str.Length - 1];
			int strLength = str.Length;
			int integerBase = 0;
			BigInteger integer;
			int i;
			switch (c)
			{
				case 'd':
					strLength--;
					integerBase = 10;
					break;
				case 'o':
					strLength--;
					integerBase = 8;
					break;
				case 'b':
					strLength--;
					integerBase = 2;
					break;
				default:
					integerBase = 10;
					break;
			}

			integer = BigInteger.Zero;
			for (i = 0; i < strLength; i += 1)
			{
				// Rejects digits outside the base: in "19o" the 9 is above '7' and throws.
				if (str[i] > '0' + integerBase -1)
				{
					throw new InvalidDataException(string.Format("Integer number is not on the specified base {0}", str));
				}
				// Accumulates digit by digit: "101b" gives 1, then 2, then 5.
				integer = integer * integerBase + (str[i] - '0');
			}

			Emit(new IntegerToken(integer));
			return true;
		}

		/// <summary>
		/// Characters that end an identifier or a number; end of input ends them too.
		/// </summary>
		static char[] IdentifierSeparator = new char[] { ':', '=', '*', ';', ' ', '\t', '\n', '\r'};
	}

	/// <summary>
	/// Wraps the TextReader to count lines and columns, both starting at 0, as characters are
	/// consumed; Peek does not move them.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	internal sealed class TokenizerReader
	{
		TextReader Reader;
		public int Line { get; private set; }
		public int Column { get; private set; }

		public TokenizerReader(TextReader reader)
		{
			Reader = reader;
			Line = 0;
			Column = 0;
		}

		public int Read()
		{
			int ret =  Reader.Read();
			if (ret == '\n')
			{
				Line += 1;
				Column = 0;
			}
			else if (ret != -1)
			{
				Column += 1;
			}

			return ret;
		}

		public int Peek()
		{
			return Reader.Peek();
		}
	}
}
