using System;

namespace NETReactorSlayer.Core.Analysis
{
    internal static class ScanCleanup
    {
        /// <summary>
        /// Frees what the last scan left behind: a full collection that waits for pending
        /// finalizers, so the module's mapped memory is released before the next scan.
        /// </summary>
        internal static void Run()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
    }
}
