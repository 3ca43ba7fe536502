/*
 * Runs ProtectionScanner.Scan on each command-line argument and writes one line of image facts, an
 * error line only when Error is set, then one line per finding.
 */
using System;
using NETReactorSlayer.Core.Analysis;

// Scans each path given and prints its report.
foreach (var path in args)
{
    var r = ProtectionScanner.Scan(path);
    Console.WriteLine($"{r.FilePath}: managed {r.IsManaged}, name {r.AssemblyName}, version {r.AssemblyVersion}, " +
                      $"runtime {r.RuntimeVersion}, dll {r.IsDll}, 64-bit {r.Is64Bit}, {r.Architecture}, " +
                      $"{r.TypeCount} types, {r.MethodCount} methods");
    if (r.Error != null)
        Console.WriteLine($"  error: {r.Error}");
    foreach (var f in r.Findings)
        Console.WriteLine($"  {f.Kind}: {f.Name} - {f.Description} ({f.Detail}), confident {f.Confident}");
}
