// Loads each image file named on the command line, draws it into a 320x200 box with its aspect kept,
// and writes a copy beside it as NAME.copy.bmp.
using System;
using System.IO;
using QuanoTro.VoTools.PaintLib;
using VOWin32APILibrary;
unsafe {
    DeviceContext* hDC = (DeviceContext*)VOWin32APILibrary.Functions.CreateDC(default, default, default, null);
    foreach (string cFile in args) {
        cFabImage oImg = new cFabImage();
        if (!oImg.LoadFromFile(cFile)) {
            Console.WriteLine($"{cFile}: {oImg.LastErrorMessage}");
            continue;
        }
        oImg.Draw(hDC, 0, 0, 320, 200, lStretch: true, lRetain: true);
        _winRECT rc = hDC->rcDrawn;
        string cCopy = Path.ChangeExtension(cFile, ".copy.bmp");
        oImg.Write2File(cCopy);
        Console.WriteLine($"{cFile}: {oImg.Width}x{oImg.Height}, {oImg.Colors} colours, drawn at ({rc.left},{rc.top})-({rc.right},{rc.bottom}), copy {cCopy}");
        oImg.Destroy();
    }
    VOWin32APILibrary.Functions.DeleteDC(hDC);
}
