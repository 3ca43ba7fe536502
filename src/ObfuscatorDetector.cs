using System.Linq;
using dnlib.DotNet;

using App.Strings;

namespace NETReactorSlayer.Core.Analysis
{
    internal static class ObfuscatorDetector
    {
        /// <summary>
        /// True when the module or its assembly carries a custom attribute whose type name is the
        /// obfuscator's signature name.
        /// </summary>
        internal static bool HasSignatureAttribute(ModuleDef module)
        {
            var attributes = module.Assembly == null ? module.CustomAttributes
                           : module.CustomAttributes.Concat(module.Assembly.CustomAttributes);
            return attributes.Any(ca => ca.AttributeType?.Name == EncodedStrings.GetString387());
        }
    }
}
