/*
 * Host callbacks the compiled program uses for REPORT, WRITE and READ.
 */
namespace RamCompiler.Compiler
{
	using System.Numerics;

	public interface IProgram
	{
		void ReportRegisters(RegisterList list);
		void Write(BigInteger integer);
		BigInteger Read();
	}
}
