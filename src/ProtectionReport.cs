/*
 * Plain result types for ProtectionScanner: a mutable per-file report that the scan fills property
 * by property and that holds a list of findings, each an immutable record of name, description,
 * kind, detail and a confidence flag.
 */
using System.Collections.Generic;

namespace NETReactorSlayer.Core.Analysis
{
    /// <summary>What ProtectionScanner found in one file: image facts and findings.</summary>
    public class ProtectionReport
    {
        public string FilePath { get; set; }
        /// <summary>
        /// Null after a successful scan; the tests expect it set for a missing or an empty file,
        /// where the findings stay empty.
        /// </summary>
        public string Error { get; set; }
        public bool IsManaged { get; set; }
        public string AssemblyName { get; set; }
        public string AssemblyVersion { get; set; }
        public string RuntimeVersion { get; set; }
        public bool IsDll { get; set; }
        public bool Is64Bit { get; set; }
        public string Architecture { get; set; }
        public int TypeCount { get; set; }
        public int MethodCount { get; set; }
        /// <summary>
        /// Getter-only and created with the report, so it starts empty rather than null, and
        /// detectors add to this one list.
        /// </summary>
        public List<ProtectionFinding> Findings { get; } = new List<ProtectionFinding>();
    }

    /// <summary>One protection found by a detector.</summary>
    public class ProtectionFinding
    {
        public ProtectionFinding(string name, string description, FindingKind kind, string detail, bool confident)
        {
            Name = name;
            Description = description;
            Kind = kind;
            Detail = detail;
            Confident = confident;
        }

        public string Name { get; }
        public string Description { get; }
        public FindingKind Kind { get; }
        public string Detail { get; }
        public bool Confident { get; }
    }

    public enum FindingKind
    {
        Packing,
        Encryption,
        Obfuscation,
        AntiAnalysis,
        Embedding,
        Information
    }
}
