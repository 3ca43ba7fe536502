/*
 * Stand-in for the de4dot.blocks DotNetUtils helpers, which no served package holds. Written from
 * the scanner's calls alone, it does the real work with dnlib and has only the members the
 * scanner calls.
 */
using System.Collections.Generic;
using System.Linq;
using dnlib.DotNet;
using dnlib.DotNet.Emit;

namespace de4dot.blocks
{
    internal static class DotNetUtils
    {
        /// <summary>
        /// True when the return type's full name is returnType and the parameters' full names,
        /// written as "(T1,T2)", are parameters.
        /// </summary>
        internal static bool IsMethod(MethodDef method, string returnType, string parameters)
        {
            var sig = method?.MethodSig;
            if (sig == null || sig.RetType == null || sig.RetType.FullName != returnType)
                return false;
            return "(" + string.Join(",", sig.Params.Select(p => p.FullName)) + ")" == parameters;
        }

        /// <summary>The first method of the type for which IsMethod holds, else null.</summary>
        internal static MethodDef GetMethod(TypeDef type, string returnType, string parameters)
        {
            return type.Methods.FirstOrDefault(m => IsMethod(m, returnType, parameters));
        }

        /// <summary>The methods of this module that the body calls.</summary>
        internal static IEnumerable<MethodDef> GetCalledMethods(ModuleDef module, MethodDef method)
        {
            return GetMethodCalls(method).OfType<MethodDef>().Where(m => m.Module == module);
        }

        /// <summary>The ldstr operands of the body, empty without a body.</summary>
        internal static IList<string> GetCodeStrings(MethodDef method)
        {
            if (method == null || !method.HasBody)
                return new List<string>();
            return method.Body.Instructions.Where(i => i.OpCode.Code == Code.Ldstr)
                         .Select(i => (string)i.Operand).ToList();
        }

        /// <summary>The module's resource of that name, else null.</summary>
        internal static Resource GetResource(ModuleDef module, string name)
        {
            return module.Resources.Find(name);
        }

        internal static bool DerivesFromDelegate(TypeDef type)
        {
            var baseName = type?.BaseType?.FullName;
            return baseName == "System.MulticastDelegate" || baseName == "System.Delegate";
        }

        /// <summary>The IMethod operands of call, callvirt and newobj in the body.</summary>
        internal static IEnumerable<IMethod> GetMethodCalls(MethodDef method)
        {
            if (method == null || !method.HasBody)
                return Enumerable.Empty<IMethod>();
            return method.Body.Instructions.Where(i => i.OpCode.Code == Code.Call ||
                                                       i.OpCode.Code == Code.Callvirt ||
                                                       i.OpCode.Code == Code.Newobj)
                         .Select(i => i.Operand).OfType<IMethod>().ToList();
        }
    }
}
