/*
 * Parses short programs with SfiParser and checks the resulting statements' kinds, jump
 * conditions, label names and simple operations, and that an immediate operand on READ or STORE is
 * refused.
 */
namespace RamCompiler.Tests
{
	using System;
	using System.IO;
	using System.Linq;

	using RamCompiler.SimpleForm;
	using Xunit;

	public class SfiParserTests
	{
		[Fact]
		public void ParsesLabelsJumpsAndSimpleStatements()
		{
			var code = "top: READ 1\nJUMP top\nJZ top\nJGZ top\nADD=4\nWRITE*1\nSUB 2\nREPORT\nHALT";

			var statements = new SfiParser(new StringReader(code)).Parse();

			// The leading label becomes its own statement, so nine lines give ten statements, and
			// REPORT and HALT get their own kinds rather than Simple.
			Assert.Equal(new[] {
				StatementType.Label, StatementType.Simple, StatementType.Jump, StatementType.Jump, StatementType.Jump,
				StatementType.Simple, StatementType.Simple, StatementType.Simple, StatementType.Report, StatementType.Halt },
				statements.ConvertAll(s => s.StatementType));
			Assert.Equal("top", ((LabelStatement)statements[0]).Name);
			Assert.Equal(new[] { JumpCondition.Always, JumpCondition.Zero, JumpCondition.GreaterZero },
				new[] { 2, 3, 4 }.Select(i => ((JumpStatement)statements[i]).Condition));
			Assert.Equal("top", ((JumpStatement)statements[3]).Label);
			AssertSimple(statements[1], OperationType.Read, OperationMode.Register, 1);
			AssertSimple(statements[5], OperationType.Add, OperationMode.Immediate, 4);
			AssertSimple(statements[6], OperationType.Write, OperationMode.Indirect, 1);
			AssertSimple(statements[7], OperationType.Subtract, OperationMode.Register, 2);
		}

		/// <summary>
		/// Casts to SimpleStatement, so a statement of another kind fails the test with an
		/// InvalidCastException.
		/// </summary>
		private static void AssertSimple(Statement statement, OperationType operation, OperationMode mode, int argument)
		{
			var simple = (SimpleStatement)statement;
			Assert.Equal(operation, simple.Operation);
			Assert.Equal(mode, simple.Mode);
			Assert.Equal(argument, (int)simple.Argument);
		}

		[Theory]
		[InlineData("READ=1")]
		[InlineData("STORE=1")]
		public void RefusesAnImmediateOperandOnReadOrStore(string code)
		{
			// The exact type InvalidOperationException is expected, which sets this apart from the
			// InvalidDataException raised for text the tokenizer rejects.
			Assert.Throws<InvalidOperationException>(() => new SfiParser(new StringReader(code)).Parse());
		}
	}
}
