/*
 * Records IL instructions into an in-memory list instead of writing them straight to an
 * ILGenerator, so code can be inserted at earlier positions and simplified before it is emitted.
 * Each public helper picks an opcode, often the shortest encoding, and inserts a FossilEmit,
 * FossilEmitCall, FossilMarkLabel or SeekPoint at a cursor that then advances; SetSeekPoint and
 * Seek move that cursor back to a saved position. DeclareLocal alone goes to the wrapped generator
 * at once. Generate comes last: it strips seek points, repeats label merging, unreachable-code
 * removal and no-op removal until the list stops shrinking, then replays the result on the
 * ILGenerator.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Reflection;
using System.Linq;

namespace Fossil
{
    public class Generator
    {
        /// <summary>
        /// The wrapped generator; only DeclareLocal and Generate_Emit write to it.
        /// </summary>
        private ILGenerator generator;
        /// <summary>
        /// Buffered instruction stream in program order; nothing in it reaches the generator until
        /// Generate runs.
        /// </summary>
        private List<IFossilInstruction> instructions;
        /// <summary>
        /// Insertion cursor into instructions. Every emit inserts here and advances it by one, so
        /// while Seek is never used it equals the list length and emits simply append.
        /// </summary>
        private int index;

        #region Generator API

        public Generator(ILGenerator generator)
        {
            this.generator = generator;
            this.index = 0;
            this.instructions = new List<IFossilInstruction>();
        }

        /// <summary>
        /// Declared immediately rather than buffered, so ILGenerator numbers locals in call order
        /// no matter where the cursor is; those numbers are what LoadLocal and StoreLocal take.
        /// </summary>
        public void DeclareLocal(Type type)
        {
            generator.DeclareLocal(type);
        }

        #region Branching

        /// <summary>
        /// For a primitive t1 the two stacked values are compared by blt. Otherwise t1's public
        /// static op_LessThan(t1, t2) is called, leaving a bool that brtrue consumes. Only t1 is
        /// checked for being primitive and searched for the operator.
        /// </summary>
        public void BranchIfLess(Type t1, Type t2, Label label)
        {
            if (t1.IsPrimitive)
                EmitInternal(OpCodes.Blt, label);
            else
            {
                var method = t1.GetMethod("op_LessThan",new Type[] { t1, t2});
                EmitInternal(OpCodes.Call, method);
                EmitInternal(OpCodes.Brtrue, label);
            }
        }

        /// <summary>
        /// Skips the operator lookup and emits blt on whatever two values are stacked.
        /// </summary>
        public void BranchIfLess(Label label)
        {
            EmitInternal(OpCodes.Blt, label);
        }

        /// <summary>
        /// Same scheme as BranchIfLess, using bgt or op_GreaterThan.
        /// </summary>
        public void BranchIfGreater(Type t1, Type t2, Label label)
        {
            if (t1.IsPrimitive)
                EmitInternal(OpCodes.Bgt, label);
            else
            {
                var method = t1.GetMethod("op_GreaterThan", new Type[] { t1, t2 });
                EmitInternal(OpCodes.Call, method);
                EmitInternal(OpCodes.Brtrue, label);
            }
        }

        public void BranchIfGreater(Label label)
        {
            EmitInternal(OpCodes.Bgt, label);
        }

        /// <summary>
        /// Pops the two parameters off the stack, and if t1 = t2, branch to label
        /// </summary>
        public void BranchIfEqual(Type t1, Type t2, Label label)
        {
            // Same scheme as BranchIfLess, using beq or op_Equality; for non-primitives equality
            // is whatever the operator defines.
            if (t1.IsPrimitive)
                EmitInternal(OpCodes.Beq, label);
            else
            {
                var method = t1.GetMethod("op_Equality", new Type[] { t1, t2 });
                EmitInternal(OpCodes.Call, method);
                EmitInternal(OpCodes.Brtrue, label);
            }
        }

        public void BranchIfEqual( Label label)
        {
            EmitInternal(OpCodes.Beq, label);
        }

        /// <summary>
        /// Same scheme as BranchIfLess, using ble or op_LessThanOrEqual.
        /// </summary>
        public void BranchIfLessEqual(Type t1, Type t2, Label label)
        {
            if (t1.IsPrimitive)
                EmitInternal(OpCodes.Ble, label);
            else
            {
                var method = t1.GetMethod("op_LessThanOrEqual", new Type[] { t1, t2 });
                EmitInternal(OpCodes.Call, method);
                EmitInternal(OpCodes.Brtrue, label);
            }
        }

        public void BranchIfLessEqual( Label label)
        {
            EmitInternal(OpCodes.Ble, label);
        }

        /// <summary>
        /// Same scheme as BranchIfLess, using bge or op_GreaterThanOrEqual.
        /// </summary>
        public void BranchIfGreaterEqual(Type t1, Type t2, Label label)
        {
            if (t1.IsPrimitive)
                EmitInternal(OpCodes.Bge, label);
            else
            {
                var method = t1.GetMethod("op_GreaterThanOrEqual", new Type[] { t1, t2 });
                EmitInternal(OpCodes.Call, method);
                EmitInternal(OpCodes.Brtrue, label);
            }
        }

        public void BranchIfGreaterEqual( Label label)
        {
            EmitInternal(OpCodes.Bge, label);
        }

        /// <summary>
        /// Expects the boolean on the stack
        /// </summary>
        public void BranchIfTrue( Label label)
        {
            EmitInternal(OpCodes.Brtrue, label);
        }

        /// <summary>
        /// Expects the boolean on the stack
        /// </summary>
        public void BranchIfFalse( Label label)
        {
            EmitInternal(OpCodes.Brfalse, label);
        }

        /// <summary>
        /// Unconditional branch
        /// </summary>

        public void Branch(Label label)
        {
            // br also ends a reachable run: Generate drops whatever follows it up to the next
            // label mark, and drops the br itself when that mark is its own target.
            EmitInternal(OpCodes.Br, label);
        }

        #endregion

        public void Return()
        {
            // Generate_RemoveSimpleUnreachable treats ret as a terminator and discards items after
            // it until the next label mark.
            EmitInternal(OpCodes.Ret);
        }

        #region Load

        /// <summary>
        /// Loads a local onto the stack
        /// </summary>
        /// <param name="index">index of local</param>
        public void LoadLocal(int index)
        {
            // Indices above 65535 cannot fit the two-byte operand of ldloc, and negative ones are
            // meaningless.
            if ((index < 0) || (index > ushort.MaxValue))
                throw new InvalidOperationException();

            // Picks the shortest form: 0 to 3 have operand-free opcodes, 4 to 255 use ldloc.s with
            // a byte, larger ones ldloc with a ushort. Index 7 gives ldloc.s 7 and index 300 gives
            // ldloc 300.
            if (index == 0)
                EmitInternal(OpCodes.Ldloc_0);
            else if (index == 1)
                EmitInternal(OpCodes.Ldloc_1);
            else if (index == 2)
                EmitInternal(OpCodes.Ldloc_2);
            else if (index == 3)
                EmitInternal(OpCodes.Ldloc_3);
            else if (index < 256)
                EmitInternal(OpCodes.Ldloc_S, (byte)index);
            else
                EmitInternal(OpCodes.Ldloc, (ushort)index);
        }

        /// <summary>
        /// Loads a constant to the stack
        /// </summary>
        /// <param name="constant">constant value</param>
        public void LoadConstant(int constant)
        {
            // Shortest encoding: -1 to 8 have operand-free opcodes, -128 to 127 use ldc.i4.s with
            // an sbyte, anything else ldc.i4 with four bytes. So 100 gives ldc.i4.s 100 and 200
            // gives ldc.i4 200.
            if (constant == -1)
                EmitInternal(OpCodes.Ldc_I4_M1);
            else if (constant == 0)
                EmitInternal(OpCodes.Ldc_I4_0);
            else if (constant == 1)
                EmitInternal(OpCodes.Ldc_I4_1);
            else if (constant == 2)
                EmitInternal(OpCodes.Ldc_I4_2);
            else if (constant == 3)
                EmitInternal(OpCodes.Ldc_I4_3);
            else if (constant == 4)
                EmitInternal(OpCodes.Ldc_I4_4);
            else if (constant == 5)
                EmitInternal(OpCodes.Ldc_I4_5);
            else if (constant == 6)
                EmitInternal(OpCodes.Ldc_I4_6);
            else if (constant == 7)
                EmitInternal(OpCodes.Ldc_I4_7);
            else if (constant == 8)
                EmitInternal(OpCodes.Ldc_I4_8);
            else if (constant < 128 && constant >= -128)
                EmitInternal(OpCodes.Ldc_I4_S, (sbyte)constant);
            else
                EmitInternal(OpCodes.Ldc_I4, constant);
        }

        public void LoadConstant(String constant)
        {
            // Stored with the String tag and replayed through Emit(OpCode, string), which pushes
            // the string reference.
            EmitInternal(OpCodes.Ldstr, constant);
        }
       
        /// <summary>
        /// Loads the argument index onto the stack
        /// </summary>
        /// <param name="index">index of the argument</param>
        public void LoadArgument(int index)
        {
            // Same range check and shortest-form selection as LoadLocal, using the ldarg family.
            if ((index < 0) || (index > ushort.MaxValue))
                throw new InvalidOperationException();

            if (index == 0)
                EmitInternal(OpCodes.Ldarg_0);
            else if (index == 1)
                EmitInternal(OpCodes.Ldarg_1);
            else if (index == 2)
                EmitInternal(OpCodes.Ldarg_2);
            else if (index == 3)
                EmitInternal(OpCodes.Ldarg_3);
            else if (index < 256)
                EmitInternal(OpCodes.Ldarg_S, (byte)index);
            else
                EmitInternal(OpCodes.Ldarg, (ushort)index);
        }

        /// <summary>
        /// Loads an element onto the stack
        /// </summary>
        /// <returns>the type on the stack, which is int for small integer elements</returns>
        public Type LoadElement(Type type)
        {
            // Maps each listed element type to its typed ldelem opcode; the array reference and
            // the index must already be on the stack.
            if (type == typeof(sbyte))
                EmitInternal(OpCodes.Ldelem_I1);
            else if (type == typeof(short))
                EmitInternal(OpCodes.Ldelem_I2);
            else if (type == typeof(int))
                EmitInternal(OpCodes.Ldelem_I4);
            else if (type == typeof(long))
                EmitInternal(OpCodes.Ldelem_I8);
            else if (type == typeof(byte))
                EmitInternal(OpCodes.Ldelem_U1);
            else if (type == typeof(ushort))
                EmitInternal(OpCodes.Ldelem_U2);
            else if (type == typeof(float))
                EmitInternal(OpCodes.Ldelem_R4);
            else if (type == typeof(double))
                EmitInternal(OpCodes.Ldelem_R8);
            else if (type == typeof(object))
                EmitInternal(OpCodes.Ldelem_Ref);
            else
            {
                // Any other type, such as uint, char, bool, a struct or a class other than object,
                // uses the token form, and its type is reported unchanged.
                EmitInternal(OpCodes.Ldelem, type);
                return type;
            }

            // The evaluation stack holds these small integer types as int32, so the returned type
            // tells the caller what is actually pushed; long, float, double and object come back
            // as they are.
            if (type == typeof(sbyte) ||
                type == typeof(short) ||
                type == typeof(int) ||
                type == typeof(byte) ||
                type == typeof(ushort))
                return typeof(int);

            return type;
        }

        /// <summary>
        /// Loads an element onto the stack
        /// </summary>
        public void LoadElementExact(Type type)
        {
            // Unlike LoadElement, only int, long, float, double and object get a dedicated opcode;
            // every other type, small integers included, uses ldelem with a type token, and
            // nothing is returned.
            if (type == typeof(int))
                EmitInternal(OpCodes.Ldelem_I4);
            else if (type == typeof(long))
                EmitInternal(OpCodes.Ldelem_I8);
            else if (type == typeof(float))
                EmitInternal(OpCodes.Ldelem_R4);
            else if (type == typeof(double))
                EmitInternal(OpCodes.Ldelem_R8);
            else if (type == typeof(object))
                EmitInternal(OpCodes.Ldelem_Ref);
            else
                EmitInternal(OpCodes.Ldelem, type);
        }

        /// <summary>
        /// Loads the index as a constant, and returns a memory pointer
        /// </summary>
        public void LoadElementAddress(int index, Type type)
        {
            // The array reference must already be stacked; the constant pushed here becomes the
            // index that ldelema pops.
            LoadConstant(index);
            LoadElementAddress(type);
        }

        /// <summary>
        /// Takes an index off the stack, and returns a memory pointer
        /// </summary>
        public void LoadElementAddress(Type type)
        {
           // Pops the array and the index and pushes a managed pointer to that element, which
           // StoreObject can then write through.
           EmitInternal(OpCodes.Ldelema, type);
        }

        #endregion

        #region Store

        /// <summary>
        /// Stores an element from the stack to local
        /// </summary>
        /// <param name="index">destination index</param>
        public void StoreLocal(int index)
        {
            // Same range check and shortest-form selection as LoadLocal, using the stloc family.
            if ((index < 0) || (index > ushort.MaxValue))
                throw new InvalidOperationException();

            if (index == 0)
                EmitInternal(OpCodes.Stloc_0);
            else if (index == 1)
                EmitInternal(OpCodes.Stloc_1);
            else if (index == 2)
                EmitInternal(OpCodes.Stloc_2);
            else if (index == 3)
                EmitInternal(OpCodes.Stloc_3);
            else if (index < 256)
                EmitInternal(OpCodes.Stloc_S, (byte)index);
            else
                EmitInternal(OpCodes.Stloc, (ushort)index);
        }

        /// <summary>
        /// Takes an address and a value off the stack, storing the value at the address
        /// </summary>
        public void StoreObject(Type type)
        {
            // stobj pops the value and then the address, so the address has to be pushed first.
            EmitInternal(OpCodes.Stobj, type);
        }

        public void NewArray(int length, Type type)
        {
            // The length goes on the stack as an int constant, which newarr pops.
            LoadConstant(length);
            NewArray(type);
        }

        public void NewArray(Type type)
        {
            // The type is the element type, not the array type: passing typeof(int) creates an
            // int[].
            EmitInternal(OpCodes.Newarr, type);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Casts a type on the stack to the type specified
        /// Will use internal conversions if it's a primitive, or try to find
        /// an operator.
        /// Make sure you have the type localized (or unbox) before
        /// casting
        /// </summary>
        public void Cast(Type fromType, Type toType)
        {
            // Check for primitive conversion
            if (fromType.IsPrimitive && toType.IsPrimitive)
            {
                // With both types primitive, only the target picks a conv opcode, because conv
                // reads whatever numeric value is stacked. Primitive targets missing from this
                // list, such as bool, char, IntPtr and UIntPtr, throw.
                if (toType == typeof(sbyte))
                    EmitInternal(OpCodes.Conv_I1);
                else if (toType == typeof(Int16))
                    EmitInternal(OpCodes.Conv_I2);
                else if (toType == typeof(Int32))
                    EmitInternal(OpCodes.Conv_I4);
                else if (toType == typeof(Int64))
                    EmitInternal(OpCodes.Conv_I8);
                else if (toType == typeof(byte))
                    EmitInternal(OpCodes.Conv_U1);
                else if (toType == typeof(UInt16))
                    EmitInternal(OpCodes.Conv_U2);
                else if (toType == typeof(UInt32))
                    EmitInternal(OpCodes.Conv_U4);
                else if (toType == typeof(UInt64))
                    EmitInternal(OpCodes.Conv_U8);
                else if (toType == typeof(float))
                    EmitInternal(OpCodes.Conv_R4);
                else if (toType == typeof(double))
                    EmitInternal(OpCodes.Conv_R8);
                else
                    throw new InvalidOperationException();

                // Returning here keeps a primitive pair out of the operator search below.
                return;
            }
            
            // Check for cast operator on toType
            if (!toType.IsPrimitive)
            {
                // Looks among toType's public methods for op_Explicit or op_Implicit with exactly
                // one parameter of exactly fromType and a return of exactly toType; whichever
                // GetMethods lists first wins.
                var castTo = toType.GetMethods().FirstOrDefault(
                    x =>
                    {
                        if (x.ReturnType != toType)
                            return false;

                        if (x.Name != "op_Explicit" && x.Name != "op_Implicit")
                            return false;

                        var parameters = x.GetParameters();

                        if (parameters.Length != 1)
                            return false;

                        return parameters[0].ParameterType == fromType;
                    });

                if (castTo != null)
                {
                    // Conversion operators are static, so a plain call consumes the stacked value
                    // and leaves the converted one.
                    this.Call(castTo);
                    return;
                }
            }

            // Check for cast operator on fromType
            if (!fromType.IsPrimitive)
            {
                // Same match, but over fromType's methods, because a conversion operator may be
                // declared on either side of the conversion.
                var castTo = fromType.GetMethods().FirstOrDefault(
                    x =>
                    {
                        if (x.ReturnType != toType)
                            return false;

                        if (x.Name != "op_Explicit" && x.Name != "op_Implicit")
                            return false;

                        var parameters = x.GetParameters();

                        if (parameters.Length != 1)
                            return false;

                        return parameters[0].ParameterType == fromType;
                    });

                if (castTo != null)
                {
                    this.Call(castTo);
                    return;
                }
            }

            // Reached when the types are not both primitive and neither declares a matching
            // operator.
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Relies on operand being on the stack
        /// </summary>
        public void Call(MethodInfo info)
        {
            // Buffered with the MethodInfo tag and replayed with Emit(OpCode, MethodInfo).
            EmitInternal(OpCodes.Call, info);
        }

        /// <summary>
        /// Calls the method with the given optional argument types
        /// </summary>
        public void Call(MethodInfo info, Type[] varType)
        {
            // Buffered as a FossilEmitCall so Generate_Emit passes varType to ILGenerator.EmitCall
            // as the optional parameter types.
            EmitCallInternal(OpCodes.Call, info, varType);
        }

        /// <summary>
        /// Relies on operand being on the stack
        /// </summary>
        public void CallVirtual(MethodInfo info)
        {
            // Buffered with the MethodInfo tag like Call, but the callvirt opcode dispatches on
            // the runtime type of the stacked instance.
            EmitInternal(OpCodes.Callvirt, info);
        }

        /// <summary>
        /// Calls a virtual method on the object with the given optional argument types
        /// </summary>
        public void CallVirtual(MethodInfo info, Type[] varType)
        {
            EmitCallInternal(OpCodes.Callvirt, info, varType);
        }

        public void Construct(ConstructorInfo info)
        {
            // newobj pops the constructor's arguments and pushes the new instance.
            EmitInternal(OpCodes.Newobj, info);
        }

        public void Construct(ConstructorInfo info, Type[] varType)
        {
            EmitCallInternal(OpCodes.Newobj, info, varType);
        }

        public void CallGeneric(MethodInfo info)
        {
            // callvirt is chosen for abstract methods and for virtual ones that can still be
            // overridden; non-virtual and sealed virtual methods get a direct call.
            if (info.IsAbstract || (info.IsVirtual && !info.IsFinal))
                CallVirtual(info);
            else
                Call(info);
        }

        public void CallGeneric(MethodInfo info, Type[] varType)
        {
            // Same selection as the single-argument CallGeneric, forwarding varType.
            if (info.IsAbstract || (info.IsVirtual && !info.IsFinal))
                CallVirtual(info, varType);
            else
                Call(info, varType);
        }

        #endregion

        #endregion

        #region Labels

        /// <summary>
        /// Defines a location in the stream a branch can jump to
        /// </summary>
        public Label DefineLabel()
        {
            // Returns a new Fossil Label, not an ILGenerator label. Label overrides no equality,
            // so each object is a distinct dictionary key by reference, and Generate_Emit creates
            // the matching ILGenerator label the first time it meets it.
            return new Label();
        }

        /// <summary>
        /// Marks the label at the current position
        /// </summary>
        public void MarkLabel(Label loc)
        {
            // The mark is itself an instruction in the list, so it moves with the code around it,
            // can be merged with a neighbouring mark, and ends the unreachable region after a ret
            // or br.
            this.instructions.Insert(index, new FossilMarkLabel(loc));
            index++;
        }

        #endregion

        #region SeekPoint

        public void Seek(SeekPoint point)
        {
            // Moves the cursor just after the seek point, so later emits go in front of whatever
            // was emitted after it. IndexOf compares by reference; a point no longer in the list
            // yields -1, putting the cursor at 0 so later emits land at the very start.
            index = instructions.IndexOf(point) + 1;
        }

        public SeekPoint SetSeekPoint()
        {
            // The seek point is an element of the list, so it keeps its place relative to code
            // inserted before or after it.
            SeekPoint r = new SeekPoint();
            instructions.Insert(index, r);
            index++;
            return r;
        }

        public void RemoveSeekPoint(SeekPoint point)
        {
            // A point that is not in the list gives -1, and RemoveAt then throws.
            int i = instructions.IndexOf(point);
            instructions.RemoveAt(i);
            // Removing an element before the cursor shifts the cursor's target left by one; with
            // the cursor at 5 and the point at 2, the cursor becomes 4.
            if (index > i)
                index--;
        }

        #endregion

        #region EmitInternal       
 
        /// <summary>
        /// Each overload stores the opcode with an EmitType tag matching the operand's type. The
        /// compiler picks the overload from the argument's static type, which is why callers cast,
        /// as in (byte)index or (sbyte)constant, to get the right tag.
        /// </summary>
        private void EmitInternal(OpCode code)
        {
            instructions.Insert(index, new FossilEmit(code));
            index++;
        }

        private void EmitInternal(OpCode code, sbyte data)
        {
            instructions.Insert(index, new FossilEmit(code, EmitType.SByte, data));
            index++;
        }

        private void EmitInternal(OpCode code, short data)
        {
            instructions.Insert(index, new FossilEmit(code, EmitType.Short, data));
            index++;
        }

        private void EmitInternal(OpCode code, int data)
        {
            instructions.Insert(index, new FossilEmit(code, EmitType.Int, data));
            index++;
        }

        private void EmitInternal(OpCode code, long data)
        {
            instructions.Insert(index, new FossilEmit(code, EmitType.Long, data));
            index++;
        }

        private void EmitInternal(OpCode code, byte data)
        {
            instructions.Insert(index, new FossilEmit(code, EmitType.Byte, data));
            index++;
        }

        private void EmitInternal(OpCode code, ushort data)
        {
            instructions.Insert(index, new FossilEmit(code, EmitType.UShort, data));
            index++;
        }

        private void EmitInternal(OpCode code, uint data)
        {
            instructions.Insert(index, new FossilEmit(code, EmitType.UInt, data));
            index++;
        }

        private void EmitInternal(OpCode code, ulong data)
        {
            instructions.Insert(index, new FossilEmit(code, EmitType.ULong, data));
            index++;
        }

        private void EmitInternal(OpCode code, float data)
        {
            instructions.Insert(index, new FossilEmit(code, EmitType.Float, data));
            index++;
        }

        private void EmitInternal(OpCode code, double data)
        {
            instructions.Insert(index, new FossilEmit(code, EmitType.Double, data));
            index++;
        }

        private void EmitInternal(OpCode code, String data)
        {
            instructions.Insert(index, new FossilEmit(code, EmitType.String, data));
            index++;
        }

        private void EmitInternal(OpCode code, Type data)
        {
            instructions.Insert(index, new FossilEmit(code, EmitType.Type, data));
            index++;
        }       

        /// <summary>
        /// Stores the Fossil Label itself; its ILGenerator counterpart is created only in
        /// Generate_Emit.
        /// </summary>
        private void EmitInternal(OpCode code, Label data)
        {
            instructions.Insert(index, new FossilEmit(code, EmitType.Label, data));
            index++;
        }

        private void EmitInternal(OpCode code, MethodInfo data)
        {
            instructions.Insert(index, new FossilEmit(code, EmitType.MethodInfo, data));
            index++;
        }

        private void EmitInternal(OpCode code, ConstructorInfo data)
        {
            instructions.Insert(index, new FossilEmit(code, EmitType.ConstructorInfo, data));
            index++;
        }

        #endregion

        #region EmitCallInternal

        private void EmitCallInternal(OpCode code, MethodInfo data, Type[] varTypes)
        {
            // Tagged MethodInfo so Generate_Emit replays it through EmitCall together with
            // varTypes.
            instructions.Insert(index, new FossilEmitCall(code, EmitType.MethodInfo, data, varTypes));
            index++;
        }

        private void EmitCallInternal(OpCode code, ConstructorInfo data, Type[] varTypes)
        {
            // Tagged ConstructorInfo so Generate_Emit replays it through Emit with the
            // constructor.
            instructions.Insert(index, new FossilEmitCall(code, EmitType.ConstructorInfo, data, varTypes));
            index++;
        }

        #endregion

        #region Generate

        public void Generate()
        {
            List<IFossilInstruction> prev, curr;
            bool changed = false;

            // Execute first pass, which eliminates seek points
            prev = Generate_SinglePassRemoveSeekPoints(instructions);

            // Each pass only removes items, so a shrinking count shows that something changed. The
            // loop repeats because one pass can expose work for another: removing code after a br
            // can leave the br right before its target mark, and dropping a nop between two marks
            // makes them adjacent.
            do
            {
                changed = false;

                // Remove same labels pass
                curr = Generate_RemoveSameLabels(prev);
                if (curr.Count != prev.Count)
                    changed = true;
                prev = curr;

                // Remove unreachable instructions pass
                curr = Generate_RemoveSimpleUnreachable(prev);
                if (curr.Count != prev.Count)
                    changed = true;
                prev = curr;

                // Remove simple Nops and branches to the immediately following label
                curr = Generate_RemoveSimpleNop(prev);
                if (curr.Count != prev.Count)
                    changed = true;
                prev = curr;

            } while (changed);

            // Execute emit
            Generate_Emit(prev);
        }

        /// <summary>
        /// Filters by exact runtime type and keeps every other instruction in its order.
        /// </summary>
        private List<IFossilInstruction> Generate_SinglePassRemoveSeekPoints(List<IFossilInstruction> code)
        {
            List<IFossilInstruction> result = new List<IFossilInstruction>();

            var t = typeof(SeekPoint);

            for (int i = 0; i < code.Count; i++)
            {
                if (code[i].GetType() != t)
                    result.Add(code[i]);
            }

            return result;
        }

        /// <summary>
        /// Nothing after ret, br or br.s can run until a label that some branch may target, so
        /// items up to the next label mark are dropped while the terminator stays. For example,
        /// [ret, ldc.i4.0, pop, mark L, ret] becomes [ret, mark L, ret].
        /// </summary>
        private List<IFossilInstruction> Generate_RemoveSimpleUnreachable(List<IFossilInstruction> code)
        {
            List<IFossilInstruction> result = new List<IFossilInstruction>();

            var tl = typeof(FossilMarkLabel);
            var tc = typeof(FossilEmit);

            for (int i = 0; i < code.Count; i++)
            {
                result.Add(code[i]);
                if (code[i].GetType() == tc)
                {
                    FossilEmit c = (FossilEmit)code[i];

                    if (c.Code == OpCodes.Ret || c.Code == OpCodes.Br || c.Code == OpCodes.Br_S)
                    {
                        // Scanning starts after the terminator and stops on the next label mark; i
                        // is then stepped back so the outer i++ lands on that mark and it is kept.
                        i++;
                        // Seek downwards to the next label mark, skipping all that are unreachable
                        for (; i < code.Count && code[i].GetType() != tl; i++) ;
                        // We risk going one over
                        i--;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// When two label marks are adjacent, the first is dropped and recorded as an alias of the
        /// second, and branches to it are redirected. With marks A, B, C in a row, A maps to B and
        /// B to C; chain resolution then maps A to C, so only C remains.
        /// </summary>
        private List<IFossilInstruction> Generate_RemoveSameLabels(List<IFossilInstruction> code)
        {
            List<IFossilInstruction> result = new List<IFossilInstruction>();
            Dictionary<Label, Label> aliases = new Dictionary<Label, Label>();
            List<Label> aliased = new List<Label>();
            bool changed = true;

            var tl = typeof(FossilMarkLabel);
            var tc = typeof(FossilEmit);

            // The loop stops before the last element, which has no successor to compare with and
            // is added afterwards.
            for (int i = 0; i < code.Count - 1; i++)
            {
                if (code[i].GetType() == tl && code[i + 1].GetType() == tl)
                {
                    Label b = ((FossilMarkLabel)code[i]).Label;
                    Label a = ((FossilMarkLabel)code[i + 1]).Label;

                    aliases.Add(b, a);              
                    aliased.Add(b);
                }
                else
                {
                    result.Add(code[i]);
                }
            }

            // The guard keeps an empty list empty instead of indexing position -1.
            if (code.Count > 0)
                result.Add(code[code.Count - 1]);

            // Follows alias chains until no entry points at a label that is itself aliased. With A
            // to B, B to C and C to D, the first round gives A to C and B to D, the second gives A
            // to D, and the third finds nothing to change.
            while (changed)
            {
                changed = false;

                for (int i = 0; i < aliased.Count; i++)
                {
                    if (aliases.ContainsKey(aliased[i]) && aliases.ContainsKey(aliases[aliased[i]]))
                    {
                        aliases[aliased[i]] = aliases[aliases[aliased[i]]];
                        changed = true;
                    }
                }
            }
            
            // Only plain FossilEmit items with a Label operand are retargeted. A new FossilEmit
            // replaces the old one, so the object still held in the recorded buffer keeps its
            // original target.
            for (int i = 0; i < result.Count; i++)
            {
                if (result[i].GetType() == tc)
                {
                    FossilEmit e = (FossilEmit)result[i];

                    if (e.EmitType == EmitType.Label)
                    {
                        if (aliases.ContainsKey((Label)e.Argument))
                            result[i] = new FossilEmit(e.Code, e.EmitType, aliases[(Label)e.Argument]);  
                    }
                }
            }
            return result;
        }      

        /// <summary>
        /// Drops nop and any br or br.s whose target mark comes immediately after it, because
        /// falling through reaches the same place. The mark stays, since other branches may still
        /// target it.
        /// </summary>
        private List<IFossilInstruction> Generate_RemoveSimpleNop(List<IFossilInstruction> code)
        {
            List<IFossilInstruction> result = new List<IFossilInstruction>();

            var tl = typeof(FossilMarkLabel);
            var tc = typeof(FossilEmit);

            for (int i = 0; i < code.Count; i++)
            {
                if (code[i].GetType() == tc)
                {
                    FossilEmit c = (FossilEmit)code[i];

                    if (c.Code == OpCodes.Nop)
                        continue;                   

                    // i + 1 < Count keeps a br at the very end from reading past the list.
                    if ((c.Code == OpCodes.Br || c.Code == OpCodes.Br_S) && i + 1 < code.Count && code[i + 1].GetType() == tl)
                    {
                        FossilMarkLabel l = (FossilMarkLabel)code[i + 1];
                        
                        // Compares Fossil labels by reference, because Label defines no equality
                        // of its own.
                        if (l.Label == (Label)c.Argument)
                            continue;
                    }
                }

                result.Add(code[i]);
            }       
            return result;
        }

        /// <summary>
        /// Replays the simplified list on the ILGenerator. Fossil labels are mapped to ILGenerator
        /// labels on first use by either a branch or a mark, so a forward branch can come before
        /// its mark and a backward one after it.
        /// </summary>
        private void Generate_Emit(List<IFossilInstruction> code)
        {
            var t = typeof(FossilEmit);
            var l = typeof(FossilMarkLabel);
            var c = typeof(FossilEmitCall);
            Dictionary<Label, System.Reflection.Emit.Label> labels = new Dictionary<Label, System.Reflection.Emit.Label>();

            for (int i = 0; i < code.Count; i++)
            {
                if (t == code[i].GetType())
                {
                    FossilEmit emit = (FossilEmit)code[i];
                    // The tag picks the Emit overload, and the boxed Argument is unboxed to
                    // exactly the type it was stored as, since unboxing to any other type throws.
                    switch (emit.EmitType)
                    {
                        case EmitType.Byte:
                            generator.Emit(emit.Code, (byte)emit.Argument);
                            continue;
                        case EmitType.ConstructorInfo:
                            generator.Emit(emit.Code, (ConstructorInfo)emit.Argument);
                            continue;
                        case EmitType.Double:
                            generator.Emit(emit.Code, (double)emit.Argument);
                            continue;
                        case EmitType.Float:
                            generator.Emit(emit.Code, (float)emit.Argument);
                            continue;
                        case EmitType.Int:
                            generator.Emit(emit.Code, (int)emit.Argument);
                            continue;
                        case EmitType.Label:
                            // A forward branch defines the ILGenerator label here; the later mark
                            // finds it in the dictionary and marks the same one.
                            Label label = (Label)emit.Argument;
                            if (!labels.ContainsKey(label))
                                labels.Add(label, generator.DefineLabel());
                            generator.Emit(emit.Code, labels[label]);
                            continue;
                        case EmitType.Long:
                            generator.Emit(emit.Code, (long)emit.Argument);
                            continue;
                        case EmitType.MethodInfo:
                            generator.Emit(emit.Code, (MethodInfo)emit.Argument);
                            continue;
                        case EmitType.SByte:
                            generator.Emit(emit.Code, (sbyte)emit.Argument);
                            continue;   
                        case EmitType.Short:
                            generator.Emit(emit.Code, (short)emit.Argument);
                            continue;
                        case EmitType.String:
                            generator.Emit(emit.Code, (String)emit.Argument);
                            continue;
                        case EmitType.Type:
                            generator.Emit(emit.Code, (Type)emit.Argument);
                            continue;
                        case EmitType.UInt:
                            generator.Emit(emit.Code, (long)((uint)emit.Argument));
                            continue;
                        case EmitType.ULong:
                            generator.Emit(emit.Code, (float)((ulong)emit.Argument));
                            continue;
                        case EmitType.UShort:
                            generator.Emit(emit.Code, (short)((ushort)emit.Argument));
                            continue;
                        case EmitType.Void:
                            generator.Emit(emit.Code);
                            continue;
                        default:    
                            continue;
                    }                        
                }
                else if (l == code[i].GetType())
                {
                    // An earlier forward branch may already have defined this label; otherwise it
                    // is defined now, before being marked.
                    FossilMarkLabel mark = (FossilMarkLabel)code[i];
                    if (!labels.ContainsKey(mark.Label))  
                        labels.Add(mark.Label, generator.DefineLabel());
                    generator.MarkLabel(labels[mark.Label]);
                }
                else if (c == code[i].GetType())
                {
                    // Method calls go through EmitCall, which takes the stored optional parameter
                    // types, while constructor calls use Emit with the ConstructorInfo.
                    FossilEmitCall call = (FossilEmitCall)code[i];
                    if (call.EmitType == EmitType.ConstructorInfo)
                        generator.Emit(call.Code, (ConstructorInfo)call.Argument);
                    else if (call.EmitType == EmitType.MethodInfo)
                        generator.EmitCall(call.Code, (MethodInfo)call.Argument, call.Params);
                }
            }        
        }        

        #endregion
    }
}
