// Stand-in for the Win32 API declarations (VOWin32APILibrary). GDI is a renderer and a device, so it is a
// plain stand-in that draws nothing: a DC is a DeviceContext in native memory that keeps what was done to it.
// Resources are the manifest resources of the loaded assemblies; a bitmap resource is a packed DIB.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
namespace VOWin32APILibrary {
    [StructLayout(LayoutKind.Sequential)]
    public struct _WINBITMAPINFOHEADER {
        public uint biSize;
        public int biWidth, biHeight;
        public ushort biPlanes, biBitCount;
        public uint biCompression, biSizeImage;
        public int biXPelsPerMeter, biYPelsPerMeter;
        public uint biClrUsed, biClrImportant;
    }
    [StructLayout(LayoutKind.Sequential)]
    public struct _WINBITMAPINFO {
        public _WINBITMAPINFOHEADER bmiHeader;
        public uint bmiColors; // the first entry of the colour table
    }
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    public struct _WINBITMAPFILEHEADER {
        public ushort bfType;
        public uint bfSize;
        public ushort bfReserved1, bfReserved2;
        public uint bfOffBits;
    }
    [StructLayout(LayoutKind.Sequential)]
    public struct _winRECT {
        public int left, top, right, bottom;
    }
    /// <summary>What a DC of this stand-in holds.</summary>
    public unsafe struct DeviceContext {
        public int nBitsPixel;
        public int nStretchMode;
        public void* hPalette;
        public _winRECT rcDrawn, rcSource; // the destination and source of the last StretchDIBits
        public void* hDrawPalette; // the palette selected when it ran
    }
    public static unsafe class Functions {
        private static readonly Dictionary<string, IntPtr> oResources = new Dictionary<string, IntPtr>();
        public static void* CreateDC(XSharp.__Psz pDriver, XSharp.__Psz pDevice, XSharp.__Psz pPort, void* pInitData) {
            DeviceContext* pDC = (DeviceContext*)XSharp.RT.Functions.MemAlloc((uint)sizeof(DeviceContext));
            pDC->nBitsPixel = 32;
            return pDC;
        }
        public static bool DeleteDC(void* hDC) {
            XSharp.RT.Functions.MemFree((IntPtr)hDC);
            return hDC != null;
        }
        public static int GetDeviceCaps(void* hDC, int nIndex) => nIndex == 12 ? ((DeviceContext*)hDC)->nBitsPixel : 0;
        public static int SetStretchBltMode(void* hDC, int nMode) {
            int nOld = ((DeviceContext*)hDC)->nStretchMode;
            ((DeviceContext*)hDC)->nStretchMode = nMode;
            return nOld;
        }
        /// <summary>A palette is a copy of the LOGPALETTE (version, entry count, entries) in native memory.</summary>
        public static void* CreatePalette(void* pLogPalette) {
            uint l = 4U + 4U * ((ushort*)pLogPalette)[1];
            IntPtr p = XSharp.RT.Functions.MemAlloc(l);
            XSharp.RT.Functions.MemCopy(p, (IntPtr)pLogPalette, l);
            return (void*)p;
        }
        public static void* CreateHalftonePalette(void* hDC) {
            ushort* p = (ushort*)XSharp.RT.Functions.MemAlloc(4U);
            p[0] = 0x300;
            return p;
        }
        public static void* SelectPalette(void* hDC, void* hPalette, bool lForceBackground) {
            void* hOld = ((DeviceContext*)hDC)->hPalette;
            ((DeviceContext*)hDC)->hPalette = hPalette;
            return hOld;
        }
        public static uint RealizePalette(void* hDC) => 0U;
        public static bool DeleteObject(void* hObject) {
            XSharp.RT.Functions.MemFree((IntPtr)hObject);
            return hObject != null;
        }
        public static int StretchDIBits(void* hDC, int nX, int nY, int nWidth, int nHeight, int nSrcX, int nSrcY, int nSrcWidth, int nSrcHeight, void* pBits, _WINBITMAPINFO* pInfo, uint nUsage, uint nRop) {
            DeviceContext* pDC = (DeviceContext*)hDC;
            pDC->rcDrawn = new _winRECT { left = nX, top = nY, right = nX + nWidth, bottom = nY + nHeight };
            pDC->rcSource = new _winRECT { left = nSrcX, top = nSrcY, right = nSrcX + nSrcWidth, bottom = nSrcY + nSrcHeight };
            pDC->hDrawPalette = pDC->hPalette;
            return nSrcHeight;
        }
        /// <summary>The handle of the manifest resource of that name in a loaded assembly: its size, then its bytes.</summary>
        public static void* FindResource(void* hInstance, XSharp.__Psz pName, XSharp.__Psz pType) {
            string cName = XSharp.RT.Functions.Psz2String(pName);
            lock (oResources) {
                if (!oResources.TryGetValue(cName, out IntPtr p)) {
                    using Stream oStream = AppDomain.CurrentDomain.GetAssemblies().Where(oAssembly => !oAssembly.IsDynamic).Select(oAssembly => oAssembly.GetManifestResourceStream(cName)).FirstOrDefault(o => o != null);
                    if (oStream == null) {
                        return null;
                    }
                    byte[] aBytes = new byte[oStream.Length];
                    oStream.ReadExactly(aBytes);
                    p = XSharp.RT.Functions.MemAlloc((uint)aBytes.Length + 4U);
                    *(uint*)p = (uint)aBytes.Length;
                    Marshal.Copy(aBytes, 0, p + 4, aBytes.Length);
                    oResources[cName] = p;
                }
                return (void*)p;
            }
        }
        public static void* LoadResource(void* hInstance, void* hResInfo) => hResInfo;
        public static void* LockResource(void* hResData) => (byte*)hResData + 4;
        public static uint SizeofResource(void* hInstance, void* hResInfo) => *(uint*)hResInfo;
    }
}
