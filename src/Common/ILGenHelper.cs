/*
 * Wraps an ILGenerator so that code which builds dynamic methods or types can write IL as one call
 * per instruction. Each helper emits a single fixed opcode, or a short fixed sequence, on the
 * wrapped generator in call order, so the instructions come out exactly in the order the methods
 * are called. The caller must keep the evaluation stack balanced.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;

namespace CYRIVO.DataGate.Common
{
 internal class ILGenHelper
 {
  public ILGenHelper(ILGenerator ilGen) { Impl = ilGen; }

  /// <summary>
  /// The generator that every helper writes to. Callers can use it directly for labels, locals or
  /// anything not wrapped here.
  /// </summary>
  public ILGenerator Impl { get; }

  /// <summary>
  /// These overloads forward an opcode and operand unchanged. They suit opcodes that have no named
  /// helper below.
  /// </summary>
  public void Emit(OpCode op)                   { Impl.Emit(op); }
  public void Emit(OpCode op, byte b)           { Impl.Emit(op, b); }
  public void Emit(OpCode op, ConstructorInfo ci) { Impl.Emit(op, ci); }
  public void Emit(OpCode op, double dbl)       { Impl.Emit(op, dbl); }
  public void Emit(OpCode op, FieldInfo fi)     { Impl.Emit(op, fi); }
  public void Emit(OpCode op, short s)          { Impl.Emit(op, s); }
  public void Emit(OpCode op, int i)            { Impl.Emit(op, i); }
  public void Emit(OpCode op, long l)           { Impl.Emit(op, l); }
  public void Emit(OpCode op, Label lbl)        { Impl.Emit(op, lbl); }
  public void Emit(OpCode op, Label[] aLbls)    { Impl.Emit(op, aLbls); }
  public void Emit(OpCode op, LocalBuilder lb)  { Impl.Emit(op, lb); }
  public void Emit(OpCode op, MethodInfo mi)    { Impl.Emit(op, mi); }
  public void Emit(OpCode op, sbyte s)          { Impl.Emit(op, s); }
  public void Emit(OpCode op, SignatureHelper sh) { Impl.Emit(op, sh); }
  public void Emit(OpCode op, float f)          { Impl.Emit(op, f); }
  public void Emit(OpCode op, string str)       { Impl.Emit(op, str); }
  public void Emit(OpCode op, Type t)           { Impl.Emit(op, t); }

  public void Add()             { Impl.Emit(OpCodes.Add); }
  /// <summary>
  /// The _s forms encode a one-byte signed branch offset, so the label they use must be marked
  /// close to the branch.
  /// </summary>
  public void Bge_s(Label lbl)  { Impl.Emit(OpCodes.Bge_S, lbl); }
  public void Bge(Label lbl)    { Impl.Emit(OpCodes.Bge, lbl); }
  public void Blt_s(Label lbl)  { Impl.Emit(OpCodes.Blt_S, lbl); }
  public void Box(Type t)       { Impl.Emit(OpCodes.Box, t); }
  public void Br_s(Label lbl)   { Impl.Emit(OpCodes.Br_S, lbl); }
  public void Brtrue_s(Label lbl) { Impl.Emit(OpCodes.Brtrue_S, lbl); }
  /// <summary>
  /// Pushes the instance being constructed before the call. The base constructor therefore gets it
  /// as its this argument, and it must be called from within an instance constructor.
  /// </summary>
  public void CallBaseCtor(ConstructorInfo ci)      { Ldarg_0(); CallCtor(ci); }
  /// <summary>
  /// This uses Call and not Newobj, so it runs a constructor on an existing object instead of
  /// allocating one.
  /// </summary>
  public void CallCtor(ConstructorInfo ci)          { Impl.Emit(OpCodes.Call, ci); }
  public void CallMethod(MethodInfo mi)             { Impl.Emit(OpCodes.Call, mi); }
  /// <summary>
  /// Callvirt dispatches through the runtime type of the object on the stack, unlike CallMethod,
  /// which binds to exactly the given method.
  /// </summary>
  public void CallvMethod(MethodInfo mi)            { Impl.Emit(OpCodes.Callvirt, mi); }
  public void Castclass(Type t) { Impl.Emit(OpCodes.Castclass, t); }
  public void Conv_i4() { Impl.Emit(OpCodes.Conv_I4); }
  public void Conv_i8() { Impl.Emit(OpCodes.Conv_I8); }
  public void Dup() { Impl.Emit(OpCodes.Dup); }
  /// <summary>
  /// The Ldarg operand is a 16-bit index. The unchecked cast wraps out-of-range values instead of
  /// raising an overflow, so 32768 becomes -32768.
  /// </summary>
  public void Ldarg(int iArg) { Impl.Emit(OpCodes.Ldarg, unchecked((short)iArg)); }
  public void Ldarg_0() { Impl.Emit(OpCodes.Ldarg_0); }
  public void Ldarg_1() { Impl.Emit(OpCodes.Ldarg_1); }
  public void Ldarg_2() { Impl.Emit(OpCodes.Ldarg_2); }
  public void Ldarg_3() { Impl.Emit(OpCodes.Ldarg_3); }
  public void Ldc_i4(int i) { Impl.Emit(OpCodes.Ldc_I4, i); }
  public void Ldc_i4_0() { Impl.Emit(OpCodes.Ldc_I4_0); }
  public void Ldc_i4_1() { Impl.Emit(OpCodes.Ldc_I4_1); }
  public void Ldc_i4_m1() { Impl.Emit(OpCodes.Ldc_I4_M1); }
  public void Ldc_r4(float f) { Impl.Emit(OpCodes.Ldc_R4, f); }
  public void Ldc_r8(double d) { Impl.Emit(OpCodes.Ldc_R8, d); }
  public void Ldelem_i4() { Impl.Emit(OpCodes.Ldelem_I4); }
  public void Ldelem_ref() { Impl.Emit(OpCodes.Ldelem_Ref); }
  public void Ldfld(FieldInfo fi) { Impl.Emit(OpCodes.Ldfld, fi); }
  public void Ldloc(LocalBuilder lb) { Impl.Emit(OpCodes.Ldloc, lb); }
  public void Ldlen() { Impl.Emit(OpCodes.Ldlen); }
  public void Ldobj(Type t)   { Impl.Emit(OpCodes.Ldobj, t); }
  public void Ldsfld(FieldInfo fi) { Impl.Emit(OpCodes.Ldsfld, fi); }
  public void Ldsflda(FieldInfo fi) { Impl.Emit(OpCodes.Ldsflda, fi); }
  public void Ldstr(string str) { Impl.Emit(OpCodes.Ldstr, str); }
  public void Ldtoken(Type t) { Impl.Emit(OpCodes.Ldtoken, t); }
  public void Ldtoken(FieldInfo fi) { Impl.Emit(OpCodes.Ldtoken, fi); }
  public void Newarr(Type t) { Impl.Emit(OpCodes.Newarr, t); }
  public void Newobj(ConstructorInfo ci) { Impl.Emit(OpCodes.Newobj, ci); }
  public void Nop() { Impl.Emit(OpCodes.Nop); }
  public void Ret() { Impl.Emit(OpCodes.Ret); }
  public void Stelem_ref() { Impl.Emit(OpCodes.Stelem_Ref); }
  /// <summary>
  /// This takes a FieldBuilder, so only fields defined on a type under construction can be stored,
  /// while Ldfld accepts any FieldInfo.
  /// </summary>
  public void Stfld(FieldBuilder fb) { Impl.Emit(OpCodes.Stfld, fb); }
  public void Stsfld(FieldBuilder fb) { Impl.Emit(OpCodes.Stsfld, fb); }
  public void Stloc(LocalBuilder lb) { Impl.Emit(OpCodes.Stloc, lb); }
  public void Sub() { Impl.Emit(OpCodes.Sub); }
  public void Throw() { Impl.Emit(OpCodes.Throw); }
  /// <summary>
  /// The constructor's arguments must already be on the stack. Newobj consumes them, and Throw
  /// raises the new object.
  /// </summary>
  public void ThrowException(ConstructorInfo ci) { Newobj(ci); Throw(); }
  /// <summary>
  /// Unbox leaves the address of the boxed value, not the value itself. Follow it with Ldobj to get
  /// a copy.
  /// </summary>
  public void Unbox(Type t) { Impl.Emit(OpCodes.Unbox, t); }

  /// <summary>
  /// Returns the array it receives, which gives a compact way to write Type[] arguments for
  /// reflection lookups.
  /// </summary>
  public static Type[] ParamList(params Type[] parms) { return parms; }
 }
}
