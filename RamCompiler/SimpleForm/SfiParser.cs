/*
 * Turns the tokenizer's output into a flat list of statements. Parse reads every token up front
 * and walks them with the shared Index. ParseStatement removes an optional label prefix and hands
 * the rest of the line to a parser chosen by its first token. Each sub-parser checks the token it
 * starts on, advances Index past everything it consumes, including the closing EndStatement, and
 * throws InvalidOperationException on an unexpected token.
 */
namespace RamCompiler.SimpleForm
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Numerics;
	using System.IO;

	using RamCompiler.Tokenizer;

	public sealed class SfiParser
	{
		Tokenizer Tokenizer;
		Token[] Tokens;
		/// <summary>
		/// Position of the next unread token; each parse method leaves it just after what it
		/// consumed.
		/// </summary>
		int Index;

		public SfiParser(TextReader reader)
		{
			this.Tokenizer = new Tokenizer(reader);
		}

		public List<Statement> Parse()
		{
			Tokens = Tokenizer.Tokenize().ToArray();
			Index = 0;
			
			// Initial capacity only; the list grows as needed.
			var list = new List<Statement>(Tokens.Length / 3);

			while (Index < Tokens.Length)
			{
				// The tokenizer ends its stream with EndInput, so parsing stops there.
				if (Tokens[Index].TokenType == TokenType.EndInput)
				{
					break;
				}
				else
				{
					list.AddRange(ParseStatement());
				}
			}

			return list;
		}

		private Statement[] ParseStatement()
		{
			Statement label = null;
			Statement main = null;
			
			// The tokenizer emits NextLabel followed by the label's identifier; the label becomes
			// a separate LabelStatement placed before the instruction on the same line.
			if (Tokens[Index].TokenType == TokenType.NextLabel)
			{
				label = new LabelStatement(((IdentifierToken)Tokens[Index + 1]).Name);
				Index += 2;
			}
			
			switch (Tokens[Index].TokenType)
			{
				case TokenType.Halt:
					main = ParseHaltStatement();
					break;
				case TokenType.ReportStatus:
					main = ParseReportStatement();
					break;
				case TokenType.Jump:
				case TokenType.JumpZero:
				case TokenType.JumpGreaterZero:
					main = ParseJumpStatement();
					break;
				case TokenType.Read:
				case TokenType.Write:
				case TokenType.Load:
				case TokenType.Store:
				case TokenType.Add:
				case TokenType.Subtract:
				case TokenType.Multiply:
				case TokenType.Divide:
					main = ParseSimpleStatement();
					break;
				// A line holding only a label ends here, so just the label statement is returned.
				case TokenType.EndStatement:
					Index += 1;
					break;
				default:
					throw new InvalidOperationException();
			}

			// Returns zero, one or two statements, with the label first and then the instruction.
			if (main == null)
			{
				return label == null ? new Statement[0] : new Statement[] { label };
			}

			if (label == null)
			{
				return new Statement[] { main };
			}
			else
			{
				return new Statement[] { label, main };
			}
		}

		private HaltStatement ParseHaltStatement()
		{
			if (Tokens[Index].TokenType != TokenType.Halt)
			{
				throw new InvalidOperationException();
			}

			Index += 1;

			if (Tokens[Index].TokenType != TokenType.EndStatement)
			{
				throw new InvalidOperationException();
			}

			Index += 1;

			return new HaltStatement();
		}

		private ReportStatement ParseReportStatement()
		{
			if (Tokens[Index].TokenType != TokenType.ReportStatus)
			{
				throw new InvalidOperationException();
			}

			Index += 1;

			if (Tokens[Index].TokenType != TokenType.EndStatement)
			{
				throw new InvalidOperationException();
			}

			Index += 1;

			return new ReportStatement();
		}

		private JumpStatement ParseJumpStatement()
		{
			JumpCondition condition;
			switch (Tokens[Index].TokenType)
			{
				case TokenType.Jump:
					condition = JumpCondition.Always;
					break;
				case TokenType.JumpGreaterZero:
					condition = JumpCondition.GreaterZero;
					break;
				case TokenType.JumpZero:
					condition = JumpCondition.Zero;
					break;
				default:
					throw new InvalidOperationException();
			}

			Index += 1;

			if (Tokens[Index].TokenType != TokenType.Identifier)
			{
				throw new InvalidOperationException();
			}

			string label = ((IdentifierToken)Tokens[Index]).Name;
			Index += 1;

			if (Tokens[Index].TokenType != TokenType.EndStatement)
			{
				throw new InvalidOperationException();
			}

			Index += 1;

			return new JumpStatement(condition, label);
		}

		private SimpleStatement ParseSimpleStatement()
		{
			OperationType type;
			OperationMode mode;
			// READ and STORE write to a register, so the = immediate form is refused for them.
			bool immPossible = true;
			BigInteger argument;

			switch (Tokens[Index].TokenType)
			{
				case TokenType.Add:
					type = OperationType.Add;
					break;
				case TokenType.Divide:
					type = OperationType.Divide;
					break;
				case TokenType.Load:
					type = OperationType.Load;
					break;
				case TokenType.Multiply:
					type = OperationType.Multiply;
					break;
				case TokenType.Read:
					immPossible = false;
					type = OperationType.Read;
					break;
				case TokenType.Store:
					immPossible = false;
					type = OperationType.Store;
					break;
				case TokenType.Subtract:
					type = OperationType.Subtract;
					break;
				case TokenType.Write:
					type = OperationType.Write;
					break;
				default:
					throw new InvalidOperationException();
			}

			Index += 1;

			switch (Tokens[Index].TokenType)
			{
				case TokenType.ImmediateMode:
					Index += 1;
					if (immPossible == false)
					{
						throw new InvalidOperationException();
					}
					else
					{
						mode = OperationMode.Immediate;
					}
					break;
				case TokenType.IndirectMode:
					Index += 1;
					mode = OperationMode.Indirect;
					break;
				// Without a * or = marker the argument names a register directly, and no mode
				// token is consumed.
				default:
					mode = OperationMode.Register;
					break;
			}

			// Every simple instruction needs an integer argument, unlike jumps, which take an
			// identifier.
			if (Tokens[Index].TokenType != TokenType.Integer)
			{
				throw new InvalidOperationException();
			}

			argument = ((IntegerToken)Tokens[Index]).Value;

			Index += 1;

			if (Tokens[Index].TokenType != TokenType.EndStatement)
			{
				throw new InvalidOperationException();
			}

			Index += 1;

			return new SimpleStatement(type, mode, argument);
		}
	}
}
