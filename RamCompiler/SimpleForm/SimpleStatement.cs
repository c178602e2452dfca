/*
 * Data for the arithmetic, LOAD/STORE and READ/WRITE instructions.
 */
namespace RamCompiler.SimpleForm
{
	using System.Numerics;

	public enum OperationType
	{
		Load,
		Store,
		Read,
		Write,
		Add,
		Subtract,
		Multiply,
		Divide
	}

	public enum OperationMode
	{
		Register,
		Immediate,
		Indirect
	}
	
	public sealed class SimpleStatement : Statement
	{
		public readonly OperationType Operation;
		public readonly OperationMode Mode;
		/// <summary>
		/// A literal value for Immediate, a register index for Register, and the index of the
		/// register holding the target index for Indirect.
		/// </summary>
		public readonly BigInteger Argument;

		internal SimpleStatement(OperationType type, OperationMode mode, BigInteger arg) : base(StatementType.Simple)
		{
			this.Operation = type;
			this.Mode = mode;
			this.Argument = arg;
		}
	}
}
