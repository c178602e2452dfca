/*
 * Holds one buffered IL instruction: an opcode plus an optional boxed operand, with EmitType
 * naming which ILGenerator.Emit overload the operand needs. The operand-free constructor sets Void
 * and a null argument.
 */
using System;
using System.Reflection.Emit;

namespace Fossil
{
    enum EmitType { Void, Byte, UShort, UInt, ULong, SByte, Short, Int, Long, String, Double, Float, Type, Label, MethodInfo, ConstructorInfo };

    sealed class FossilEmit : IFossilInstruction
    {
        internal EmitType EmitType;
        internal OpCode Code;
        internal Object Argument;

        internal FossilEmit(OpCode code)
        {
            this.Code = code;
            this.EmitType = EmitType.Void;
            this.Argument = null;
        }

        internal FossilEmit(OpCode code, EmitType type, Object argument)
        {
            this.Code = code;
            this.EmitType = type;
            this.Argument = argument;
        }
    }
}
