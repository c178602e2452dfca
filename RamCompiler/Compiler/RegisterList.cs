/*
 * Unbounded register file of BigInteger values that grows with zeros on demand, so unwritten
 * registers read as zero.
 */
namespace RamCompiler.Compiler
{
	using System.Collections.Generic;
	using System.Numerics;

	public sealed class RegisterList
	{
		List<BigInteger> registers;
		int length;

		public RegisterList()
		{
			registers = new List<BigInteger>();
			length = 0;
		}

		public BigInteger this[int index]
		{
			get
			{
				// Reading index 5 on an empty list appends six zeros, leaving Count at 6.
				while (index >= length)
				{
					registers.Add(BigInteger.Zero);
					length += 1;
				}

				return registers[index];
			}
			set
			{
				while (index > length)
				{
					registers.Add(BigInteger.Zero);
					length += 1;
				}
				// After padding, the index is either one past the end and appended, or already
				// present and overwritten.
				if (index == length)
				{
					registers.Add(value);
					length += 1;
				}
				else
				{
					registers[index] = value;
				}
			}
		}

		public int Count
		{
			get
			{
				return length;
			}
		}
	}
}
