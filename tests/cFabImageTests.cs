/*
 * xUnit tests that drive cFabImage through each way of loading (file, string, code block, open
 * file handle, resource), through writing and cloning, drawing and mouse-track selection. They
 * read images from a data folder beside the test binary and build bitmap files in memory with Bmp.
 * Drawing results are checked from the rectangles, palette and stretch mode that the drawing call
 * leaves in the DeviceContext.
 */
using System;
using System.IO;
using System.Text;
using Classmate;
using QuanoTro.VoTools.PaintLib;
using VOWin32APILibrary;
using XSharp;
using Xunit;
namespace QuanoTro.VoTools.PaintLib.Tests {
    public unsafe class cFabImageTests {
        private static readonly string cData = Path.Combine(AppContext.BaseDirectory, "data");

        /// <summary>
        /// Wraps a lambda as a Codeblock that ignores its arguments, so a test can hand
        /// LoadFromCodeBlock either a result or an exception.
        /// </summary>
        private sealed class cBlock : Codeblock {
            private readonly Func<__Usual> bBody;
            public cBlock(Func<__Usual> bBody) : base(0) { this.bBody = bBody; }
            public override __Usual Eval(params __Usual[] args) => bBody();
        }
        /// <summary>
        /// Exposes the inherited window handle, DC and clip rectangle so tests can check them.
        /// </summary>
        private sealed class cTrack : cFabMouseTrackSelection {
            public cTrack(__Usual oOwner) : base(oOwner) { }
            public IntPtr Window => (IntPtr)hWnd;
            public IntPtr DC => (IntPtr)hDC;
            public _winRECT* Rect => rcClip;
        }
        /// <summary>The bytes of a bitmap file of that size with zeroed bits, one char a byte.</summary>
        private static string Bmp(int nWidth, int nHeight, short nBits = 32) {
            // 54 bytes is the 14-byte file header plus the 40-byte info header; the bits have no
            // row padding, so Bmp(8, 2) is 54 + 64 = 118 bytes.
            byte[] a = new byte[54 + nWidth * nHeight * nBits / 8];
            a[0] = (byte)'B';
            a[1] = (byte)'M';
            BitConverter.TryWriteBytes(a.AsSpan(2), a.Length);
            // The offsets set bfOffBits, biSize, width, height, planes and bit count; biSizeImage
            // stays 0, so sizes are computed from width and bit count.
            a[10] = 54;
            a[14] = 40;
            BitConverter.TryWriteBytes(a.AsSpan(18), nWidth);
            BitConverter.TryWriteBytes(a.AsSpan(22), nHeight);
            a[26] = 1;
            BitConverter.TryWriteBytes(a.AsSpan(28), nBits);
            // Latin1 maps each byte to the char of the same value, so the string carries the raw
            // bytes.
            return Encoding.Latin1.GetString(a);
        }
        private static cFabImage Load(string cBytes) {
            cFabImage oImg = new cFabImage();
            Assert.True(oImg.LoadFromDynaString(cBytes));
            return oImg;
        }

        [Fact]
        public void LoadFromFile_ReadsBitmapAndPng_AndFailsOnMissingFile() {
            cFabImage oImg = new cFabImage();
            Assert.True(oImg.LoadFromFile(Path.Combine(cData, "a.bmp")));
            Assert.Equal((4, 3, 256), (oImg.Width, oImg.Height, oImg.Colors));
            Assert.True(oImg.LoadFromFile(Path.Combine(cData, "b.png")));
            Assert.Equal((5, 4, 0), (oImg.Width, oImg.Height, oImg.Colors));
            // The bottom row comes first, each pixel blue, green, red, alpha: the PNG's pixel (0, 3) is RGB 0, 180, 128.
            Assert.Equal(new byte[] { 128, 180, 0, 255 }, new ReadOnlySpan<byte>((byte*)oImg.Handle() + 40, 4).ToArray());
            // A failed load, whether from an empty name or a missing file, leaves the image
            // invalid with an error code and message set.
            Assert.False(oImg.LoadFromFile(""));
            Assert.False(oImg.LoadFromFile(Path.Combine(cData, "missing.bmp")));
            Assert.False(oImg.IsValid);
            Assert.NotEqual(0, oImg.LastError);
            Assert.NotEmpty(oImg.LastErrorMessage);
        }

        [Fact]
        public void LoadFromDynaString_ReadsBitmapBytes_AndRejectsOtherText() {
            cFabImage oImg = Load(Encoding.Latin1.GetString(File.ReadAllBytes(Path.Combine(cData, "a.bmp"))));
            Assert.Equal((4, 3), (oImg.Width, oImg.Height));
            Assert.False(oImg.LoadFromDynaString("no image here"));
            Assert.NotEqual(0, oImg.LastError);
        }

        [Fact]
        public void LoadFromCodeBlock_LoadsWhatTheBlockReturns_AndTrapsItsErrors() {
            cFabImage oImg = new cFabImage();
            Assert.True(oImg.LoadFromCodeBlock(new __Usual(new cBlock(() => new __Usual(Bmp(8, 2))))));
            Assert.Equal(8, oImg.Width);
            // A throwing block makes loading return false instead of letting the exception out.
            Assert.False(oImg.LoadFromCodeBlock(new __Usual(new cBlock(() => throw new InvalidOperationException("broken")))));
            Assert.False(oImg.IsValid);
            Assert.True(XSharp.RT.Functions.IsNil(XSharp.RT.Functions.ErrorBlock(null)));
            Assert.False(oImg.LoadFromCodeBlock(__Usual._NIL));
        }

        [Fact]
        public void Write2File_AndClone_KeepTheImage() {
            cFabImage oImg = new cFabImage();
            oImg.LoadFromFile(Path.Combine(cData, "a.bmp"));
            string cFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
            // Reloading still reports 256 colours, where a decoded PNG reports 0, so the file
            // keeps the bitmap format despite its .png name.
            Assert.True(oImg.Write2File(cFile));
            cFabImage oBack = new cFabImage();
            Assert.True(oBack.LoadFromFile(cFile));
            File.Delete(cFile);
            Assert.Equal((4, 3, 256), (oBack.Width, oBack.Height, oBack.Colors));
            // The clone stays usable after the original is destroyed, and cloning a destroyed
            // image gives an invalid one.
            cFabImage oCopy = oImg.Clone();
            oImg.Destroy();
            Assert.Equal((4, 3), (oCopy.Width, oCopy.Height));
            Assert.False(oImg.Clone().IsValid);
        }

        [Fact]
        public void Write2OpenFile_ThenLoadFromOpenFile_GivesTheImageBack() {
            string cFile = Path.GetTempFileName();
            IntPtr hFile = XSharp.Core.Functions.FOpen2(cFile, 2U);
            Assert.True(Load(Bmp(6, 5, 24)).Write2OpenFile((void*)hFile));
            // Seeking back to the start lets the load read what was just written through the same
            // read-write handle.
            XSharp.RT.Functions.FSeek(hFile, 0, 0);
            cFabImage oImg = new cFabImage();
            Assert.True(oImg.LoadFromOpenFile((void*)hFile));
            Assert.Equal((6, 5), (oImg.Width, oImg.Height));
            XSharp.Core.Functions.FClose(hFile);
            File.WriteAllText(cFile, "this text is no bitmap file");
            // Reopened read-only over plain text, the handle makes loading fail because the text
            // is no bitmap, and makes writing fail too.
            hFile = XSharp.Core.Functions.FOpen2(cFile, 0U);
            Assert.False(oImg.LoadFromOpenFile((void*)hFile));
            Assert.False(Load(Bmp(2, 2)).Write2OpenFile((void*)hFile));
            XSharp.Core.Functions.FClose(hFile);
            File.Delete(cFile);
        }

        [Fact]
        public void Draw_SizesTheDrawnRectangle() {
            DeviceContext* hDC = (DeviceContext*)VOWin32APILibrary.Functions.CreateDC(default, default, default, null);
            Assert.False(new cFabImage().Draw(hDC));
            // With the aspect kept, the scale is the smaller of 300/400 and 100/200, 0.5, giving
            // 200x100 at the box's top-left corner (10, 20).
            Assert.True(Load(Bmp(400, 200)).Draw(hDC, 10, 20, 300, 100, lStretch: true, lRetain: true));
            Assert.Equal(new _winRECT { left = 10, top = 20, right = 210, bottom = 120 }, hDC->rcDrawn);
            // Scaling also enlarges: min(300/100, 200/50) = 3 gives 300x150.
            Load(Bmp(100, 50)).Draw(hDC, 0, 0, 300, 200, lStretch: true, lRetain: true);
            Assert.Equal(new _winRECT { right = 300, bottom = 150 }, hDC->rcDrawn);
            // Without stretching, the width is cut to the image's 40 columns and the height stays
            // 10; the bottom-up source row 15 is 30 - 5 - 10, five rows below the top.
            Load(Bmp(40, 30)).Draw(hDC, 0, 0, 1000, 10, 5, 5);
            Assert.Equal(new _winRECT { right = 40, bottom = 10 }, hDC->rcDrawn);
            Assert.Equal(new _winRECT { top = 15, right = 40, bottom = 25 }, hDC->rcSource);
            // An empty box with stretching draws the image at its own 40x30 size.
            Load(Bmp(40, 30)).Draw(hDC, 0, 0, 0, 0, lStretch: true);
            Assert.Equal(new _winRECT { right = 40, bottom = 30 }, hDC->rcDrawn);
            VOWin32APILibrary.Functions.DeleteDC(hDC);
        }

        [Fact]
        public void Draw_SelectsAPaletteOnlyForTheDraw() {
            DeviceContext* hDC = (DeviceContext*)VOWin32APILibrary.Functions.CreateDC(default, default, default, null);
            hDC->nStretchMode = 1;
            cFabImage oImg = new cFabImage();
            oImg.LoadFromFile(Path.Combine(cData, "a.bmp"));
            // The 256-colour image has a palette selected while it draws, and afterwards the DC
            // holds no palette and its stretch mode is back to 1.
            oImg.Draw(hDC);
            Assert.True(hDC->hDrawPalette != null);
            Assert.True(hDC->hPalette == null);
            Assert.Equal(1, hDC->nStretchMode);
            Load(Bmp(4, 2, 24)).Draw(hDC);
            Assert.True(hDC->hDrawPalette == null);
            // On a DC that reports 8 bits a pixel, even a 24-bit image is drawn with a palette.
            hDC->nBitsPixel = 8;
            Load(Bmp(4, 2, 24)).Draw(hDC);
            Assert.True(hDC->hDrawPalette != null);
            Assert.True(hDC->hPalette == null);
            VOWin32APILibrary.Functions.DeleteDC(hDC);
        }

        [Fact]
        public void LoadFromResource_ReadsAnEmbeddedDib() {
            cFabImage oImg = new cFabImage();
            // TESTDIB is looked up by name among the loaded assemblies' manifest resources.
            Assert.True(oImg.LoadFromResource(new cResourceID("TESTDIB")));
            Assert.Equal((3, 2), (oImg.Width, oImg.Height));
            Assert.False(oImg.LoadFromResource(new cResourceID("NOSUCHDIB")));
        }

        [Fact]
        public void Load_RepaintsOnlyAWindowParent() {
            cWindow oWindow = new cWindow();
            cFabImage oImg = new cFabImage(new __Usual(oWindow));
            oImg.LoadFromDynaString(Bmp(2, 2));
            oImg.LoadFromFile("");
            // The window is repainted after both loads, the failed one included.
            Assert.Equal(2, oWindow.nRepaints);
            Assert.True(new cFabImage(new __Usual("not a window")).LoadFromDynaString(Bmp(2, 2)));
        }

        [Fact]
        public void MouseTrackSelection_TakesTheOwnersHandle_AndNormalizesTheRect() {
            cWindow oWindow = new cWindow();
            VO.DataWindow oDataWindow = new VO.DataWindow();
            // The owner may be a raw handle, a DataWindow, whose form surface handle is used, or a
            // cWindow.
            Assert.Equal((IntPtr)77, new cTrack(new __Usual((IntPtr)77)).Window);
            Assert.Equal(oDataWindow.__GetFormSurface().Handle(), new cTrack(new __Usual(oDataWindow)).Window);
            cTrack oTrack = new cTrack(new __Usual(oWindow));
            Assert.Equal(oWindow.Handle(), oTrack.Window);
            Assert.NotEqual(IntPtr.Zero, oTrack.DC);
            *oTrack.Rect = new _winRECT { left = 50, top = 40, right = 10, bottom = 5 };
            // Normalizing swaps the coordinates so that left <= right and top <= bottom.
            oTrack.__NormalizeRect();
            Assert.Equal(new _winRECT { left = 10, top = 5, right = 50, bottom = 40 }, *oTrack.Rect);
            oTrack.Destroy();
            // Destroy releases the rectangle and DC, and a second Destroy must not fail.
            Assert.True(oTrack.Rect == null && oTrack.DC == IntPtr.Zero);
            oTrack.Destroy();
        }
    }
}
