/*
 * Scans a .NET assembly and fills a ProtectionReport with image facts and a list of findings,
 * without writing to the file. Scan reads the file's bytes and tries to load them as a dnlib
 * module. If loading throws, ScanUnmanaged reads only the PE headers and records one packing
 * finding. Otherwise ScanModule fills the managed facts, collects all types and methods once, and
 * passes those lists to each detector in turn through SafeInvoke, so one failing detector does not
 * stop the rest. Scan and ScanLoadedModule both hold one shared lock for the whole time dnlib is
 * in use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using dnlib.DotNet;
using dnlib.DotNet.Emit;
using dnlib.PE;
using de4dot.blocks;

using App.Strings;

namespace NETReactorSlayer.Core.Analysis
{
    /// <summary>
    /// Static analysis of a protected .NET assembly. Read-only — never writes to the file.
    /// </summary>
    public static class ProtectionScanner
    {
        /// <summary>
        /// Static, so all callers share it: only one scan at a time touches dnlib, and Scan's
        /// cleanup call runs inside the same lock.
        /// </summary>
        private static readonly object dnlibLock = new object();

        /// <summary>Scan an assembly file on disk.</summary>
        public static ProtectionReport Scan(string path)
        {
            // Created before any loading so that a load or read error can be attached to it, and
            // the caller gets a report back rather than an exception.
            var report = new ProtectionReport { FilePath = path };
            lock (dnlibLock)
            {
                try
                {
                    // The bytes are kept so the same buffer can go to ScanUnmanaged when the
                    // managed load fails, without reading the file a second time.
                    var bytes = File.ReadAllBytes(path);
                    ModuleDefMD module;
                    try
                    {
                        // PDB lookup is turned off, so the result depends only on the bytes just
                        // read.
                        module = ModuleDefMD.Load(bytes, new ModuleCreationOptions { TryToLoadPdbFromDisk = false });
                    }
                    catch
                    {
                        // Any load failure is treated as a non-managed image. The finally block
                        // still runs the cleanup call before this return completes.
                        ScanUnmanaged(bytes, report);
                        return report;
                    }
                    // This method loaded the module, so it disposes it after the scan.
                    // ScanLoadedModule does not, because its caller owns the module.
                    using (module)
                        ScanModule(module, false, report);
                }
                catch (Exception e)
                {
                    // Reached for errors outside the module load, such as a missing or unreadable
                    // path. The report keeps whatever was filled before the throw.
                    report.Error = e.Message;
                }
                finally
                {
                    // Runs after every Scan, whether it succeeds, falls back or fails, and always
                    // while the lock is held.
                    ScanCleanup.Run();
                }
            }
            return report;
        }

        /// <summary>Scan an already-loaded module.</summary>
        internal static ProtectionReport ScanLoadedModule(ModuleDefMD module, bool packed)
        {
            // No try block here: an exception while ScanModule reads the module's basic facts
            // reaches the caller. Only the individual detectors are guarded.
            var report = new ProtectionReport { FilePath = module.Location };
            lock (dnlibLock)
                ScanModule(module, packed, report);
            return report;
        }

        /// <summary>
        /// Fallback for bytes dnlib could not load as a module; it reads only the PE headers.
        /// </summary>
        private static void ScanUnmanaged(byte[] bytes, ProtectionReport report)
        {
            try
            {
                using (var image = new PEImage(bytes))
                {
                    // 0x20B is the PE32+ optional-header magic, so this is true only for 64-bit
                    // images; a PE32 image gives false.
                    report.Is64Bit = image.ImageNTHeaders.OptionalHeader.Magic == 0x20B;
                    // Only two architecture labels are possible here. ScanModule's third label
                    // depends on CLR header flags that an unmanaged image lacks.
                    report.Architecture = report.Is64Bit ? EncodedStrings.GetString149() : EncodedStrings.GetString148();
                    report.IsDll = (image.ImageNTHeaders.FileHeader.Characteristics & Characteristics.Dll) != 0;
                    report.IsManaged = false;
                    // There is no metadata, so the name falls back to the file name. For example,
                    // a path ending in tool.exe gives "tool".
                    report.AssemblyName = Path.GetFileNameWithoutExtension(report.FilePath);
                    report.Findings.Add(new ProtectionFinding(EncodedStrings.GetString150(), EncodedStrings.GetString151(),
                                                              FindingKind.Packing, EncodedStrings.GetString152(), true));
                }
            }
            catch (Exception e)
            {
                // A header parse failure is stored as a prefixed message. Fields already set
                // before the throw stay set.
                report.Error = EncodedStrings.GetString153() + e.Message;
            }
        }

        /// <summary>
        /// The fact-gathering lines run unguarded. Only the detector calls at the end are wrapped.
        /// </summary>
        private static void ScanModule(ModuleDefMD module, bool packed, ProtectionReport report)
        {
            report.IsManaged = true;
            // Assembly is null for a module without an assembly manifest, so the module's own name
            // is used instead. The version then stays null.
            report.AssemblyName = module.Assembly?.Name ?? module.Name;
            report.AssemblyVersion = module.Assembly?.Version?.ToString();
            report.RuntimeVersion = module.RuntimeVersion;
            report.IsDll = (module.Characteristics & Characteristics.Dll) != 0;
            report.Is64Bit = module.Metadata.PEImage.ImageNTHeaders.OptionalHeader.Magic == 0x20B;
            // Three-way choice. A PE32+ image gets the first label. A 32-bit image flagged
            // 32-bit-required or 32-bit-preferred gets the second. Anything else gets the third.
            report.Architecture = report.Is64Bit ? EncodedStrings.GetString149()
                                : module.Is32BitRequired || module.Is32BitPreferred ? EncodedStrings.GetString148()
                                : EncodedStrings.GetString147();

            // GetTypes includes nested types. Both lists are built once so every detector walks
            // the same snapshot instead of re-enumerating the metadata.
            var types = module.GetTypes().ToList();
            var methods = types.SelectMany(t => t.Methods).ToList();
            report.TypeCount = types.Count;
            report.MethodCount = methods.Count;

            // Scan always passes false, so this finding can only come from ScanLoadedModule
            // callers.
            if (packed)
                report.Findings.Add(new ProtectionFinding(EncodedStrings.GetString150(), EncodedStrings.GetString151(),
                    FindingKind.Packing, EncodedStrings.GetString154(), true));

            // Each detector only adds to report.Findings, so this order sets the order findings
            // appear in, not their outcome.
            SafeInvoke(() => ScanEncryption(module, types, report));
            SafeInvoke(() => ScanStringEncryption(types, methods, report));
            SafeInvoke(() => ScanResourceDecrypters(module, methods, report));
            SafeInvoke(() => ScanControlFlow(types, methods, report));
            SafeInvoke(() => ScanReferenceProxies(types, report));
            SafeInvoke(() => ScanAntiDecompiler(types, report));
            SafeInvoke(() => ScanAntiAnalysis(methods, report));
            SafeInvoke(() => ScanResources(module, methods, report));
            SafeInvoke(() => ScanObfuscatorSignature(module, report));
            SafeInvoke(() => ScanNameObfuscation(types, methods, report));
            SafeInvoke(() => ScanExtras(module, methods, report));
        }

        /// <summary>
        /// Run one scanner, and ignore any failure.
        /// </summary>
        internal static void SafeInvoke(Action action)
        {
            // A swallowed exception records no error. Findings a detector added before it threw
            // stay in the report.
            try { action(); } catch { }
        }

        private static void ScanEncryption(ModuleDef module, List<TypeDef> types, ProtectionReport report)
        {
            // Stage one looks for any method whose return and parameter types match one of two
            // encoded signatures. The first match is reported with its declaring type's name, and
            // the search stops.
            var decrypter = types.SelectMany(t => t.Methods).FirstOrDefault(m =>
                DotNetUtils.IsMethod(m, EncodedStrings.GetString25(), EncodedStrings.GetString359()) ||
                DotNetUtils.IsMethod(m, EncodedStrings.GetString25(), EncodedStrings.GetString358()));
            if (decrypter != null)
            {
                report.Findings.Add(new ProtectionFinding(EncodedStrings.GetString155(), EncodedStrings.GetString156(),
                    FindingKind.Encryption, EncodedStrings.GetString157() + decrypter.DeclaringType?.Name, true));
                return;
            }

            // Stage two runs only when stage one found nothing. It inspects the module's global
            // static constructor.
            var globalConstructor = module.GlobalType?.FindStaticConstructor();
            if (globalConstructor != null && globalConstructor.HasBody)
            {
                foreach (var instr in globalConstructor.Body.Instructions)
                {
                    if (instr.OpCode.Code != Code.Call)
                        continue;

                    // Only calls whose operand is a MethodDef in this module are followed. A call
                    // to a MemberRef from another module fails this pattern test and is skipped.
                    if (!(instr.Operand is MethodDef md) || md.DeclaringType == null)
                        continue;
                    // The callee counts only if its declaring type also has a method matching
                    // another encoded signature. The first such call adds one finding and ends the
                    // scan.
                    if (DotNetUtils.GetMethod(md.DeclaringType, EncodedStrings.GetString158(), EncodedStrings.GetString159()) == null)
                        continue;
                    report.Findings.Add(new ProtectionFinding(EncodedStrings.GetString160(), EncodedStrings.GetString161(),
                        FindingKind.Encryption, EncodedStrings.GetString162(), true));
                    return;
                }
            }
        }

        /// <summary>
        /// Counts, for each method accepted by isProxy, how many plain call instructions target it.
        /// Callvirt and newobj are not counted. The comparer includes the declaring type, so
        /// same-named methods in different types get separate entries. For example, three calls to
        /// X.A and one to X.B give {X.A: 3, X.B: 1}.
        /// </summary>
        private static Dictionary<IMethod, int> CountProxiedCallTargets(IEnumerable<MethodDef> methods,
                                                                        Func<MethodDef, bool> isProxy)
        {
            var counts = new Dictionary<IMethod, int>(MethodEqualityComparer.CompareDeclaringTypes);
            foreach (var method in methods)
            {
                if (!method.HasBody)
                    continue;
                foreach (var instr in method.Body.Instructions)
                {
                    if (instr.OpCode.Code != Code.Call)
                        continue;
                    var target = instr.Operand as MethodDef;
                    if (target == null || !isProxy(target))
                        continue;
                    // For a new key, TryGetValue leaves c at 0, so the first call stores 1.
                    counts.TryGetValue(target, out int c);
                    counts[target] = c + 1;
                }
            }
            return counts;
        }

        /// <summary>
        /// Matches the named method as the operand of any instruction, not only call, so an ldftn
        /// reference also counts.
        /// </summary>
        private static bool ContainsCallToProxy(MethodDef method)
        {
            return method.HasBody && method.Body.Instructions.Any(i =>
                i.Operand is IMethod m && m.Name == EncodedStrings.GetString381());
        }

        private static void ScanStringEncryption(List<TypeDef> types, List<MethodDef> methods, ProtectionReport report)
        {
            // Candidates are static methods with a body whose signature matches the encoded return
            // and parameter types.
            var counts = CountProxiedCallTargets(methods, m => m.IsStatic && m.HasBody &&
                DotNetUtils.IsMethod(m, EncodedStrings.GetString19(), EncodedStrings.GetString332()));
            // Targets called fewer than 3 times are ignored, and the most-called one is picked.
            // When none qualify, FirstOrDefault returns a default pair whose Key is null, hence
            // the check below.
            var top = counts.Where(kv => kv.Value >= 3).OrderByDescending(kv => kv.Value).FirstOrDefault();
            if (top.Key == null)
                return;

            var target = (MethodDef)top.Key;
            // The helper is searched for in the target itself and in the methods it calls that
            // belong to the same type.
            bool usesHelper = ContainsCallToProxy(target) ||
                DotNetUtils.GetCalledMethods(target.Module, target).Any(m =>
                    m.DeclaringType == target.DeclaringType && ContainsCallToProxy(m));
            // The total sums every target with at least 3 calls, not only the top one. For
            // example, {A: 30, B: 4, C: 2} picks A and totals 34.
            int total = counts.Where(kv => kv.Value >= 3).Sum(kv => kv.Value);
            // Reported if the helper was found or the top target has 25 or more calls. usesHelper
            // is passed as the last argument, so a count-only match is reported with false.
            if (usesHelper || top.Value >= 25)
            {
                report.Findings.Add(new ProtectionFinding(EncodedStrings.GetString163(), EncodedStrings.GetString164(),
                    FindingKind.Encryption,
                    string.Format(EncodedStrings.GetString165(), total, target.DeclaringType?.Name, target.Name),
                    usesHelper));
            }
        }

        private static void ScanResourceDecrypters(ModuleDef module, List<MethodDef> methods, ProtectionReport report)
        {
            // A candidate must also contain a string literal that resolves to an embedded resource
            // of this module. Calls are summed over all such targets with no per-target minimum.
            // Two targets called twice each give 4, which is reported.
            int calls = CountProxiedCallTargets(methods, m => m.IsStatic && m.HasBody &&
                    DotNetUtils.IsMethod(m, EncodedStrings.GetString30(), EncodedStrings.GetString332()) &&
                    DotNetUtils.GetCodeStrings(m).Any(s => DotNetUtils.GetResource(module, s) is EmbeddedResource))
                .Sum(kv => kv.Value);
            if (calls >= 3)
                report.Findings.Add(new ProtectionFinding(EncodedStrings.GetString166(), EncodedStrings.GetString167(),
                    FindingKind.Encryption, string.Format(EncodedStrings.GetString168(), calls), true));
        }

        // ---------------------------------------------------------------
        // Control-flow and name obfuscation
        // ---------------------------------------------------------------

        private static void ScanControlFlow(List<TypeDef> types, List<MethodDef> methods, ProtectionReport report)
        {
            // The holder is the first sealed type with at least 100 assembly-visible, non-constant
            // fields of the encoded type.
            var holder = types.FirstOrDefault(t => t.IsSealed && t.HasFields &&
                t.Fields.Count(f => f.FieldType.FullName == EncodedStrings.GetString24() && f.IsAssembly && !f.HasConstant) >= 100);

            int heavy = 0;
            int readers = 0;
            foreach (var m in methods)
            {
                if (!m.HasBody)
                    continue;
                var instrs = m.Body.Instructions;
                // A method counts as heavy when it has at least one switch and more than 30
                // instructions.
                if (instrs.Any(i => i.OpCode.Code == Code.Switch) && instrs.Count > 30)
                    heavy++;
                // Readers are methods outside the holder that load one of its fields with ldsfld
                // or ldfld. Address loads such as ldsflda are not counted.
                if (holder != null && m.DeclaringType != holder &&
                    instrs.Any(i => (i.OpCode.Code == Code.Ldsfld || i.OpCode.Code == Code.Ldfld) &&
                                    i.Operand is IField field && field.DeclaringType == holder))
                    readers++;
            }

            // Evidence from the holder takes precedence. When it is found, the switch-count rule
            // below is never applied.
            if (holder != null && readers > 0)
            {
                report.Findings.Add(new ProtectionFinding(EncodedStrings.GetString169(), EncodedStrings.GetString170(),
                    FindingKind.Obfuscation, string.Format(EncodedStrings.GetString171(), readers, holder.Name), true));
                return;
            }
            // Needs strictly more than the larger of 20 and a tenth of all methods. For 500
            // methods the bar is 50, so 51 heavy methods are needed. For 100 methods it is 20, so
            // 21 are needed.
            if (heavy > Math.Max(20, methods.Count / 10))
                report.Findings.Add(new ProtectionFinding(EncodedStrings.GetString169(), EncodedStrings.GetString170(),
                    FindingKind.Obfuscation, string.Format(EncodedStrings.GetString172(), heavy), false));
        }

        private static void ScanReferenceProxies(List<TypeDef> types, ProtectionReport report)
        {
            int proxies = 0;
            // Only delegate types in the encoded namespace are considered.
            foreach (var t in types.Where(t => t.Namespace == EncodedStrings.GetString351() &&
                                               DotNetUtils.DerivesFromDelegate(t)))
            {
                var cctor = t.FindStaticConstructor();
                // A delegate type counts when its static constructor calls any method taking
                // exactly one parameter of the encoded type.
                if (cctor != null && cctor.HasBody &&
                    DotNetUtils.GetMethodCalls(cctor).Any(m => m.MethodSig.GetParamCount() == 1 &&
                        m.MethodSig.Params[0].FullName == EncodedStrings.GetString375()))
                    proxies++;
            }
            if (proxies > 0)
                report.Findings.Add(new ProtectionFinding(EncodedStrings.GetString173(), EncodedStrings.GetString174(),
                    FindingKind.Obfuscation, string.Format(EncodedStrings.GetString175(), proxies), true));
        }

        private static void ScanAntiDecompiler(List<TypeDef> types, ProtectionReport report)
        {
            // Candidates are types with no properties or events that have at least one field of
            // the encoded type.
            foreach (var t in types.Where(t => !t.HasProperties && !t.HasEvents &&
                                               t.Fields.Any(f => f.FieldType.FullName == EncodedStrings.GetString382())))
            {
                bool first = t.Methods.Any(m => TakesInt32AndReturns(m, EncodedStrings.GetString375()));
                bool second = t.Methods.Any(m => TakesInt32AndReturns(m, EncodedStrings.GetString376()));
                // Both Int32-taking methods with the two encoded return types must exist in the
                // same type. The first such type gives the only finding.
                if (first && second)
                {
                    report.Findings.Add(new ProtectionFinding(EncodedStrings.GetString176(), EncodedStrings.GetString177(),
                        FindingKind.Obfuscation, EncodedStrings.GetString178() + t.Name, true));
                    return;
                }
            }
        }

        /// <summary>
        /// True only for exactly one parameter of element type I4 and a return type whose full name
        /// matches. A null signature gives false.
        /// </summary>
        private static bool TakesInt32AndReturns(MethodDef method, string returnType)
        {
            var sig = method.MethodSig;
            return sig?.Params != null && sig.Params.Count == 1 &&
                   sig.Params[0].GetElementType() == ElementType.I4 &&
                   sig.RetType.FullName == returnType;
        }

        private static void ScanAntiAnalysis(List<MethodDef> methods, ProtectionReport report)
        {
            bool debug = false, process = false;
            // Only string literals in static methods are searched. The loop stops early once both
            // markers have been seen.
            foreach (var m in methods.Where(m => m.IsStatic && m.HasBody))
            {
                var strings = DotNetUtils.GetCodeStrings(m);
                debug |= strings.Any(s => s.Contains(EncodedStrings.GetString383()));
                process |= strings.Any(s => s.Contains(EncodedStrings.GetString384()));
                if (debug && process)
                    break;
            }
            // The two markers give independent findings, so a module can get either one, both or
            // neither.
            if (debug)
                report.Findings.Add(new ProtectionFinding(EncodedStrings.GetString179(), EncodedStrings.GetString180(),
                    FindingKind.AntiAnalysis, null, true));
            if (process)
                report.Findings.Add(new ProtectionFinding(EncodedStrings.GetString181(), EncodedStrings.GetString182(),
                    FindingKind.AntiAnalysis, null, true));
        }

        private static void ScanResources(ModuleDef module, List<MethodDef> methods, ProtectionReport report)
        {
            // Resources are matched by an ordinal prefix on the name. The count is reported as-is.
            int encryptedResources = module.Resources.Count(r => r.Name.String.StartsWith(EncodedStrings.GetString352(), StringComparison.Ordinal));
            if (encryptedResources > 0)
                report.Findings.Add(new ProtectionFinding(EncodedStrings.GetString183(), EncodedStrings.GetString184(),
                    FindingKind.Embedding, string.Format(EncodedStrings.GetString185(), encryptedResources), false));

            bool extractManaged = false, hasScrambled = false;
            foreach (var m in methods.Where(m => m.HasBody))
            {
                foreach (var i in m.Body.Instructions)
                {
                    // Any instruction whose operand is a method with one of the two encoded names
                    // sets a flag, whatever its opcode.
                    if (!(i.Operand is IMethod md))
                        continue;
                    if (md.Name == EncodedStrings.GetString186())
                        extractManaged = true;
                    else if (md.Name == EncodedStrings.GetString187())
                        hasScrambled = true;
                }
            }

            var managedAssemblies = module.Resources.OfType<EmbeddedResource>().ToList();
            // Suppressed when prefixed resources were already reported above, so that case is not
            // reported twice.
            if (extractManaged && encryptedResources == 0)
                report.Findings.Add(new ProtectionFinding(EncodedStrings.GetString188(), EncodedStrings.GetString189(),
                    FindingKind.Embedding, EncodedStrings.GetString190(), false));

            // The count in the message is every embedded resource in the module.
            if (hasScrambled)
                report.Findings.Add(new ProtectionFinding(EncodedStrings.GetString191(), EncodedStrings.GetString192(),
                    FindingKind.Encryption, string.Format(EncodedStrings.GetString193(), managedAssemblies.Count), true));
        }

        private static void ScanObfuscatorSignature(ModuleDef module, ProtectionReport report)
        {
            if (ObfuscatorDetector.HasSignatureAttribute(module))
                report.Findings.Add(new ProtectionFinding(EncodedStrings.GetString194(), EncodedStrings.GetString195(),
                    FindingKind.Obfuscation, EncodedStrings.GetString196(), true));
        }

        // ---------------------------------------------------------------
        // Name obfuscation
        // ---------------------------------------------------------------

        private static void ScanNameObfuscation(List<TypeDef> types, List<MethodDef> methods, ProtectionReport report)
        {
            // The name pool is type names, excluding the global module type, plus method names,
            // excluding constructors. Field names are not included.
            var names = types.Where(t => !t.IsGlobalModuleType).Select(t => t.Name.String)
                        .Concat(methods.Where(m => !m.IsConstructor && !m.IsStaticConstructor)
                                       .Select(m => m.Name.String)).ToList();
            if (names.Count == 0)
                return;

            int obfuscatedNames = names.Count(IsObfuscatedName);
            // Integer division truncates. Three flagged names of 20 give 15, which is reported; 14
            // of 100 give 14, which is not.
            int pct = obfuscatedNames * 100 / names.Count;
            if (pct >= 15)
                report.Findings.Add(new ProtectionFinding(EncodedStrings.GetString197(), EncodedStrings.GetString198(),
                    FindingKind.Obfuscation, string.Format(EncodedStrings.GetString199(), pct), false));
        }

        /// <summary>Names holding non-ASCII or control characters.</summary>
        private static bool IsObfuscatedName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return false;
            foreach (char ch in name)
            {
                // '~' is the last printable ASCII character, so any higher code or a control
                // character marks the name. A short plain-ASCII name such as "a" is not flagged.
                if (ch > '~' || char.IsControl(ch))
                    return true;
            }
            return false;
        }

        private static void ScanExtras(ModuleDef module, List<MethodDef> methods, ProtectionReport report)
        {
            // The first method body holding a string literal that contains either encoded marker
            // adds one informational finding.
            if (methods.Where(m => m.HasBody).Any(m => DotNetUtils.GetCodeStrings(m).Any(s =>
                    s.Contains(EncodedStrings.GetString385()) || s.Contains(EncodedStrings.GetString386()))))
            {
                report.Findings.Add(new ProtectionFinding(EncodedStrings.GetString200(), EncodedStrings.GetString201(),
                    FindingKind.Information, EncodedStrings.GetString202(), true));
            }

            var asm = module.Assembly;
            // Present whenever the assembly carries a public key. The token is passed as the
            // detail, or null if absent.
            if (asm != null && asm.HasPublicKey)
                report.Findings.Add(new ProtectionFinding(EncodedStrings.GetString203(), EncodedStrings.GetString204(),
                    FindingKind.Information, asm.PublicKeyToken?.ToString(), false));
            // A module without the IL-only flag contains native code, which this informational
            // finding notes.
            if (!module.IsILOnly)
                report.Findings.Add(new ProtectionFinding(EncodedStrings.GetString205(), EncodedStrings.GetString206(),
                    FindingKind.Information, null, false));
        }
    }
}
