/*
 * Tokenizes short texts and compares each token, shown by Describe as its type or its integer or
 * identifier value, with the expected sequence. It also checks that blanks before a mode marker
 * change nothing and that bad input throws.
 */
namespace RamCompiler.Tests
{
	using System.IO;
	using System.Linq;

	using RamCompiler.Tokenizer;
	using Xunit;

	public class TokenizerTests
	{
		private static Token[] Tokenize(string code)
		{
			return new Tokenizer(new StringReader(code)).Tokenize().ToArray();
		}

		private static string Describe(Token token)
		{
			var integer = token as IntegerToken;
			var identifier = token as IdentifierToken;
			return integer != null ? "Integer(" + integer.Value + ")"
				: identifier != null ? "Identifier(" + identifier.Name + ")"
				: token.TokenType.ToString();
		}

		[Fact]
		public void TokenizesLabelsCommentsModesAndBases()
		{
			// 17o is 15 in base eight and 101b is 5 in base two. Comments vanish, a lone label
			// still ends its statement, register mode has no marker token, and the unterminated
			// last line still yields EndStatement before EndInput.
			var code = "; a comment line\nstart: LOAD=17o ; comment\r\n\tADD*3\nempty:\nJGZ start\nWRITE 101b\nHALT";

			var tokens = Tokenize(code).Select(Describe);

			Assert.Equal(new[] {
				"NextLabel", "Identifier(start)", "Load", "ImmediateMode", "Integer(15)", "EndStatement",
				"Add", "IndirectMode", "Integer(3)", "EndStatement",
				"NextLabel", "Identifier(empty)", "EndStatement",
				"JumpGreaterZero", "Identifier(start)", "EndStatement",
				"Write", "Integer(5)", "EndStatement",
				"Halt", "EndStatement", "EndInput" }, tokens);
		}

		[Fact]
		public void AcceptsBlanksBeforeTheModeMarker()
		{
			Assert.Equal(new[] { "Load", "ImmediateMode", "Integer(1)", "EndStatement", "EndInput" }, Tokenize("LOAD =1").Select(Describe));
			Assert.Equal(new[] { "Store", "IndirectMode", "Integer(2)", "EndStatement", "EndInput" }, Tokenize("STORE *2").Select(Describe));

			var spaced = "READ 1\nLOAD =5\nSTORE 2\nLOAD 1\nSTORE  *2\nWRITE 5";
			// With input 7, STORE *2 writes into register 5, the value held in register 2, so
			// WRITE 5 gives 7 with or without the blanks.
			Assert.Equal(TestProgram.Run(spaced.Replace(" =", "=").Replace("  *", "*"), 7), TestProgram.Run(spaced, 7));
			Assert.Equal(new System.Numerics.BigInteger[] { 7 }, TestProgram.Run(spaced, 7));
		}

		[Theory]
		[InlineData("FOO 1")]
		[InlineData("LOAD 12b")]
		[InlineData("LOAD 12x")]
		public void RefusesUnknownOperationsAndMalformedNumbers(string code)
		{
			Assert.Throws<InvalidDataException>(() => Tokenize(code));
		}
	}
}
