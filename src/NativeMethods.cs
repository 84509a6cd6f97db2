/*
 * Declares psapi's EmptyWorkingSet, which trims a process's working set.
 */
using System;
using System.Runtime.InteropServices;

namespace GaldaVex
{
    internal static class NativeMethods
    {
        [DllImport("psapi.dll")]
        public static extern bool EmptyWorkingSet(IntPtr hProcess);
    }
}
