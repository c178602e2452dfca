/*
 * Compiles a list of parsed statements into a dynamic method that runs them against an IProgram
 * host passed as argument 0. Compile translates each statement in order into IL. While doing so it
 * keeps a name-to-label map for jumps and collects every constant it loads into a pool. Only
 * afterwards does it go back to the point recorded before the first statement and emit the setup:
 * the register list goes in local 0 and the filled constant array in local 1. Register 0 serves as
 * the accumulator that arithmetic, LOAD, STORE and both conditional jumps read or write.
 */
namespace RamCompiler.Compiler
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Reflection.Emit;

	using Fossil;
	using RamCompiler.SimpleForm;
	using System.Numerics;

	public sealed class ILCompiler
	{
		private Generator Emitter;
		/// <summary>
		/// Labels by name, created on first mention by either a label or a jump, so a jump may
		/// appear before its target.
		/// </summary>
		private Dictionary<string, Fossil.Label> Labels;
		/// <summary>
		/// Constant pool; a value's position here is its slot in the array that local 1 holds at
		/// run time.
		/// </summary>
		private List<BigInteger> Constants;
		private Statement[] Statements;

		public ILCompiler(List<Statement> statements)
		{
			this.Statements = statements.ToArray();
			this.Labels = new Dictionary<string, Fossil.Label>();
			this.Constants = new List<BigInteger>();
		}

		public Action<IProgram> Compile()
		{
			// The generated method returns nothing and takes the host as its only argument.
			var method = new DynamicMethod("CompiledProgram", null, new Type[] { typeof(IProgram) });
			Emitter = new Generator(method.GetILGenerator());
			
			var seekPoint = Emitter.SetSeekPoint();
			
			foreach (var stat in Statements)
			{
				TranslateStatement(stat);
			}
			// Ends the method for programs that run past their last statement without a HALT.
			Emitter.Return();
			
			// Setup goes at the seek point rather than first because the constant pool is only
			// complete once every statement is translated. AllocateRegisters must run before
			// TranslateConstantPool so their locals get indices 0 and 1, which the rest of the
			// class loads by number.
			Emitter.Seek(seekPoint);
			
			AllocateRegisters();

			TranslateConstantPool();
			
			Emitter.Generate();

			return (Action<IProgram>)method.CreateDelegate(typeof(Action<IProgram>));
		}
			
		private void TranslateStatement(Statement stat)
		{
			switch (stat.StatementType)
			{
				case StatementType.Halt:
					TranslateHaltStatement((HaltStatement)stat);
					break;
				case StatementType.Label:
					TranslateLabelStatement((LabelStatement)stat);
					break;
				case StatementType.Jump:
					TranslateJumpStatement((JumpStatement)stat);
					break;
				case StatementType.Simple:
					TranslateSimpleStatement((SimpleStatement)stat);
					break;
				case StatementType.Report:
					TranslateReportStatement((ReportStatement)stat);
					break;
			}
		}

		private void TranslateLabelStatement(LabelStatement statement)
		{
			string labelName = statement.Name;
			if (!Labels.ContainsKey(labelName)) {
				Labels.Add(labelName, Emitter.DefineLabel());
			}

			// Marking a label that an earlier jump already created binds that forward branch to
			// this spot.
			Emitter.MarkLabel(Labels[labelName]);
		}

		private void TranslateHaltStatement(HaltStatement statement)
		{
			// Returning here ends the program, so statements after it only run if a jump reaches
			// them.
			Emitter.Return();
		}

		private void TranslateReportStatement(ReportStatement statement)
		{
			Emitter.LoadArgument(0);
			// Passes the live register list object, so the host sees the current register values.
			Emitter.LoadLocal(0);
			Emitter.CallVirtual(typeof(IProgram).GetMethod("ReportRegisters"));
		}

		private void TranslateJumpStatement(JumpStatement statement)
		{
			if (!Labels.ContainsKey(statement.Label))
			{
				Labels.Add(statement.Label, Emitter.DefineLabel());
			}

			switch (statement.Condition)
			{
				case JumpCondition.Always:
					Emitter.Branch(Labels[statement.Label]);
					break;
				case JumpCondition.GreaterZero:
					// Both conditions compare register 0 with a zero taken from the constant pool.
					LoadRegister(0);
					LoadConstant(BigInteger.Zero);
					Emitter.BranchIfGreater(typeof(BigInteger), typeof(BigInteger), Labels[statement.Label]);
					break;
				case JumpCondition.Zero:
					LoadRegister(0);
					LoadConstant(BigInteger.Zero);
					Emitter.BranchIfEqual(typeof(BigInteger), typeof(BigInteger), Labels[statement.Label]);
					break;
			}
		}

		private void TranslateSimpleStatement(SimpleStatement statement)
		{
			switch (statement.Operation)
			{
				case OperationType.Add:
				case OperationType.Subtract:
				case OperationType.Multiply:
				case OperationType.Divide:
					TranslateMathSimpleStatement(statement);
					break;
				case OperationType.Read:
				case OperationType.Write:
					TranslateIOSimpleStatement(statement);
					break;
				case OperationType.Load:
				case OperationType.Store:
					TranslateMemorySimpleStatement(statement);
					break;

				default:
					break;
			}
		}

		private void TranslateMathSimpleStatement(SimpleStatement statement)
		{
			string method;
			// Emits r0 = r0 op operand. For ADD =5 with r0 = 3, register 0 becomes 8; for ADD *2
			// with r2 = 7, the operand is the value of r7.
			StoreRegister(0, () =>
			{
				LoadRegister(0);
				switch (statement.Mode)
				{
					case OperationMode.Immediate:
						LoadConstant(statement.Argument);
						break;
					case OperationMode.Indirect:
						Action addr = () =>
						{
							LoadRegister((int)statement.Argument);
							// The register's BigInteger value is converted to int so it can serve
							// as a register index.
							Emitter.Cast(typeof(BigInteger), typeof(int));
						};
						LoadRegister(addr);
						break;
					case OperationMode.Register:
						LoadRegister((int)statement.Argument);
						break;
				}

				switch (statement.Operation)
				{
					case OperationType.Add:
						method = "op_Addition";
						break;
					case OperationType.Subtract:
						method = "op_Subtraction";
						break;
					case OperationType.Divide:
						method = "op_Division";
						break;
					case OperationType.Multiply:
						method = "op_Multiply";
						break;
					default:
						throw new InvalidOperationException();
				}

				// Both operands are already on the stack, so the chosen BigInteger operator method
				// consumes them and leaves the result for the store.
				Emitter.Call(typeof(BigInteger).GetMethod(method, new Type[] { typeof(BigInteger), typeof(BigInteger) }));
			});
		}

		private void TranslateMemorySimpleStatement(SimpleStatement statement)
		{
			if (statement.Operation == OperationType.Store)
			{
				// STORE n copies register 0 into register n; STORE *n copies it into the register
				// whose index is held in register n.
				switch (statement.Mode)
				{
					case OperationMode.Immediate:
						break;
					case OperationMode.Register:
						{
							int target = (int)statement.Argument;

							Action val = () =>
							{
								LoadRegister(0);
							};

							StoreRegister(target, val);
							break;
						}
					case OperationMode.Indirect:
						{
							Action idx = () =>
							{
								LoadRegister((int)statement.Argument);
								Emitter.Cast(typeof(BigInteger), typeof(int));
							};

							Action val = () =>
							{
								LoadRegister(0);
							};

							StoreRegister(idx, val);
							break;
						}
				}
			}
			else if (statement.Operation == OperationType.Load)
			{
				// LOAD =v puts v into register 0, LOAD n puts the value of register n there, and
				// LOAD *n the value of the register indexed by register n.
				switch (statement.Mode)
				{
					case OperationMode.Immediate:
						{
							const int target = 0;

							Action load = () =>
							{
								LoadConstant(statement.Argument);
							};
							StoreRegister(target, load);
							break;
						}
					case OperationMode.Indirect:
						{
							const int target = 0;

							Action load = () =>
							{
								Action idx = () =>
								{
									LoadRegister((int)statement.Argument);
									Emitter.Cast(typeof(BigInteger), typeof(int));
								};
								LoadRegister(idx);
							};

							StoreRegister(target, load);
							break;
						}
					case OperationMode.Register:
						{
							const int target = 0;
							Action load = () =>
							{
								LoadRegister((int)statement.Argument);
							};

							StoreRegister(target, load);
							break;
						}
				}
			}
			else
			{
				throw new InvalidOperationException();
			}
		}

		private void TranslateIOSimpleStatement(SimpleStatement statement)
		{
			if (statement.Operation == OperationType.Read)
			{
				// READ n stores the host's Read result into register n; READ *n stores it into the
				// register indexed by register n.
				switch (statement.Mode)
				{
					case OperationMode.Immediate:
						break;
					case OperationMode.Indirect:
						{
							Action idx = () =>
							{
								LoadRegister((int)statement.Argument);
								Emitter.Cast(typeof(BigInteger), typeof(int));
							};
							Action val = () =>
							{
								Emitter.LoadArgument(0);
								Emitter.CallVirtual(typeof(IProgram).GetMethod("Read"));
							};

							StoreRegister(idx, val);
							break;
						}
					case OperationMode.Register:
						{
							int idx = (int)statement.Argument;
							Action val = () =>
							{
								Emitter.LoadArgument(0);
								Emitter.CallVirtual(typeof(IProgram).GetMethod("Read"));
							};

							StoreRegister(idx, val);
							break;
						}
				}
			}
			else if (statement.Operation == OperationType.Write)
			{
				// The host is pushed before the value so the virtual call receives them as
				// instance and argument.
				Emitter.LoadArgument(0);
				switch (statement.Mode)
				{
					case OperationMode.Immediate:
						LoadConstant(statement.Argument);
						break;
					case OperationMode.Indirect:
						Action idx = () =>
						{
							LoadRegister((int)statement.Argument);
							Emitter.Cast(typeof(BigInteger), typeof(int));
						};
						LoadRegister(idx);
						break;
					case OperationMode.Register:
						LoadRegister((int)statement.Argument);
						break;
				}

				Emitter.CallVirtual(typeof(IProgram).GetMethod("Write"));
			}
			else
			{
				throw new InvalidOperationException();
			}
		}

		private void LoadConstant(BigInteger constant)
		{
			// Equal values share one slot: loading 5, 0 and 5 yields indices 0, 1 and 0.
			int index = Constants.IndexOf(constant);
			if (index == -1)
			{
				index = Constants.Count;
				Constants.Add(constant);
			}

			// Pushes the pool array, then the index, then reads that element.
			Emitter.LoadLocal(1);
			Emitter.LoadConstant(index);
			Emitter.LoadElement(typeof(BigInteger));
		}

		private void TranslateConstantPool()
		{
			// IL has no literal form for BigInteger, so each constant is embedded as its decimal
			// string and parsed back into its slot when the method starts.
			Emitter.DeclareLocal(typeof(BigInteger[]));
			Emitter.NewArray(Constants.Count, typeof(BigInteger));
			Emitter.StoreLocal(1);

			for (int i = 0; i < Constants.Count; i += 1)
			{
				Emitter.LoadLocal(1);
				Emitter.LoadElementAddress(i, typeof(BigInteger));
				Emitter.LoadConstant(Constants[i].ToString());
				Emitter.Call(typeof(BigInteger).GetMethod("Parse", new Type[] { typeof(string) }));
				Emitter.StoreObject(typeof(BigInteger));
			}
		}

		private void AllocateRegisters()
		{
			// A fresh register list for each run, held in local 0 for every register access.
			Emitter.DeclareLocal(typeof(RegisterList));
			Emitter.Construct(typeof(RegisterList).GetConstructor(Type.EmptyTypes));
			Emitter.StoreLocal(0);
		}

		private void LoadRegister(Action indexPlacer)
		{
			// The indexer getter needs the list and then an int index on the stack; indexPlacer
			// must emit code that leaves exactly that int.
			Emitter.LoadLocal(0);
			indexPlacer.Invoke();
			Emitter.Call(typeof(RegisterList).GetMethod("get_Item", new Type[] { typeof(int) }));
		}

		private void LoadRegister(int index)
		{
			LoadRegister(() =>
			{
				Emitter.LoadConstant(index);
			});
		}

		/// <summary>
		/// The setter's stack order is list, index, value, so the index code must be emitted before
		/// the value code.
		/// </summary>
		private void StoreRegister(Action indexPlacer, Action valuePlacer)
		{
			Emitter.LoadLocal(0);
			indexPlacer.Invoke();
			valuePlacer();
			Emitter.Call(typeof(RegisterList).GetMethod("set_Item", new Type[] { typeof(int), typeof(BigInteger) }));
		}

		private void StoreRegister(int index, Action valuePlacer)
		{
			StoreRegister(() =>
			{
				Emitter.LoadConstant(index);
			}, valuePlacer);
		}
	}
}
