/*
 * Buffers a call or constructor instruction along with an array of types that Generator hands to
 * ILGenerator.EmitCall as optional parameter types.
 */
using System;
using System.Reflection.Emit;

namespace Fossil
{
    sealed class FossilEmitCall : IFossilInstruction
    {
        internal EmitType EmitType;
        internal OpCode Code;
        internal Type[] Params;
        internal object Argument;

        internal FossilEmitCall(OpCode code, EmitType type, object argument, Type[] _params )
        {
            this.Code = code;
            this.EmitType = type;
            this.Argument = argument;
            this.Params = _params;
        }
    }
}
