/*
 * Statement kinds produced by the parser. Each subclass fixes its StatementType, and the compiler
 * switches on that value before casting to the subclass.
 */
namespace RamCompiler.SimpleForm
{
	using System.Numerics;
	
	using RamCompiler.Tokenizer;

	public enum StatementType
	{
		Simple,
		Halt,
		Label,
		Jump,
		Report
	}

	/// <summary>
	/// Zero and GreaterZero test register 0; Always branches unconditionally.
	/// </summary>
	public enum JumpCondition
	{
		Always,
		Zero,
		GreaterZero
	}

	public abstract class Statement
	{
		public StatementType StatementType { get; private set; }

		/// <summary>
		/// The internal constructors keep statement creation inside this assembly, so the type tag
		/// and subclass always match.
		/// </summary>
		internal Statement(StatementType type)
		{
			this.StatementType = type;
		}
	}

	public sealed class ReportStatement : Statement
	{
		internal ReportStatement() : base(StatementType.Report) { }
	}
	
	public sealed class HaltStatement : Statement
	{
		internal HaltStatement() : base(StatementType.Halt) { }
	}

	public sealed class JumpStatement : Statement
	{
		public readonly JumpCondition Condition;
		public readonly string Label;

		internal JumpStatement(JumpCondition mode, string label) : base(StatementType.Jump)
		{
			this.Label = label;
			this.Condition = mode;
		}
	}

	public sealed class LabelStatement : Statement
	{
		public readonly string Name;

		internal LabelStatement(string name) : base(StatementType.Label)
		{
			this.Name = name;
		}
	}
}
