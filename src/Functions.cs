/*
 * Loads image bytes into a DIB held in one native memory block (info header, colour table, then
 * bits), writes such a block back out as a bitmap file, and draws it on a device context through
 * StretchDIBits. DIBCreateFromFile reads the whole file and hands the bytes to DIBCreateFromPTR,
 * which copies a bitmap file's contents or decodes other formats with StbImageSharp. The caller
 * owns the returned block and frees it with DIBDelete. The load and save functions record a code
 * and message for the current thread: 0 on success, 1 when the file can't be read, 2 when decoding
 * fails and 3 when writing fails.
 */
using System;
using System.IO;
using StbImageSharp;
using XSharp;
using VOWin32APILibrary;
namespace QuanoTro_VoTools_PaintLib {
    /// <summary>
    /// The paint functions of this library: a DIB is its info header, colour table and bits in one block of
    /// native memory. The last error is kept per thread.
    /// </summary>
    public static class Functions {
        [ThreadStatic] private static int nLastError;
        [ThreadStatic] private static IntPtr pLastErrorMsg;

        /// <summary>
        /// The previous message block is freed before the new one is allocated, so each thread
        /// holds at most one message block.
        /// </summary>
        private static void SetLastError(int nError, string cMessage) {
            nLastError = nError;
            XSharp.RT.Functions.MemFree(pLastErrorMsg);
            pLastErrorMsg = XSharp.RT.Functions.StringAlloc(cMessage);
        }
        public static int CAPaintLastError() => nLastError;
        /// <summary>
        /// The returned pointer wraps the thread's current message block, which the next
        /// SetLastError on that thread frees, so copy the text before calling again.
        /// </summary>
        public static __Psz CAPaintLastErrorMsg() => new __Psz(pLastErrorMsg);
        /// <summary>
        /// A bitmap file keeps its DIB as it is; any other format is decoded into a 32-bit bottom-up DIB.
        /// </summary>
        public static unsafe void* DIBCreateFromPTR(byte* p, int l) {
            byte* pDIB;
            // The bytes must hold the 14-byte file header and an info header after the 'BM'
            // signature. The copy starts at the info header and bfOffBits is not read, so later
            // code expects the bits to follow the colour table directly.
            if (l >= 14 + sizeof(_WINBITMAPINFOHEADER) && p[0] == 'B' && p[1] == 'M') {
                pDIB = (byte*)XSharp.RT.Functions.MemAlloc((uint)l - 14U);
                XSharp.RT.Functions.MemCopy((IntPtr)pDIB, (IntPtr)(p + 14), (uint)l - 14U);
            } else {
                ImageResult oImage;
                try {
                    // Asking for RedGreenBlueAlpha makes Data four bytes a pixel whatever the
                    // source format has.
                    oImage = ImageResult.FromMemory(new ReadOnlySpan<byte>(p, l).ToArray(), ColorComponents.RedGreenBlueAlpha);
                } catch (Exception e) {
                    SetLastError(2, e.Message);
                    return null;
                }
                // A 32-bit row is already a multiple of four bytes, so no padding is needed; width
                // 5 gives 20 bytes a row.
                int nRow = oImage.Width * 4;
                // No colour table is allotted, which matches DIBColors returning 0 for 32 bits
                // when biClrUsed is 0.
                pDIB = (byte*)XSharp.RT.Functions.MemAlloc((uint)(sizeof(_WINBITMAPINFOHEADER) + nRow * oImage.Height));
                _WINBITMAPINFOHEADER* h = (_WINBITMAPINFOHEADER*)pDIB;
                h->biSize = (uint)sizeof(_WINBITMAPINFOHEADER);
                h->biWidth = oImage.Width;
                // A positive height marks the DIB as bottom-up.
                h->biHeight = oImage.Height;
                h->biPlanes = 1;
                h->biBitCount = 32;
                h->biSizeImage = (uint)(nRow * oImage.Height);
                byte* pBits = pDIB + h->biSize;
                for (int nY = 0; nY < oImage.Height; nY++) {
                    for (int nX = 0; nX < nRow; nX += 4) {
                        // Source row nY lands in row Height-1-nY, so with height 4 the top source
                        // row is written at offset 3 * nRow; red and blue are swapped to give
                        // blue, green, red, alpha.
                        byte* pPixel = pBits + (oImage.Height - 1 - nY) * nRow + nX;
                        int nSource = nY * nRow + nX;
                        pPixel[0] = oImage.Data[nSource + 2];
                        pPixel[1] = oImage.Data[nSource + 1];
                        pPixel[2] = oImage.Data[nSource];
                        pPixel[3] = oImage.Data[nSource + 3];
                    }
                }
            }
            SetLastError(0, "");
            return pDIB;
        }
        public static unsafe void* DIBCreateFromFile(__Psz pFile) {
            byte[] aBytes;
            try {
                aBytes = File.ReadAllBytes(XSharp.RT.Functions.Psz2String(pFile));
            } catch (Exception e) {
                SetLastError(1, e.Message);
                return null;
            }
            // The array is pinned only while DIBCreateFromPTR reads it; both of its paths copy
            // into a new block, so the result does not point into aBytes.
            fixed (byte* p = aBytes) {
                return DIBCreateFromPTR(p, aBytes.Length);
            }
        }
        /// <summary>
        /// The block begins with the info header, so the info pointer is the block itself.
        /// </summary>
        public static unsafe void* DIBGetInfo(void* pDIB) => pDIB;
        public static unsafe void DIBDelete(void* pDIB) => XSharp.RT.Functions.MemFree((IntPtr)pDIB);
        /// <summary>The info header and colour table: where the bits start.</summary>
        private static unsafe int DIBHeaderSize(_WINBITMAPINFOHEADER* h) => (int)h->biSize + 4 * Classmate_Gui.Functions.DIBColors(h);
        private static unsafe int DIBBitsSize(_WINBITMAPINFOHEADER* h) {
            if (h->biSizeImage != 0) {
                return (int)h->biSizeImage;
            }
            // Each row is rounded up to a 32-bit boundary: width 6 at 24 bits is 144 bits, (144 +
            // 31) / 32 * 4 = 20 bytes. The absolute height is used because a negative height marks
            // a top-down DIB.
            return (h->biWidth * h->biBitCount + 31) / 32 * 4 * Math.Abs(h->biHeight);
        }
        /// <summary>
        /// Writes a bitmap file whatever the name's extension; the last error tells whether it succeeded.
        /// </summary>
        public static unsafe void DIBSaveAs(void* pDIB, __Psz pFile) {
            _WINBITMAPINFOHEADER* h = (_WINBITMAPINFOHEADER*)pDIB;
            int nHead = DIBHeaderSize(h);
            int l = nHead + DIBBitsSize(h);
            _WINBITMAPFILEHEADER oHead = default;
            oHead.bfType = 19778;
            oHead.bfSize = (uint)(sizeof(_WINBITMAPFILEHEADER) + l);
            // The bits start after the file header, the info header and the colour table.
            oHead.bfOffBits = (uint)(sizeof(_WINBITMAPFILEHEADER) + nHead);
            try {
                using (FileStream oFile = File.Create(XSharp.RT.Functions.Psz2String(pFile))) {
                    // With Pack = 2 the file header takes 14 bytes; the header, colour table and
                    // bits then go out as one span.
                    oFile.Write(new ReadOnlySpan<byte>(&oHead, sizeof(_WINBITMAPFILEHEADER)));
                    oFile.Write(new ReadOnlySpan<byte>(pDIB, l));
                }
                SetLastError(0, "");
            } catch (Exception e) {
                SetLastError(3, e.Message);
            }
        }
        public static unsafe void DIBShowExDC(void* pDIB, void* hDC, int nX, int nY, int nStartCol, int nStartRow, int nWidth, int nHeight) {
            int nDIBHeight = ((_WINBITMAPINFOHEADER*)pDIB)->biHeight;
            // Unscaled; nStartRow counts from the top, a bottom-up DIB's source rows from the bottom.
            DIBDrawDC(pDIB, hDC, nX, nY, nWidth, nHeight, nStartCol, nDIBHeight > 0 ? nDIBHeight - nStartRow - nHeight : nStartRow, nWidth, nHeight);
        }
        public static unsafe void DIBStretchDrawDC(void* pDIB, void* hDC, int nX, int nY, int nWidth, int nHeight) {
            _WINBITMAPINFOHEADER* h = (_WINBITMAPINFOHEADER*)pDIB;
            // The whole image, with its height made positive, is scaled into the given rectangle.
            DIBDrawDC(pDIB, hDC, nX, nY, nWidth, nHeight, 0, 0, h->biWidth, Math.Abs(h->biHeight));
        }
        private static unsafe void DIBDrawDC(void* pDIB, void* hDC, int nX, int nY, int nWidth, int nHeight, int nSrcX, int nSrcY, int nSrcWidth, int nSrcHeight) {
            // 0 is DIB_RGB_COLORS and 0x00CC0020 SRCCOPY.
            VOWin32APILibrary.Functions.StretchDIBits(hDC, nX, nY, nWidth, nHeight, nSrcX, nSrcY, nSrcWidth, nSrcHeight, (byte*)pDIB + DIBHeaderSize((_WINBITMAPINFOHEADER*)pDIB), (_WINBITMAPINFO*)pDIB, 0U, 0x00CC0020U);
        }
    }
}
