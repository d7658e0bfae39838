/*
 * Holds a key and value pair as raw native pointers.
 */
using System;

namespace detector
{
    public struct ParamPair
    {
        public IntPtr Key;
        public IntPtr Value;
    }
}
