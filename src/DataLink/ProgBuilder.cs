/*
 * Builds a runtime subclass of As400Program whose instances rebuild the source program's parameter
 * list on construction and expose each plain named parameter as a typed property. The builder
 * writes the program's parameters to XML once, when the type is built, and stores that text as a
 * string literal in the new constructor. Each accessor passes the parameter's name to the base
 * class, which finds the parameter and converts its value. ProgType is set only after CreateType
 * succeeds.
 */
using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using System.Xml;
using CYRIVO.DataGate.Client;
using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.DataLink
{
    /// <summary>
    /// Emits a program type for As400Program.CreateType: a subclass of As400Program whose
    /// constructor (AdgConnection) restores the program path and the parameter list (kept as their
    /// XML), with one property per named scalar parameter that reads and writes the parameter
    /// through ParmToObject and ObjectToParm. Struct and array parameters keep the name-based calls.
    /// </summary>
    internal sealed class ProgBuilder
    {
        public ProgBuilder(As400Program program, ModuleBuilder module, string name, TypeAttributes attr)
        {
            var tb = module.DefineType(name, attr, typeof(As400Program));

            var ctor = tb.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard,
                                            ILGenHelper.ParamList(typeof(AdgConnection)));
            // The constructor calls the base constructor with the connection before anything else,
            // so ReadParmXml runs on a fully built base instance.
            var il = new ILGenHelper(ctor.GetILGenerator());
            il.Ldarg_0();
            il.Ldarg_1();
            il.CallCtor(typeof(As400Program).GetConstructor(ILGenHelper.ParamList(typeof(AdgConnection))));
            il.Ldarg_0();
            // The XML is a snapshot taken now, so parameters changed on the source program after
            // this point never reach the generated type.
            il.Ldstr(GetParmXml(program));
            il.Newobj(typeof(StringReader).GetConstructor(ILGenHelper.ParamList(typeof(string))));
            il.CallMethod(typeof(XmlReader).GetMethod("Create", ILGenHelper.ParamList(typeof(TextReader))));
            // The stack holds this and the reader, so the call reads the parameters into the new
            // instance.
            il.CallMethod(typeof(As400Program).GetMethod("ReadParmXml"));
            il.Ret();

            var parmToObject = typeof(As400Program).GetMethod("ParmToObject", ILGenHelper.ParamList(typeof(Type), typeof(string)));
            var objectToParm = typeof(As400Program).GetMethod("ObjectToParm", ILGenHelper.ParamList(typeof(object), typeof(string)));
            var getTypeFromHandle = typeof(Type).GetMethod("GetTypeFromHandle");
            const MethodAttributes accessorAttr = MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName;

            foreach (ProgParm parm in program.GetParameters())
            {
                var meta = parm.m_meta;
                // Unnamed, array and structured parameters get no property: a property needs a
                // name, and these kinds are reached only through the name-based calls.
                if (meta.name.Length == 0 || meta.isArray || meta.adgType == DataTypes.Structured)
                    continue;
                var clrType = meta.CLRType;
                var prop = tb.DefineProperty(meta.name, PropertyAttributes.None, clrType, null);

                var getter = tb.DefineMethod("get_" + meta.name, accessorAttr, clrType, Type.EmptyTypes);
                il = new ILGenHelper(getter.GetILGenerator());
                il.Ldarg_0();
                // ldtoken followed by GetTypeFromHandle pushes typeof(clrType) as ParmToObject's
                // Type argument.
                il.Ldtoken(clrType);
                il.CallMethod(getTypeFromHandle);
                il.Ldstr(meta.name);
                il.CallMethod(parmToObject);
                // On a reference type, Unbox_Any acts as a cast, so this one opcode serves both
                // value and reference property types.
                il.Emit(OpCodes.Unbox_Any, clrType);
                il.Ret();
                prop.SetGetMethod(getter);

                var setter = tb.DefineMethod("set_" + meta.name, accessorAttr, null, ILGenHelper.ParamList(clrType));
                il = new ILGenHelper(setter.GetILGenerator());
                il.Ldarg_0();
                il.Ldarg_1();
                // ObjectToParm takes an object, so value types must be boxed; reference types pass
                // through as they are.
                if (clrType.IsValueType)
                    il.Box(clrType);
                il.Ldstr(meta.name);
                il.CallMethod(objectToParm);
                il.Ret();
                prop.SetSetMethod(setter);
            }

            // CreateType seals the builder; no member can be added to tb after this line.
            ProgType = tb.CreateType();
        }

        /// <summary>
        /// The type built into the module.
        /// </summary>
        public Type ProgType { get; }

        private static string GetParmXml(As400Program program)
        {
            var sb = new StringBuilder();
            // The using block closes the writer before ToString, so all of the buffered XML
            // reaches the builder first.
            using (var xw = XmlWriter.Create(sb))
                program.WriteParmXml(xw);
            return sb.ToString();
        }
    }
}
