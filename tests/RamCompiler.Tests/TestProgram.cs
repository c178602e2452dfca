/*
 * Serves as the IProgram for compiled test programs: Read dequeues the input given to the
 * constructor, Write appends to Output and each REPORT adds a register array to Reports. Run ties
 * parsing, compiling and running together.
 */
namespace RamCompiler.Tests
{
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Numerics;

	using RamCompiler.Compiler;
	using RamCompiler.SimpleForm;

	/// <summary>
	/// The tests' own IProgram: reads from a queue, keeps what is written and a copy of each report
	/// </summary>
	sealed class TestProgram : IProgram
	{
		public readonly Queue<BigInteger> Input;
		public readonly List<BigInteger> Output = new List<BigInteger>();
		public readonly List<BigInteger[]> Reports = new List<BigInteger[]>();

		public TestProgram(params int[] input)
		{
			this.Input = new Queue<BigInteger>(input.Select(i => new BigInteger(i)));
		}

		public static List<BigInteger> Run(string code, params int[] input)
		{
			var program = new TestProgram(input);
			Compile(code)(program);
			return program.Output;
		}

		public static System.Action<IProgram> Compile(string code)
		{
			var statements = new SfiParser(new StringReader(code)).Parse();
			return new ILCompiler(statements).Compile();
		}

		public void ReportRegisters(RegisterList list)
		{
			// Copies registers 0 to Count-1 into a new array for each report.
			this.Reports.Add(Enumerable.Range(0, list.Count).Select(i => list[i]).ToArray());
		}

		public void Write(BigInteger integer)
		{
			this.Output.Add(integer);
		}

		public BigInteger Read()
		{
			// Queue.Dequeue throws InvalidOperationException once a program reads more values than
			// it was given.
			return this.Input.Dequeue();
		}
	}
}
