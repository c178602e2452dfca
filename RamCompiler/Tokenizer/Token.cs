/*
 * Token kinds, plus the token classes that carry a value, passed from the tokenizer to the parser.
 */
namespace RamCompiler.Tokenizer
{
	using System;
	using System.Numerics;

	public enum TokenType
	{
		Identifier,
		Integer,
		NextLabel,
		EndStatement,
		ImmediateMode,
		IndirectMode,
		EndInput,
		Read, Write, Load, Store, Add, Subtract, Multiply, Divide,
		Jump, JumpZero, JumpGreaterZero, Halt, ReportStatus
	}

	public class Token
	{
		public TokenType TokenType { get; private set; }

		public Token(TokenType type)
		{
			this.TokenType = type;
		}

		/// <summary>
		/// Lets a bare TokenType be passed where a Token is expected. Integer and Identifier are
		/// refused because they need a value, which IntegerToken and IdentifierToken carry.
		/// </summary>
		public static implicit operator Token(TokenType type)
		{
			if (type == TokenType.Integer || type == TokenType.Identifier)
			{
				throw new InvalidCastException("Cannot convert this tokenType");
			}

			return new Token(type);
		}

		public static explicit operator TokenType(Token token)
		{
			return token.TokenType;
		}
	}

	public sealed class IntegerToken : Token
	{
		/// <summary>
		/// Holds the number after its base suffix has been applied.
		/// </summary>
		public readonly BigInteger Value;

		internal IntegerToken(BigInteger value) : base(TokenType.Integer)
		{
			this.Value = value;
		}
	}

	public sealed class IdentifierToken : Token
	{
		public readonly string Name;

		internal IdentifierToken(string ident) : base(TokenType.Identifier)
		{
			this.Name = ident;
		}
	}
}
