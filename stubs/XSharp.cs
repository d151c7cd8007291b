// Stand-in for X#'s runtime (XSharp.Core, XSharp.RT): a small working replacement of just what src/ calls.
// A string that holds bytes holds one byte per char (Latin-1) wherever strings meet memory or files.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
namespace XSharp {
    /// <summary>A value that holds any object; _NIL holds none.</summary>
    public readonly struct __Usual {
        private readonly object oValue;
        public static readonly __Usual _NIL = default;
        public __Usual(object oValue) { this.oValue = oValue; }
        public static object ToObject(__Usual u) => u.oValue;
        public static explicit operator string(__Usual u) => (string)u.oValue;
        public static explicit operator Codeblock(__Usual u) => (Codeblock)u.oValue;
        public static unsafe explicit operator void*(__Usual u) => (void*)(IntPtr)u.oValue;
    }
    /// <summary>A pointer to a zero-terminated ANSI string.</summary>
    public readonly struct __Psz {
        public readonly IntPtr Address;
        public __Psz(IntPtr pAddress) { Address = pAddress; }
    }
    public abstract class Codeblock {
        public readonly int nParams;
        protected Codeblock(int nParams) { this.nParams = nParams; }
        public abstract __Usual Eval(params __Usual[] args);
    }
}
namespace XSharp.Internal {
    public sealed class ClipperCallingConventionAttribute : Attribute {
        public ClipperCallingConventionAttribute(string[] aNames) { }
    }
}
namespace XSharp.Core {
    public static class Functions {
        public static readonly IntPtr F_ERROR = (IntPtr)(-1);
        internal static readonly ConcurrentDictionary<IntPtr, FileStream> oFiles = new ConcurrentDictionary<IntPtr, FileStream>();
        private static int nLastHandle;
        [ThreadStatic] private static uint nFoundSize;
        /// <summary>
        /// A null string throws here, where X#'s SLen returns 0.
        /// </summary>
        public static uint SLen(string c) => (uint)c.Length;
        /// <summary>
        /// nAttr is ignored and cFile is looked up as one exact path with no wildcard search,
        /// unlike X#'s FFirst, which matches patterns and filters by the attributes given.
        /// </summary>
        public static bool FFirst(string cFile, uint nAttr) {
            FileInfo oInfo = new FileInfo(cFile);
            nFoundSize = oInfo.Exists ? (uint)oInfo.Length : 0U;
            return oInfo.Exists;
        }
        public static uint FSize() => nFoundSize;
        /// <summary>Mode 0 reads, 1 writes, 2 both; F_ERROR when the file can't be opened.</summary>
        public static IntPtr FOpen2(string cFile, uint nMode) {
            FileAccess[] aAccess = { FileAccess.Read, FileAccess.Write, FileAccess.ReadWrite };
            try {
                // Only the two low bits of nMode are used, so any sharing flags in it are ignored
                // and the file is always opened shared for reading and writing. Failure only
                // returns F_ERROR and does not set the error that X#'s FError reports.
                FileStream oFile = new FileStream(cFile, FileMode.Open, aAccess[Math.Min(nMode & 3, 2)], FileShare.ReadWrite);
                IntPtr hFile = (IntPtr)System.Threading.Interlocked.Increment(ref nLastHandle);
                oFiles[hFile] = oFile;
                return hFile;
            } catch (Exception) {
                return F_ERROR;
            }
        }
        public static bool FEof(IntPtr hFile) => oFiles[hFile].Position >= oFiles[hFile].Length;
        public static unsafe uint FWrite(IntPtr hFile, string c) {
            fixed (byte* p = Encoding.Latin1.GetBytes(c)) {
                return XSharp.RT.Functions.FWrite3(hFile, (IntPtr)p, (uint)c.Length);
            }
        }
        public static bool FClose(IntPtr hFile) {
            if (!oFiles.TryRemove(hFile, out FileStream oFile)) {
                return false;
            }
            oFile.Dispose();
            return true;
        }
        public static string DW2Bin(uint n) => Encoding.Latin1.GetString(BitConverter.GetBytes(n));
    }
}
namespace XSharp.RT {
    public static class Functions {
        [ThreadStatic] private static Codeblock oErrorBlock;
        public static unsafe string Psz2String(__Psz p) => p.Address == IntPtr.Zero ? null : Encoding.Latin1.GetString(MemoryMarshal.CreateReadOnlySpanFromNullTerminated((byte*)p.Address));
        public static int Min(int n1, int n2) => Math.Min(n1, n2);
        public static double Round(double n, int nDecimals) => Math.Round(n, nDecimals, MidpointRounding.AwayFromZero);
        public static bool IsNil(__Usual u) => __Usual.ToObject(u) == null;
        public static bool IsString(__Usual u) => __Usual.ToObject(u) is string;
        public static bool IsPtr(__Usual u) => __Usual.ToObject(u) is IntPtr;
        public static bool IsObject(__Usual u) => __Usual.ToObject(u) is object o && !(o is string) && !o.GetType().IsValueType;
        public static bool Empty(string c) => string.IsNullOrWhiteSpace(c);
        /// <summary>Sets the error block and returns the one before, NIL when none.</summary>
        public static __Usual ErrorBlock(Codeblock oBlock) {
            __Usual uOld = new __Usual(oErrorBlock);
            oErrorBlock = oBlock;
            return uOld;
        }
        /// <summary>Evaluates the code block; an exception raised inside goes to the error block in force.</summary>
        public static __Usual Eval(__Usual uBlock) {
            try {
                return ((Codeblock)uBlock).Eval();
            } catch (Exception e) when (oErrorBlock != null) {
                return oErrorBlock.Eval(new __Usual(e));
            }
        }
        public static unsafe IntPtr MemAlloc(uint n) => (IntPtr)NativeMemory.AllocZeroed(n);
        public static unsafe void MemFree(IntPtr p) => NativeMemory.Free((void*)p);
        public static unsafe void MemCopy(IntPtr pDest, IntPtr pSource, uint n) => Buffer.MemoryCopy((void*)pSource, (void*)pDest, n, n);
        public static unsafe void MemCopyString(IntPtr pDest, string c, uint n) => Encoding.Latin1.GetBytes(c.AsSpan(0, (int)n), new Span<byte>((void*)pDest, (int)n));
        public static unsafe IntPtr StringAlloc(string c) {
            IntPtr p = MemAlloc((uint)c.Length + 1);
            MemCopyString(p, c, (uint)c.Length);
            return p;
        }
        /// <summary>FRead3 and FWrite3 return the bytes read or written, 0 when the handle can't do it.</summary>
        public static unsafe uint FRead3(IntPtr hFile, IntPtr p, uint n) {
            try {
                return (uint)XSharp.Core.Functions.oFiles[hFile].ReadAtLeast(new Span<byte>((void*)p, (int)n), (int)n, false);
            } catch (Exception) {
                return 0U;
            }
        }
        public static unsafe uint FWrite3(IntPtr hFile, IntPtr p, uint n) {
            try {
                XSharp.Core.Functions.oFiles[hFile].Write(new ReadOnlySpan<byte>((void*)p, (int)n));
                return n;
            } catch (Exception) {
                return 0U;
            }
        }
        /// <summary>Origin 0 is the start, 1 the current position, 2 the end; returns the new position.</summary>
        public static long FSeek(IntPtr hFile, int nOffset, int nOrigin) => XSharp.Core.Functions.oFiles[hFile].Seek(nOffset, (SeekOrigin)nOrigin);
        public static string ClassName(object o) => o.GetType().Name.ToUpperInvariant();
        /// <summary>The first named class is the second or inherits from it; the class is looked up among the loaded types.</summary>
        public static bool IsClassOf(string cClass, string cParent) => AppDomain.CurrentDomain.GetAssemblies().SelectMany(oAssembly => {
            try { return oAssembly.GetTypes(); } catch (Exception) { return Type.EmptyTypes; }
        }).Any(oType => string.Equals(oType.Name, cClass, StringComparison.OrdinalIgnoreCase) && InheritsFrom(oType, cParent));
        public static bool IsInstanceOf(object o, string cClass) => InheritsFrom(o.GetType(), cClass);
        private static bool InheritsFrom(Type oType, string cClass) {
            for (; oType != null; oType = oType.BaseType) {
                if (string.Equals(oType.Name, cClass, StringComparison.OrdinalIgnoreCase)) {
                    return true;
                }
            }
            return false;
        }
        /// <summary>Calls the object's method of that name with no arguments, or reads its property.</summary>
        public static __Usual Send(__Usual u, string cName) {
            object o = __Usual.ToObject(u);
            System.Reflection.MethodInfo oMethod = o.GetType().GetMethod(cName, Type.EmptyTypes);
            return new __Usual(oMethod != null ? oMethod.Invoke(o, null) : o.GetType().GetProperty(cName).GetValue(o));
        }
        public static void UnRegisterAxit(object o) => GC.SuppressFinalize(o);
    }
}
