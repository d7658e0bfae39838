/*
 * Wraps two native entry points of ludp.dll, loaded from the assembly's own directory, so callers
 * can pass managed values. Each wrapper copies its input into unmanaged memory, makes the call,
 * frees that memory and returns the native int result unchanged. Initialize2 copies one config
 * struct, while TrackEvent turns a list of string pairs into a contiguous array of BSTR pairs.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace InstallationApp
{
    public sealed class NativeMethods
    {
        private const string DllName = "ludp.dll";

        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        [DllImport(DllName, CharSet = CharSet.Unicode, EntryPoint = "initialize2")]
        private static extern int initialize2(IntPtr hWnd, IntPtr config);

        /// <summary>
        /// Copies config into a heap block sized to the struct so the native side receives a
        /// pointer; the block is released once the call returns, so native code cannot keep using
        /// that pointer.
        /// </summary>
        public static int Initialize2(IntPtr hWnd, LUDP_CONFIG config)
        {
            IntPtr unmanagedPointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(LUDP_CONFIG)));
            Marshal.StructureToPtr(config, unmanagedPointer, true);

            int result = initialize2(hWnd, unmanagedPointer);

            Marshal.FreeHGlobal(unmanagedPointer);

            return result;
        }

        public delegate void TRACKEVENT_CALLBACK(int errorCode);

        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        [DllImport(DllName, CharSet = CharSet.Unicode, EntryPoint = "trackEvent2")]
        private static extern int TrackEvent2(string sCategory, string sAction, string sLabel, int iValue, int iPairCount, IntPtr pPairs);

        /// <summary>
        /// Builds one ParamPair per tuple, each holding two BSTR pointers, and passes the count
        /// alongside; three tuples give six BSTRs and a block three structs long.
        /// </summary>
        public static int TrackEvent(string sCategory, string sAction, string sLabel, int iValue, List<(string, string)> listParams)
        {
            int paramCount = listParams.Count;

            ParamPair[] pairs = new ParamPair[paramCount];
            for (int i = 0; i < paramCount; i++)
            {
                pairs[i].Key = Marshal.StringToBSTR(listParams[i].Item1);
                pairs[i].Value = Marshal.StringToBSTR(listParams[i].Item2);
            }
            IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ParamPair)) * paramCount);
            for (int i = 0; i < pairs.Length; i++)
            {
                // Entry i starts at the base address plus i times the struct size, so the third
                // entry begins two strides in.
                IntPtr pairPtr = new IntPtr(ptr.ToInt64() + Marshal.SizeOf(typeof(ParamPair)) * i);
                Marshal.StructureToPtr(pairs[i], pairPtr, true);
            }


            int result = TrackEvent2(sCategory, sAction, sLabel, iValue, paramCount, ptr);

            // The block and every BSTR are freed only after the native call, because the copied
            // entries point at those strings.
            Marshal.FreeHGlobal(ptr);
            for (int i = 0; i < pairs.Length; i++)
            {
                Marshal.FreeBSTR(pairs[i].Key);
                Marshal.FreeBSTR(pairs[i].Value);
            }
            return result;
        }
    }
}
