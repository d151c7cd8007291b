/*
 * Wraps one bitmap handle from an external paint library and a rectangle helper for mouse-tracked
 * selection. cFabImage fills its bitmap from a file, an open file handle, a byte string, a code
 * block's result or a program resource. Every load starts with Destroy, and most load paths end by
 * asking a cWindow parent to repaint. Draw paints the bitmap onto a device context, either clipped
 * or stretched with optional aspect-ratio keeping, while a palette is selected. Clone and
 * Write2OpenFile go through a temporary file written by Write2File. cFabMouseTrackSelection
 * resolves a window handle from its owner and keeps a display device context and a heap-allocated
 * rectangle until Destroy.
 */
using System.Linq;
using XSharp;
using Classmate;
using Classmate_Function;
using Classmate_Gui;
using QuanoTro;
using QuanoTro_VoTools_PaintLib;
using VO;
using VOWin32APILibrary;
using XSharp.RT;
namespace QuanoTro.VoTools.PaintLib {
    /// <summary>
    /// Holds at most one bitmap; a null pBMP means empty, and the guarded properties then return
    /// null or 0 instead of calling the library.
    /// </summary>
    public class cFabImage {
        /// <summary>
        /// Owned library bitmap, released only by Destroy, which also nulls it, so a later Destroy
        /// or load does not free it again.
        /// </summary>
        protected unsafe void* pBMP;
        /// <summary>
        /// Told to repaint after loads, but only when its class passes the cWindow check in
        /// Repaint.
        /// </summary>
        protected object oParent;
        public  virtual unsafe void* _BitmapInfoHeader { 
            get  {
                if (pBMP == null) {
                    return null;

                }
                // Colors, Height, Width and Draw all cast this library pointer to
                // _WINBITMAPINFOHEADER.
                return QuanoTro_VoTools_PaintLib.Functions.DIBGetInfo(this.pBMP);
				
            }
        }
        public  virtual unsafe int Colors { 
            get  {
                if (pBMP == null) {
                    return 0;

                }
                return Classmate_Gui.Functions.DIBColors((_WINBITMAPINFOHEADER*)_BitmapInfoHeader);
				
            }
        }
        public  virtual unsafe int Height { 
            get  {
                if (pBMP == null) {
                    return 0;

                } else  {
                    return ((_WINBITMAPINFOHEADER*)_BitmapInfoHeader)->biHeight;
                }
            }
        }
        public  virtual unsafe bool IsValid { 
            get  {
                return (pBMP != null);
            }
        }
        /// <summary>
        /// CAPaintLastError takes no bitmap, so the value reflects the library's last call from any
        /// instance.
        /// </summary>
        public  virtual int LastError { 
            get  {
                return QuanoTro_VoTools_PaintLib.Functions.CAPaintLastError();
				
            }
        }
        public  virtual string LastErrorMessage { 
            get  {
                return XSharp.RT.Functions.Psz2String(QuanoTro_VoTools_PaintLib.Functions.CAPaintLastErrorMsg());
				
            }
        }
        public  virtual unsafe int Width { 
            get  {
                if (pBMP == null) {
                    return 0;

                } else  {
                    return ((_WINBITMAPINFOHEADER*)_BitmapInfoHeader)->biWidth;
                }
            }
        }
        /// <summary>
        /// A missing first argument becomes NIL, so the image starts with no parent and no bitmap.
        /// </summary>
        [XSharp.Internal.ClipperCallingConvention(new string[] { "oParent" })]  public unsafe cFabImage(params __Usual []args) {
            __Usual oParent = (args != null && args.Length >= 1) ? args[0] : __Usual._NIL;
            this.oParent = __Usual.ToObject(oParent);
            this.pBMP = null;
    }
/// <summary>
/// Frees a bitmap still held when the object is collected.
/// </summary>
~cFabImage() {
    this.Destroy();
}
        
/// <summary>
/// Copies through a temporary file that Write2File fills and LoadFromFile reads back; an empty
/// source yields an empty clone.
/// </summary>
public virtual unsafe cFabImage Clone() {
cFabImage oImg=new cFabImage();
if (this.pBMP == null) {
return oImg;

}
string cTemp=Classmate_Function.Functions.cmGetTempFileName("", "");
this.Write2File(cTemp);
oImg.LoadFromFile(cTemp);
Classmate_Function.Functions.cmDeleteFile(cTemp);
return oImg;
}
public virtual unsafe bool Destroy() {
if (pBMP != null) {
QuanoTro_VoTools_PaintLib.Functions.DIBDelete(this.pBMP);

}
this.pBMP = null;
return true;


}
/// <summary>
/// Width or height below 1 means the bitmap's own size; the result is false only when no bitmap is
/// loaded.
/// </summary>
public virtual unsafe bool Draw(void* hDC, int nX=0, int nY=0, int nWidth=0, int nHeight=0, int nStartCol=0, int nStartRow=0, bool lStretch=false, bool lRetain=false) {
if (pBMP == null) {
return false;

}
_WINBITMAPINFOHEADER*pbInfo=(_WINBITMAPINFOHEADER*)this._BitmapInfoHeader;
int nColors=Classmate_Gui.Functions.DIBColors(pbInfo);
// The previous stretch mode is kept so it can be put back after drawing.
int nOldStretchMode=VOWin32APILibrary.Functions.SetStretchBltMode(hDC, 3);
void*hPalette=null;
void*hOldPalette=null;
// Uses the bitmap's own palette when DIBPalette returns one; otherwise, for a zero-colour bitmap,
// a halftone palette is made only when the GetDeviceCaps value is below 24.
if ((hPalette = Classmate_Gui.Functions.DIBPalette((_WINBITMAPINFO*)pbInfo)) != null) {
hOldPalette = VOWin32APILibrary.Functions.SelectPalette(hDC, hPalette, false);
VOWin32APILibrary.Functions.RealizePalette(hDC);

} else if (nColors == 0) {
if (VOWin32APILibrary.Functions.GetDeviceCaps(hDC, 12) < 24) {
hPalette = VOWin32APILibrary.Functions.CreateHalftonePalette(hDC);
hOldPalette = VOWin32APILibrary.Functions.SelectPalette(hDC, hPalette, false);
VOWin32APILibrary.Functions.RealizePalette(hDC);

}

} 
if (nHeight < 1) {
nHeight = pbInfo->biHeight;

}
if (nWidth < 1) {
nWidth = pbInfo->biWidth;

}
if (lStretch) {
nStartRow = (int)XSharp.RT.Functions.Min(nStartRow, pbInfo->biHeight);
nStartCol = (int)XSharp.RT.Functions.Min(nStartCol, pbInfo->biWidth);
// Fits the bitmap inside nWidth by nHeight keeping its proportions: bitmap 400x800 into 100x600
// gives width round(600*400/800)=300, which exceeds 100, so width 100 and height
// round(100*800/400)=200.
if (lRetain) {
int nNewHeight=nHeight;
int nNewWidth=nWidth;
if (pbInfo->biHeight > nHeight) {
nNewWidth = (int)XSharp.RT.Functions.Round((double)nHeight * pbInfo->biWidth / pbInfo->biHeight, 0);
if (nWidth < nNewWidth) {
nNewWidth = nWidth;
nNewHeight = (int)XSharp.RT.Functions.Round((double)nNewWidth * pbInfo->biHeight / pbInfo->biWidth, 0);

}

} else  {
// Taken when the bitmap is no taller than the target: bitmap 100x50 into 300x300 gives height
// round(300*50/100)=150, kept because it does not exceed 300.
nNewHeight = (int)XSharp.RT.Functions.Round((double)nWidth * pbInfo->biHeight / pbInfo->biWidth, 0);
// The height is capped here only when the bitmap is narrower than the target.
if (pbInfo->biWidth < nWidth && nNewHeight > nHeight) {
nNewHeight = nHeight;
nNewWidth = (int)XSharp.RT.Functions.Round((double)nHeight * pbInfo->biWidth / pbInfo->biHeight, 0);

}

} 
nHeight = nNewHeight;
nWidth = nNewWidth;

} 

} else  {
// Clips the window to the bitmap and pulls the start back so the window stays inside: width 500,
// nWidth 200 and nStartCol 400 give a start of min(400, 300)=300.
nHeight = (int)XSharp.RT.Functions.Min(nHeight, pbInfo->biHeight);
nWidth = (int)XSharp.RT.Functions.Min(nWidth, pbInfo->biWidth);
nStartRow = (int)XSharp.RT.Functions.Min(nStartRow, pbInfo->biHeight - nHeight);
nStartCol = (int)XSharp.RT.Functions.Min(nStartCol, pbInfo->biWidth - nWidth);

} 
if (lStretch) {
QuanoTro_VoTools_PaintLib.Functions.DIBStretchDrawDC(this.pBMP, hDC, nX, nY, nWidth, nHeight);

} else  {
QuanoTro_VoTools_PaintLib.Functions.DIBShowExDC(this.pBMP, hDC, nX, nY, nStartCol, nStartRow, nWidth, nHeight);

}
// The old palette is reselected before the temporary one is deleted, so the DC never holds a
// deleted palette.
VOWin32APILibrary.Functions.SetStretchBltMode(hDC, nOldStretchMode);
if (hPalette != null) {
VOWin32APILibrary.Functions.SelectPalette(hDC, hOldPalette, true);
VOWin32APILibrary.Functions.RealizePalette(hDC);
VOWin32APILibrary.Functions.DeleteObject(hPalette);

}
return true;


}
/// <summary>
/// The pointer stays owned here; Destroy or any later load frees it.
/// </summary>
public virtual unsafe void* Handle() {
return this.pBMP;
}
/// <summary>
/// Only a string result is used, and it is taken as raw image bytes; NIL, an error or any other
/// result leaves the image empty.
/// </summary>
public virtual bool LoadFromCodeBlock(__Usual bBlk) {
this.Destroy();
if (XSharp.RT.Functions.IsNil(bBlk)) {
this.Repaint();
return false;

}
// TrapErrorBlock replaces the runtime error block while the block runs, and the catch swallows any
// exception.
__Usual bOldError=XSharp.RT.Functions.ErrorBlock(new TrapErrorBlock());
__Usual cString=__Usual._NIL;
try {
cString = XSharp.RT.Functions.Eval(bBlk);

} catch  {
}
// Sits after the try so the old error block comes back whether Eval returned or threw.
XSharp.RT.Functions.ErrorBlock((XSharp.Codeblock)bOldError);
if (XSharp.RT.Functions.IsString(cString)) {
return this.LoadFromDynaString((string)cString);

}
return false;

}
public virtual unsafe bool LoadFromDynaString(string cString) {
this.Destroy();
uint l=XSharp.Core.Functions.SLen(cString);
// The string's bytes go into a native buffer of SLen bytes, which is freed once the library has
// built its bitmap from it.
void*pm=(void*)XSharp.RT.Functions.MemAlloc(l);
if (pm == null) {
Classmate_Function.Functions.ThrowOutOfMemoryError("GUI");

}
XSharp.RT.Functions.MemCopyString((System.IntPtr)pm, cString, l);
this.pBMP = QuanoTro_VoTools_PaintLib.Functions.DIBCreateFromPTR((byte*)pm, (int)l);
XSharp.RT.Functions.MemFree((System.IntPtr)pm);
this.Repaint();
return this.IsValid;


}
public virtual unsafe bool LoadFromFile(string cFile) {
this.Destroy();
// An empty name returns false without calling the library.
if (XSharp.RT.Functions.Empty(cFile)) {
this.Repaint();
return false;

}
void*pc=(void*)XSharp.RT.Functions.StringAlloc(cFile);
if (pc == null) {
Classmate_Function.Functions.ThrowOutOfMemoryError("GUI");

}
this.pBMP = QuanoTro_VoTools_PaintLib.Functions.DIBCreateFromFile(new XSharp.__Psz((System.IntPtr)pc));
XSharp.RT.Functions.MemFree((System.IntPtr)pc);
this.Repaint();
return this.IsValid;


}
public virtual unsafe bool LoadFromOpenFile(void* hFile) {
this.Destroy();
int l=sizeof(_WINBITMAPFILEHEADER);
_WINBITMAPFILEHEADER head;
if (XSharp.RT.Functions.FRead3((System.IntPtr)hFile, (System.IntPtr)(&head), (uint)l) != (uint)l) {
this.Repaint();
return false;

}
// Moves back by the header size, so the stream again starts at the header the library expects.
XSharp.RT.Functions.FSeek((System.IntPtr)hFile, -l, 1);
// Same signature value that LoadFromResource writes into its generated header.
if (head.bfType != 19778) {
this.Repaint();
return false;

}
// Finds the bytes left by seeking to the end and back; at position 0 in a 1000-byte file, a bfSize
// of 1200 is rejected.
long nPos=XSharp.RT.Functions.FSeek((System.IntPtr)hFile, 0, 1);
long nEnd=XSharp.RT.Functions.FSeek((System.IntPtr)hFile, 0, 2);
XSharp.RT.Functions.FSeek((System.IntPtr)hFile, (int)nPos, 0);
if (head.bfSize < (uint)sizeof(_WINBITMAPFILEHEADER) || head.bfSize > int.MaxValue || head.bfSize > nEnd - nPos) {
this.Repaint();
return false;

}
l = (int)head.bfSize;
byte*p=(byte*)(void*)XSharp.RT.Functions.MemAlloc((uint)l);
if (p == null) {
Classmate_Function.Functions.ThrowOutOfMemoryError("GUI");

}
// On success the file is left just past the bitmap, so the caller can read what follows it.
if (XSharp.RT.Functions.FRead3((System.IntPtr)hFile, (System.IntPtr)p, (uint)l) != (uint)l) {
XSharp.RT.Functions.MemFree((System.IntPtr)p);
this.Repaint();
return false;

}
this.pBMP = QuanoTro_VoTools_PaintLib.Functions.DIBCreateFromPTR(p, l);
XSharp.RT.Functions.MemFree((System.IntPtr)p);
this.Repaint();
return this.IsValid;


}
public virtual unsafe bool LoadFromResource(cResourceID oResourceID) {
this.Destroy();
// Looks up a resource of type 2 by the ID's address in its module.
void*pRes=VOWin32APILibrary.Functions.FindResource(oResourceID.HInstance, new XSharp.__Psz((System.IntPtr)oResourceID.Address), new XSharp.__Psz((System.IntPtr)2));
if (pRes == null) {
this.Repaint();
return false;

}
void*pResource=VOWin32APILibrary.Functions.LoadResource(oResourceID.HInstance, pRes);
if (pResource == null) {
this.Repaint();
return false;

}
void*pLock=VOWin32APILibrary.Functions.LockResource(pResource);
if (pLock == null) {
this.Repaint();
return false;

}
uint l=VOWin32APILibrary.Functions.SizeofResource(oResourceID.HInstance, pRes);
// Prepends a file header to the resource bytes so DIBCreateFromPTR sees the same layout as a file:
// with a header of h bytes and a 1000-byte resource, bfSize is 1000+h and bfOffBits is h.
byte*p=(byte*)(void*)XSharp.RT.Functions.MemAlloc(l + (uint)sizeof(_WINBITMAPFILEHEADER));
if (p == null) {
Classmate_Function.Functions.ThrowOutOfMemoryError("GUI");

}
_WINBITMAPFILEHEADER*pHead=(_WINBITMAPFILEHEADER*)p;
pHead->bfType = 19778;
pHead->bfSize = l + (uint)sizeof(_WINBITMAPFILEHEADER);
pHead->bfReserved1 = 0;
pHead->bfReserved2 = 0;
pHead->bfOffBits = (uint)sizeof(_WINBITMAPFILEHEADER);
XSharp.RT.Functions.MemCopy((System.IntPtr)(p + sizeof(_WINBITMAPFILEHEADER)), (System.IntPtr)pLock, l);
this.pBMP = QuanoTro_VoTools_PaintLib.Functions.DIBCreateFromPTR(p, (int)pHead->bfSize);
XSharp.RT.Functions.MemFree((System.IntPtr)p);
this.Repaint();
return this.IsValid;


}
/// <summary>
/// Parents of any other class, and a null parent, are ignored.
/// </summary>
public virtual void Repaint() {
if (oParent != null) {
if (XSharp.RT.Functions.IsClassOf(XSharp.RT.Functions.ClassName(oParent), "cWindow")) {
((cWindow)this.oParent).Repaint();

}

}


}
public virtual unsafe bool Write2File(string cFile) {
if (pBMP == null) {
return false;

}
void*pc=(void*)XSharp.RT.Functions.StringAlloc(cFile);
if (pc == null) {
Classmate_Function.Functions.ThrowOutOfMemoryError("GUI");

}
QuanoTro_VoTools_PaintLib.Functions.DIBSaveAs(this.pBMP, new XSharp.__Psz((System.IntPtr)pc));
XSharp.RT.Functions.MemFree((System.IntPtr)pc);
// Success is judged only by the library's last error being zero after DIBSaveAs.
return QuanoTro_VoTools_PaintLib.Functions.CAPaintLastError() == 0;


}
public virtual unsafe bool Write2OpenFile(void* hFile) {
if ((hFile == null) || (pBMP == null)) {
return false;

}
// One 32000-byte buffer carries both the header bytes and the copied chunks.
void*pMem=(void*)XSharp.RT.Functions.MemAlloc(32000U);
if (pMem == null) {
Classmate_Function.Functions.ThrowOutOfMemoryError("cFabImage:Write2OpenFile");

}
bool lImgOk=false;
string cTmpFile=Classmate_Function.Functions.cmGetTempFileName("", "");
if (this.Write2File(cTmpFile)) {
// FFirst on the temporary file makes FSize return its length, which replaces header bytes 2 to 5
// in the output.
XSharp.Core.Functions.FFirst(cTmpFile, 0U);
uint nRead=0U;
uint l=XSharp.Core.Functions.FSize();
void*hImg=(void*)XSharp.Core.Functions.FOpen2(cTmpFile, 0U);
if ((System.IntPtr)hImg != XSharp.Core.Functions.F_ERROR) {
lImgOk = true;
// Six header bytes are read but only the first two are written; a zero-byte read before end of
// file marks failure, yet writing goes on.
if ((nRead = XSharp.RT.Functions.FRead3((System.IntPtr)hImg, (System.IntPtr)pMem, 6U)) == 0U && XSharp.Core.Functions.FEof((System.IntPtr)hImg) == false) {
lImgOk = false;

}
if (XSharp.RT.Functions.FWrite3((System.IntPtr)hFile, (System.IntPtr)pMem, 2U) != 2U) {
lImgOk = false;

}
if (XSharp.Core.Functions.FWrite((System.IntPtr)hFile, XSharp.Core.Functions.DW2Bin(l)) != 4U) {
lImgOk = false;

}
// The copy goes on from byte 6, where the read above stopped, so the result is the bitmap file with
// its size field set to the file's length.
while (XSharp.Core.Functions.FEof((System.IntPtr)hImg) == false) {
if ((nRead = XSharp.RT.Functions.FRead3((System.IntPtr)hImg, (System.IntPtr)pMem, 32000U)) == 0U && XSharp.Core.Functions.FEof((System.IntPtr)hImg) == false) {
lImgOk = false;
break;


}
if (XSharp.RT.Functions.FWrite3((System.IntPtr)hFile, (System.IntPtr)pMem, nRead) != nRead) {
lImgOk = false;
break;


}

}
XSharp.Core.Functions.FClose((System.IntPtr)hImg);

}

}
// Reached on every path after allocation, so the buffer and temporary file go away even when the
// write failed.
XSharp.RT.Functions.MemFree((System.IntPtr)pMem);
Classmate_Function.Functions.cmDeleteFile(cTmpFile);
return lImgOk;


}

/// <summary>
/// A one-parameter code block used as the error handler; it hands the error object to TrapError and
/// returns its result to the runtime.
/// </summary>
private sealed class TrapErrorBlock : XSharp.Codeblock {
public TrapErrorBlock() : base(1) {
}
public override __Usual Eval(params __Usual[] args) {
__Usual oError=(args != null && args.Length >= 1) ? args[0] : __Usual._NIL;
return Classmate_Gui.Functions.TrapError(new __Usual[] { oError });
}
}

}// class

/// <summary>
/// Keeps a window handle, a display device context and a heap rectangle for tracking a selection.
/// </summary>
public class cFabMouseTrackSelection {
protected unsafe void* hWnd;
protected unsafe void* hDC;
/// <summary>
/// Allocated in the constructor with MemAlloc and released in Destroy.
/// </summary>
protected unsafe _winRECT *rcClip;
protected bool lShowCoords;
protected bool lLineMode;
public  virtual bool LineMode { 
get  {
return lLineMode;

}
set  {
lLineMode = value;
}
}public  virtual bool ShowCoords { 
get  {
return lShowCoords;

}
set  {
lShowCoords = value;
}
}

/// <summary>
/// Swaps coordinates so left is at most right and top at most bottom: left 50 and right 10 become
/// 10 and 50. Returns the object itself.
/// </summary>
public virtual unsafe object __NormalizeRect(){
int x;
if (this.rcClip->right < this.rcClip->left) {
x = this.rcClip->right;
this.rcClip->right = this.rcClip->left;
this.rcClip->left = x;
}
if (this.rcClip->bottom < this.rcClip->top) {
x = this.rcClip->bottom;
this.rcClip->bottom = this.rcClip->top;
this.rcClip->top = x;

}
return this;

}
~cFabMouseTrackSelection()	{
    this.Destroy();
}

/// <summary>
/// Frees the rectangle and DC, nulls both, and removes the object from the runtime's Axit list.
/// </summary>
public virtual unsafe XSharp.__Usual Destroy(){
XSharp.RT.Functions.MemFree((System.IntPtr)rcClip);
VOWin32APILibrary.Functions.DeleteDC(hDC);
rcClip = null;
hDC = null;
XSharp.RT.Functions.UnRegisterAxit(this);
return __Usual._NIL;
}
/// <summary>
/// A pointer owner is taken as the window handle, a DataWindow gives its form surface's handle,
/// another object its own Handle; NIL leaves hWnd null. The DC is created for the DISPLAY device.
/// </summary>
[XSharp.Internal.ClipperCallingConvention(new string[] { "oOwner" })]public unsafe cFabMouseTrackSelection(params __Usual []args) {
__Usual oOwner=(args != null && args.Length >= 1) ? args[0] : __Usual._NIL;
if (XSharp.RT.Functions.IsPtr(oOwner)) {
this.hWnd = (void*)oOwner;

} else if (XSharp.RT.Functions.IsObject(oOwner) && XSharp.RT.Functions.IsInstanceOf(__Usual.ToObject(oOwner), "DataWindow")) {
this.hWnd = (void*)XSharp.RT.Functions.Send(XSharp.RT.Functions.Send(oOwner, "__GetFormSurface"), "Handle");

} else if (XSharp.RT.Functions.IsObject(oOwner)) {
this.hWnd = (void*)XSharp.RT.Functions.Send(oOwner, "Handle");

} 
void*pcDevice=(void*)XSharp.RT.Functions.StringAlloc("DISPLAY");
this.hDC = VOWin32APILibrary.Functions.CreateDC(new XSharp.__Psz((System.IntPtr)pcDevice), default(XSharp.__Psz), default(XSharp.__Psz), null);
XSharp.RT.Functions.MemFree((System.IntPtr)pcDevice);
this.rcClip = (_winRECT*)(void*)XSharp.RT.Functions.MemAlloc((uint)sizeof(_winRECT));
this.lLineMode = false;


}

}// class

}
