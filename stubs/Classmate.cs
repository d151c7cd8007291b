// Stand-in for the Classmate framework (Classmate, Classmate_Gui, Classmate_Function) and VO's GUI classes (VO):
// just the members that src/ calls, with windows that have no screen.
using System;
using System.IO;
using VOWin32APILibrary;
namespace Classmate {
    public unsafe class cResourceID {
        public readonly void* HInstance;
        /// <summary>The name as an ANSI string in native memory.</summary>
        public readonly IntPtr Address;
        public cResourceID(string cName, void* hInstance = null) {
            HInstance = hInstance;
            Address = XSharp.RT.Functions.StringAlloc(cName);
        }
        ~cResourceID() {
            XSharp.RT.Functions.MemFree(Address);
        }
    }
    public class cWindow {
        private static int nLastHandle;
        private readonly IntPtr hWnd = (IntPtr)System.Threading.Interlocked.Increment(ref nLastHandle);
        public int nRepaints;
        public virtual IntPtr Handle() => hWnd;
        public virtual void Repaint() => nRepaints++;
    }
}
namespace Classmate_Gui {
    public static unsafe class Functions {
        /// <summary>The entries of the colour table: biClrUsed, else 2 to the power biBitCount up to 8 bits, else 0.</summary>
        public static int DIBColors(_WINBITMAPINFOHEADER* pHeader) {
            if (pHeader->biClrUsed != 0) {
                return (int)pHeader->biClrUsed;
            }
            return pHeader->biBitCount <= 8 ? 1 << pHeader->biBitCount : 0;
        }
        /// <summary>A palette made from the colour table (blue, green, red, reserved), null without one.</summary>
        public static void* DIBPalette(_WINBITMAPINFO* pInfo) {
            int nColors = DIBColors(&pInfo->bmiHeader);
            if (nColors == 0) {
                return null;
            }
            byte* pTable = (byte*)pInfo + pInfo->bmiHeader.biSize;
            byte* pLog = (byte*)XSharp.RT.Functions.MemAlloc(4U + 4U * (uint)nColors);
            ((ushort*)pLog)[0] = 0x300;
            ((ushort*)pLog)[1] = (ushort)nColors;
            for (int i = 0; i < nColors; i++) {
                pLog[4 + 4 * i] = pTable[4 * i + 2];
                pLog[5 + 4 * i] = pTable[4 * i + 1];
                pLog[6 + 4 * i] = pTable[4 * i];
            }
            void* hPalette = VOWin32APILibrary.Functions.CreatePalette(pLog);
            XSharp.RT.Functions.MemFree((IntPtr)pLog);
            return hPalette;
        }
        /// <summary>Breaks out: throws the error that it was given.</summary>
        public static XSharp.__Usual TrapError(params XSharp.__Usual[] args) => throw (Exception)XSharp.__Usual.ToObject(args[0]);
    }
}
namespace Classmate_Function {
    public static class Functions {
        public static string cmGetTempFileName(string cPrefix, string cExtension) => Path.Combine(Path.GetTempPath(), cPrefix + Guid.NewGuid().ToString("N") + cExtension);
        public static bool cmDeleteFile(string cFile) {
            File.Delete(cFile);
            return true;
        }
        public static void ThrowOutOfMemoryError(string cWhere) => throw new OutOfMemoryException("Out of memory in " + cWhere);
    }
}
namespace VO {
    public class DataWindow {
        private readonly Classmate.cWindow oSurface = new Classmate.cWindow();
        public Classmate.cWindow __GetFormSurface() => oSurface;
    }
}
