/*
 * xUnit tests that drive ProtectionScanner end to end through a few helpers: NewModule and AddType
 * build a small module, AddMethod adds static methods whose signatures come from Named, and Calls
 * repeats call sites to reach a detector's threshold. Write saves the module under a unique temp
 * name, Scan scans and deletes it, and Find looks a finding up by name after asserting there was
 * no error. Expected names and details are built from the EncodedStrings getters, and most
 * detector tests move one input across a threshold. Raw PE header bytes, missing and empty files
 * and a module loaded by the caller cover scans where the scanner loads no module itself.
 */
using System;
using System.IO;
using System.Linq;
using dnlib.DotNet;
using dnlib.DotNet.Emit;
using dnlib.DotNet.MD;
using dnlib.DotNet.Writer;
using dnlib.PE;
using Xunit;

using static App.Strings.EncodedStrings;

namespace NETReactorSlayer.Core.Analysis.Tests
{
    // Each test writes a small module built with dnlib, or a few bytes of PE headers, to a file
    // and scans it. The evidence uses the stand-in's placeholder strings.
    public class ProtectionScannerTests
    {
        private static ModuleDefUser NewModule()
        {
            // A DLL with the CLR 4 runtime header by default; tests change Kind, Machine and the
            // COR20 flags on the returned module before writing it.
            var module = new ModuleDefUser("Test.dll") { Kind = ModuleKind.Dll, RuntimeVersion = MDHeaderRuntimeVersion.MS_CLR_40 };
            new AssemblyDefUser("Test", new Version(1, 2, 3, 4)).Modules.Add(module);
            return module;
        }

        private static TypeDefUser AddType(ModuleDef module, string name, string ns = "", ITypeDefOrRef baseType = null)
        {
            // An empty namespace by default keeps the full name equal to the bare name, as in
            // details built from GetString157() + "Dec"; without a base type the class derives
            // from System.Object.
            var type = new TypeDefUser(ns, name, baseType ?? module.CorLibTypes.Object.TypeDefOrRef);
            module.Types.Add(type);
            return type;
        }

        /// <summary>A type signature whose full name is the given placeholder, such as "S25" or "(S332)".</summary>
        private static TypeSig Named(string placeholder)
        {
            // Parentheses are trimmed so that a parameter-list value names a single class:
            // "(S332)" gives a class S332 with no namespace, and DotNetUtils.IsMethod joins its
            // parameter names back into "(S332)".
            return new ClassSig(new TypeRefUser(null, "", placeholder.Trim('(', ')'), new AssemblyRefUser("Ref")));
        }

        /// <summary>Adds a static method with the given body followed by ret.</summary>
        private static MethodDefUser AddMethod(TypeDef type, string name, TypeSig ret, TypeSig[] parameters,
                                               params Instruction[] body)
        {
            // Every helper-built method is public and static with a fresh body, so it can be the
            // operand of a plain call without an instance.
            var method = new MethodDefUser(name, MethodSig.CreateStatic(ret, parameters),
                MethodAttributes.Public | MethodAttributes.Static) { Body = new CilBody() };
            foreach (var instr in body)
                method.Body.Instructions.Add(instr);
            // Ret is always appended, so an empty instruction list still gives a one-instruction
            // body.
            method.Body.Instructions.Add(OpCodes.Ret.ToInstruction());
            type.Methods.Add(method);
            return method;
        }

        private static MethodDefUser AddMethod(TypeDef type, string name, params Instruction[] body)
        {
            // Shorthand for a void method without parameters, used where only the body matters.
            return AddMethod(type, name, type.Module.CorLibTypes.Void, new TypeSig[0], body);
        }

        private static Instruction[] Calls(IMethod method, int count)
        {
            // Count identical call sites to one method; the detectors' thresholds are tested by
            // moving this count by one.
            return Enumerable.Range(0, count).Select(_ => OpCodes.Call.ToInstruction(method)).ToArray();
        }

        private static string Write(ModuleDef module)
        {
            // A fresh GUID name in the temp folder keeps tests from sharing files; the .dll
            // extension is used even for console kinds.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dll");
            // The bodies are not meant to run, so stack errors are not stopped on.
            module.Write(path, new ModuleWriterOptions(module) { Logger = DummyLogger.NoThrowInstance });
            return path;
        }

        private static ProtectionReport Scan(ModuleDef module)
        {
            // Deleting in finally removes the temp file even when Scan throws; the caller checks
            // the report after the file is gone.
            var path = Write(module);
            try { return ProtectionScanner.Scan(path); }
            finally { File.Delete(path); }
        }

        private static ProtectionFinding Find(ProtectionReport report, string name)
        {
            // Every lookup first asserts that the scan reported no error.
            Assert.Null(report.Error);
            // SingleOrDefault gives null when no finding has the name and throws when two do, so
            // every lookup also checks that the name appears at most once.
            return report.Findings.SingleOrDefault(f => f.Name == name);
        }

        [Theory]
        [InlineData(Machine.AMD64, ComImageFlags.ILOnly, true, 0)]
        [InlineData(Machine.I386, ComImageFlags.ILOnly | ComImageFlags.Bit32Required, false, 1)]
        [InlineData(Machine.I386, ComImageFlags.ILOnly, true, 2)]
        public void FillsFactsOfManagedAssembly(Machine machine, ComImageFlags flags, bool dll, int arch)
        {
            var module = NewModule();
            module.Machine = machine;
            module.Cor20HeaderFlags = flags;
            module.Kind = dll ? ModuleKind.Dll : ModuleKind.Console;
            AddMethod(AddType(module, "C"), "M");

            var report = Scan(module);

            Assert.Null(report.Error);
            Assert.True(report.IsManaged);
            Assert.Equal("Test", report.AssemblyName);
            Assert.Equal("1.2.3.4", report.AssemblyVersion);
            Assert.Equal(MDHeaderRuntimeVersion.MS_CLR_40, report.RuntimeVersion);
            Assert.Equal(dll, report.IsDll);
            Assert.Equal(machine == Machine.AMD64, report.Is64Bit);
            // The arch index picks the expected architecture: AMD64 expects GetString149, I386
            // with Bit32Required GetString148, and plain ILOnly I386 GetString147.
            Assert.Equal(new[] { GetString149(), GetString148(), GetString147() }[arch], report.Architecture);
            // Two types, the global module type and C, but only one method, M, since the global
            // type has none here.
            Assert.Equal(2, report.TypeCount);
            Assert.Equal(1, report.MethodCount);
            Assert.Empty(report.Findings);
        }

        [Fact]
        public void MethodEncryptionIsFoundByEitherStage()
        {
            var module = NewModule();
            AddMethod(AddType(module, "Dec"), "D", Named(GetString25()), new[] { Named(GetString359()) });
            // Stage one: a method with the first signature in type Dec suffices without any
            // caller; the detail is GetString157 followed directly by the type name.
            var finding = Find(Scan(module), GetString155());
            Assert.Equal(GetString157() + "Dec", finding.Detail);

            // Stage two: the global static constructor calls into a type holding the second signature.
            module = NewModule();
            var init = AddMethod(AddType(module, "Init"), "I", Named(GetString158()), new[] { Named(GetString159()) });
            var plain = AddMethod(AddType(module, "Plain"), "P");
            var cctor = AddMethod(module.GlobalType, ".cctor", OpCodes.Call.ToInstruction(plain), OpCodes.Call.ToInstruction(init));
            // These flags give the method the attributes of a type initializer on the global type.
            cctor.Attributes |= MethodAttributes.SpecialName | MethodAttributes.RTSpecialName;
            Assert.NotNull(Find(Scan(module), GetString160()));

            // Dropping the call to Init, while Init and its signature stay in the module, removes
            // the stage-two finding, so the signature counts only through the constructor's call.
            cctor.Body.Instructions.RemoveAt(1);
            Assert.Null(Find(Scan(module), GetString160()));
        }

        /// <summary>
        /// Three call sites with the helper called by the decrypter or by a method of its own type
        /// are confident; through another type's method, or with only two calls, nothing is found;
        /// without the helper 25 calls give an unconfident finding and 24 give none.
        /// </summary>
        [Theory]
        [InlineData(3, "target", true)]
        [InlineData(3, "callee", true)]
        [InlineData(3, "other type", null)]
        [InlineData(2, "target", null)]
        [InlineData(25, "none", false)]
        [InlineData(24, "none", null)]
        public void StringEncryptionNeedsThreeCallsAndHelperOrTwentyFive(int calls, string helperIn, bool? confident)
        {
            var module = NewModule();
            var type = AddType(module, "Str");
            var other = AddType(module, "Other");
            var helper = AddMethod(type, GetString381());
            // With "none" the callee is empty, so the helper exists in the type but nothing calls
            // it, which is not enough for a confident finding.
            var callee = AddMethod(helperIn == "other type" ? other : type, "Callee",
                helperIn == "none" ? new Instruction[0] : new[] { OpCodes.Call.ToInstruction(helper) });
            var decrypter = AddMethod(type, "Dec", Named(GetString19()), new[] { Named(GetString332()) },
                OpCodes.Call.ToInstruction(helperIn == "target" ? helper : callee));
            AddMethod(AddType(module, "User"), "Use", Calls(decrypter, calls));

            var finding = Find(Scan(module), GetString163());

            Assert.Equal(confident, finding?.Confident);
            // For 3 calls the expected detail is GetString165 formatted with 3, "Str" and "Dec":
            // the call count, then the type and method names.
            Assert.Equal(confident == null ? null : string.Format(GetString165(), calls, "Str", "Dec"), finding?.Detail);
        }

        [Theory]
        [InlineData(3, "res", true)]
        [InlineData(2, "res", false)]
        [InlineData(3, "other", false)]
        public void ResourceDecryptersNeedThreeCallsAndAnEmbeddedResource(int calls, string literal, bool found)
        {
            var module = NewModule();
            // The only embedded resource is named "res"; the decrypter's ldstr literal has to name
            // it.
            module.Resources.Add(new EmbeddedResource("res", new byte[] { 1 }));
            var decrypter = AddMethod(AddType(module, "Res"), "Get", Named(GetString30()),
                new[] { Named(GetString332()) }, OpCodes.Ldstr.ToInstruction(literal), OpCodes.Pop.ToInstruction());
            AddMethod(AddType(module, "User"), "Use", Calls(decrypter, calls));

            var finding = Find(Scan(module), GetString166());

            // Three calls with the literal "res" give a detail holding 3; two calls, or a literal
            // naming no resource, give no finding.
            Assert.Equal(found ? string.Format(GetString168(), calls) : null, finding?.Detail);
        }

        [Fact]
        public void ControlFlowIsFoundByHolderReaders()
        {
            var module = NewModule();
            var holder = AddType(module, "Holder");
            // A sealed holder of 100 internal static fields of the GetString24 type, of which the
            // single reader below loads one.
            holder.Attributes |= TypeAttributes.Sealed;
            for (int i = 0; i < 100; i++)
                holder.Fields.Add(new FieldDefUser("f" + i, new FieldSig(Named(GetString24())),
                    FieldAttributes.Assembly | FieldAttributes.Static));
            AddMethod(AddType(module, "Reader"), "Read", OpCodes.Ldsfld.ToInstruction(holder.Fields[0]), OpCodes.Pop.ToInstruction());

            var finding = Find(Scan(module), GetString169());

            // One ldsfld in one method yields a detail formatted with 1 and the holder's name,
            // marked confident.
            Assert.Equal(string.Format(GetString171(), 1, "Holder"), finding.Detail);
            Assert.True(finding.Confident);
        }

        [Theory]
        [InlineData(21, true)]
        [InlineData(20, false)]
        public void ControlFlowIsFoundByMoreThanTwentyHeavySwitches(int heavy, bool found)
        {
            var module = NewModule();
            var type = AddType(module, "Flow");
            for (int i = 0; i < heavy; i++)
            {
                var target = OpCodes.Nop.ToInstruction();
                // Each method is ldc.i4.0, a one-target switch, 28 nops, the target nop and ret:
                // 32 instructions.
                AddMethod(type, "M" + i, new[] { OpCodes.Ldc_I4_0.ToInstruction(), OpCodes.Switch.ToInstruction(new[] { target }) }
                    .Concat(Enumerable.Range(0, 28).Select(_ => OpCodes.Nop.ToInstruction())).Concat(new[] { target }).ToArray());
            }

            var finding = Find(Scan(module), GetString169());

            // 21 such methods give a detail formatted with 21 and 20 give no finding, so the count
            // must pass twenty; both control-flow tests expect the same finding name,
            // GetString169, with different detail formats.
            Assert.Equal(found ? string.Format(GetString172(), heavy) : null, finding?.Detail);
        }

        [Fact]
        public void ReferenceProxiesAreDelegatesWhoseCctorCallsTheCreator()
        {
            var module = NewModule();
            var creator = AddMethod(AddType(module, "Creator"), "Create", module.CorLibTypes.Void, new[] { Named(GetString375()) });
            // A namespace of GetString351 and a System.MulticastDelegate base make the type a
            // delegate for DotNetUtils.DerivesFromDelegate.
            var proxy = AddType(module, "Proxy", GetString351(),
                new TypeRefUser(module, "System", "MulticastDelegate", module.CorLibTypes.AssemblyRef));
            // The proxy's static constructor calls the creator, whose one parameter has the
            // GetString375 type.
            AddMethod(proxy, ".cctor", OpCodes.Call.ToInstruction(creator)).Attributes |=
                MethodAttributes.SpecialName | MethodAttributes.RTSpecialName;

            // One proxy gives GetString175 formatted with 1.
            Assert.Equal(string.Format(GetString175(), 1), Find(Scan(module), GetString173()).Detail);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AntiDecompilerNeedsBothInt32Methods(bool both)
        {
            var module = NewModule();
            var type = AddType(module, "Anti");
            // The static field's type and two Int32-taking methods returning GetString375 and
            // GetString376 form the evidence; when both return GetString375, no finding is made.
            type.Fields.Add(new FieldDefUser("f", new FieldSig(Named(GetString382())), FieldAttributes.Static));
            AddMethod(type, "A", Named(GetString375()), new[] { module.CorLibTypes.Int32 });
            AddMethod(type, "B", Named(both ? GetString376() : GetString375()), new[] { module.CorLibTypes.Int32 });

            var finding = Find(Scan(module), GetString176());

            // The detail is GetString178 followed by the type name.
            Assert.Equal(both ? GetString178() + "Anti" : null, finding?.Detail);
        }

        [Fact]
        public void AntiAnalysisMarkersGiveIndependentFindings()
        {
            var module = NewModule();
            // The marker sits inside a longer literal, so it is matched as a substring, not as the
            // whole string.
            AddMethod(AddType(module, "Anti"), "Check", OpCodes.Ldstr.ToInstruction("x" + GetString383() + "x"), OpCodes.Pop.ToInstruction());
            var report = Scan(module);
            Assert.NotNull(Find(report, GetString179()));
            Assert.Null(Find(report, GetString181()));

            // Types[1] is Anti, since Types[0] is the global module type; swapping the literal to
            // the second marker moves the finding, so the two markers are checked apart.
            module.Types[1].Methods[0].Body.Instructions[0].Operand = GetString384();
            report = Scan(module);
            Assert.Null(Find(report, GetString179()));
            Assert.NotNull(Find(report, GetString181()));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ResourcesArePrefixedExtractedOrScrambled(bool prefixed)
        {
            var module = NewModule();
            // Only the first resource's name varies; "b" is never prefixed.
            module.Resources.Add(new EmbeddedResource(prefixed ? GetString352() + "a" : "a", new byte[] { 1 }));
            module.Resources.Add(new EmbeddedResource("b", new byte[] { 1 }));
            var type = AddType(module, "Res");
            var extract = AddMethod(type, GetString186());
            var scrambled = AddMethod(type, GetString187());
            AddMethod(type, "Use", OpCodes.Call.ToInstruction(extract), OpCodes.Call.ToInstruction(scrambled));

            var report = Scan(module);

            // With the prefix, GetString183 carries 1 and GetString188 is absent; without it,
            // GetString188 appears instead, while GetString191 carries 2 in both cases.
            Assert.Equal(prefixed ? string.Format(GetString185(), 1) : null, Find(report, GetString183())?.Detail);
            Assert.Equal(!prefixed, Find(report, GetString188()) != null);
            Assert.Equal(string.Format(GetString193(), 2), Find(report, GetString191()).Detail);
        }

        [Fact]
        public void ObfuscatorSignatureIsAnAssemblyAttribute()
        {
            var module = NewModule();
            var attribute = AddType(module, GetString387(), "", module.CorLibTypes.GetTypeRef("System", "Attribute"));
            var ctor = new MethodDefUser(".ctor", MethodSig.CreateInstance(module.CorLibTypes.Void),
                MethodAttributes.Public | MethodAttributes.SpecialName | MethodAttributes.RTSpecialName);
            attribute.Methods.Add(ctor);
            // Applied to the assembly, not the module, so the detector finds it only through its
            // concatenation with the assembly's attributes.
            module.Assembly.CustomAttributes.Add(new CustomAttribute(ctor));

            Assert.NotNull(Find(Scan(module), GetString194()));
        }

        [Theory]
        [InlineData(20, 3, true)]
        [InlineData(14, 2, false)]
        public void NameObfuscationNeedsFifteenPercent(int names, int obfuscated, bool found)
        {
            var module = NewModule();
            for (int i = 0; i < names; i++)
                AddType(module, (i < obfuscated ? "\u0001" : "T") + i);

            var finding = Find(Scan(module), GetString197());

            // 3 of 20 added types is 15 percent, the value the detail carries; 2 of 14 is about
            // 14.3 percent and gives no finding.
            Assert.Equal(found ? string.Format(GetString199(), 15) : null, finding?.Detail);
        }

        [Fact]
        public void ExtrasReportMarkerPublicKeyAndNativeCode()
        {
            var module = NewModule();
            // A 160-byte key of bytes 0 to 159; the report's detail must equal the string form of
            // the token dnlib computes from it.
            var key = new PublicKey(Enumerable.Range(0, 160).Select(i => (byte)i).ToArray());
            module.Assembly.PublicKey = key;
            module.Assembly.Attributes |= AssemblyAttributes.PublicKey;
            // Zero COR20 flags leave ILOnly unset, the only setup step here for the third finding
            // checked below.
            module.Cor20HeaderFlags = 0;
            // The marker string still matches with a trailing character after it.
            AddMethod(AddType(module, "Info"), "I", OpCodes.Ldstr.ToInstruction(GetString386() + "!"), OpCodes.Pop.ToInstruction());

            var report = Scan(module);

            Assert.NotNull(Find(report, GetString200()));
            Assert.Equal(key.Token.ToString(), Find(report, GetString203()).Detail);
            Assert.NotNull(Find(report, GetString205()));
        }

        /// <summary>Only the DOS header, the PE signature, the file header and the optional header.</summary>
        private static byte[] PeHeaders(bool is64, bool dll)
        {
            // 512 zero bytes; every field not set below stays zero, including every data
            // directory, so the image has no CLR header.
            var bytes = new byte[512];
            bytes[0] = (byte)'M';
            bytes[1] = (byte)'Z';
            // e_lfanew at 0x3C points to the PE signature at 0x40, and the two zero bytes after it
            // complete the four-byte signature.
            BitConverter.GetBytes(0x40).CopyTo(bytes, 0x3C);
            bytes[0x40] = (byte)'P';
            bytes[0x41] = (byte)'E';
            // The file header starts at 0x44 with Machine: 0x8664 for x64, 0x14C for x86.
            BitConverter.GetBytes((ushort)(is64 ? 0x8664 : 0x14C)).CopyTo(bytes, 0x44);
            // SizeOfOptionalHeader at 0x54: 240 bytes for PE32+, 224 for PE32.
            BitConverter.GetBytes((ushort)(is64 ? 240 : 224)).CopyTo(bytes, 0x54);
            // Characteristics at 0x56: 0x0102 sets executable image and 32-bit machine, and 0x2000
            // marks a DLL.
            BitConverter.GetBytes((ushort)(0x0102 | (dll ? 0x2000 : 0))).CopyTo(bytes, 0x56);
            // The optional header starts at 0x58; its magic is 0x20B for PE32+ and 0x10B for PE32.
            BitConverter.GetBytes((ushort)(is64 ? 0x20B : 0x10B)).CopyTo(bytes, 0x58);
            // NumberOfRvaAndSizes lies 92 bytes into a PE32 optional header and 108 bytes into a
            // PE32+ one; it is set to 16 directories, all left zero.
            BitConverter.GetBytes(16).CopyTo(bytes, 0x58 + (is64 ? 108 : 92));
            return bytes;
        }

        [Theory]
        [InlineData(false, true)]
        [InlineData(true, false)]
        public void UnloadableImageGivesHeaderFactsAndPacking(bool is64, bool dll)
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".bin");
            File.WriteAllBytes(path, PeHeaders(is64, dll));
            // No metadata loads, so the report holds only header facts: the file name without
            // extension as the assembly name, and a single Packing finding.
            var report = ProtectionScanner.Scan(path);
            File.Delete(path);

            Assert.Null(report.Error);
            Assert.False(report.IsManaged);
            Assert.Equal(is64, report.Is64Bit);
            // The 64-bit image expects the same architecture as a managed AMD64 module, and the
            // 32-bit one that of I386 with Bit32Required.
            Assert.Equal(is64 ? GetString149() : GetString148(), report.Architecture);
            Assert.Equal(dll, report.IsDll);
            Assert.Equal(Path.GetFileNameWithoutExtension(path), report.AssemblyName);
            var finding = Assert.Single(report.Findings);
            Assert.Equal(FindingKind.Packing, finding.Kind);
            Assert.Equal(GetString152(), finding.Detail);
        }

        [Fact]
        public void UnreadableFilesGiveAnErrorAndNoException()
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".bin");
            // This path was never written, so the scan has to return an error in the report
            // instead of throwing.
            Assert.NotNull(ProtectionScanner.Scan(path).Error);

            // An empty file fails the module load and then the header parse.
            File.WriteAllBytes(path, new byte[0]);
            var empty = ProtectionScanner.Scan(path);
            File.Delete(path);

            Assert.StartsWith(GetString153(), empty.Error);
            Assert.Empty(empty.Findings);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void LoadedModuleIsPackedOnlyWhenSaid(bool packed)
        {
            var path = Write(NewModule());
            ProtectionReport report;
            // The caller loads and disposes the module; disposing before the delete releases the
            // file that the loaded module holds.
            using (var module = ModuleDefMD.Load(path))
                report = ProtectionScanner.ScanLoadedModule(module, packed);
            File.Delete(path);

            Assert.Equal(packed ? GetString154() : null, report.Findings.SingleOrDefault(f => f.Name == GetString150())?.Detail);
        }

        [Fact]
        public void ThrowingDetectorDoesNotStopTheOthers()
        {
            // A field written without a signature is read back without a type, so the
            // anti-decompiler detector throws on it; the anti-analysis detector runs after it.
            var module = NewModule();
            var type = AddType(module, "Anti");
            type.Fields.Add(new FieldDefUser("f", null, FieldAttributes.Static));
            AddMethod(type, "Check", OpCodes.Ldstr.ToInstruction(GetString383()), OpCodes.Pop.ToInstruction());

            // Find also asserts that Error is null, so the throw is neither reported as an error
            // nor allowed to stop the anti-analysis finding.
            Assert.NotNull(Find(Scan(module), GetString179()));
        }
    }
}
