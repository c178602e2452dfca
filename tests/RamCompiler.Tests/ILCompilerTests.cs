/*
 * Runs small register-machine programs end to end through TestProgram, checking what they write
 * and report. Other tests drive Generator directly to check long local indices and casts through
 * implicit operators. With Generator, instructions are emitted first, and Generate is called
 * before the type or delegate is created.
 */
namespace RamCompiler.Tests
{
	using System;
	using System.Numerics;
	using System.Reflection;
	using System.Reflection.Emit;

	using Fossil;
	using Xunit;

	public class ILCompilerTests
	{
		/// <summary>
		/// Register 1 is the counter read from input and register 2 the product; JZ leaves the loop
		/// once the counter, loaded into the accumulator, is zero.
		/// </summary>
		public const string Factorial =
			"; factorial of the number read\n" +
			"        READ 1\n" +
			"        LOAD =1\n" +
			"        STORE 2\n" +
			"loop:   LOAD 1\n" +
			"        JZ done\n" +
			"        MULT 2\n" +
			"        STORE 2\n" +
			"        LOAD 1\n" +
			"        SUB =1\n" +
			"        STORE 1\n" +
			"        JUMP loop\n" +
			"done:   WRITE 2\n" +
			"        REPORT\n" +
			"        HALT\n";

		[Fact]
		public void RunsTheFactorialProgram()
		{
			var program = new TestProgram(5);

			TestProgram.Compile(Factorial)(program);

			Assert.Equal(new BigInteger[] { 120 }, program.Output);
			// For input 5 the product runs 5, 20, 60, 120, and REPORT captures accumulator 0,
			// counter 0 and product 120.
			Assert.Equal(new BigInteger[] { 0, 0, 120 }, Assert.Single(program.Reports));
		}

		[Fact]
		public void IndirectOperandsUseTheRegisterAnotherOneNames()
		{
			// With input 6, register 1 holds 4, so READ*1 fills register 4 and ADD*1 doubles it to
			// 12. DIV=4 then leaves 3 in register 0, the accumulator, and the unset register 9
			// reads as 0.
			var code = "LOAD=4\nSTORE 1\nREAD*1\nLOAD*1\nADD*1\nSTORE*1\nWRITE*1\nWRITE 4\nDIV=4\nWRITE 0\nWRITE 9";

			Assert.Equal(new BigInteger[] { 12, 12, 3, 0 }, TestProgram.Run(code, 6));
		}

		[Fact]
		public void JumpToAnUndefinedLabelFailsAtCompile()
		{
			Assert.Throws<ArgumentException>(() => TestProgram.Compile("READ 1\nJZ nowhere\nHALT"));
		}

		[Theory]
		[InlineData("JZ", 5)]
		[InlineData("JZ", 0)]
		[InlineData("JGZ", 5)]
		[InlineData("JUMP", 5)]
		public void JumpToTheNextLineRuns(string jump, int input)
		{
			var code = "READ 1\nLOAD 1\n" + jump + " next\nnext: WRITE 1\nHALT";

			Assert.Equal(new BigInteger[] { input }, TestProgram.Run(code, input));
		}

		[Theory]
		[InlineData(3, 3)]
		[InlineData(0, 0)]
		public void SkipsUnreachableCodeAndJoinsStackedLabels(int input, int written)
		{
			// Input 3 jumps to the two stacked labels on WRITE 1; input 0 writes 0 and jumps past
			// WRITE=99, and WRITE=98 after HALT never runs.
			var code = "READ 1\nLOAD 1\nJGZ positive\nWRITE=0\nJUMP end\nWRITE=99\npositive:\nshow:\nWRITE 1\nend: HALT\nWRITE=98";

			Assert.Equal(new BigInteger[] { written }, TestProgram.Run(code, input));
		}

		[Fact]
		public void LoadsAndStoresALocalPastIndex255WithATwoByteIndex()
		{
			var type = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("Locals"), AssemblyBuilderAccess.Run)
				.DefineDynamicModule("Locals").DefineType("Locals");
			var generator = new Generator(type.DefineMethod("Run", MethodAttributes.Public | MethodAttributes.Static, typeof(int), Type.EmptyTypes).GetILGenerator());
			for (int i = 0; i < 300; i += 1)
			{
				// 300 locals push index 299 past what a one-byte index can hold.
				generator.DeclareLocal(typeof(int));
			}
			generator.LoadConstant(42);
			generator.StoreLocal(299);
			generator.LoadLocal(299);
			generator.Return();
			generator.Generate();
			var method = type.CreateType().GetMethod("Run");

			Assert.Equal(new byte[] { 0x1F, 42, 0xFE, 0x0E, 0x2B, 0x01, 0xFE, 0x0C, 0x2B, 0x01, 0x2A }, method.GetMethodBody().GetILAsByteArray());
			Assert.Equal(42, method.Invoke(null, null));
		}

		[Fact]
		public void CastsThroughAnImplicitOperatorOnEitherType()
		{
			Assert.Equal(7m, Cast<int, decimal>(7));
			Assert.Equal(3, Cast<Memory<int>, ReadOnlyMemory<int>>(new int[3]).Length);
		}

		private static TTo Cast<TFrom, TTo>(TFrom value)
		{
			var method = new DynamicMethod("Cast", typeof(TTo), new[] { typeof(TFrom) });
			var generator = new Generator(method.GetILGenerator());
			generator.LoadArgument(0);
			generator.Cast(typeof(TFrom), typeof(TTo));
			generator.Return();
			generator.Generate();

			return ((Func<TFrom, TTo>)method.CreateDelegate(typeof(Func<TFrom, TTo>)))(value);
		}
	}
}
