// Stand-in for the interop declaration of the driver vendor's SDK (docuPrinter.dll's type library):
// only the members Program.cs calls, in the order it calls them, which is the order of the vtable
// that the docuPrinter.dll stand-in (stubs/docuPrinter.c) serves.
using System.Runtime.InteropServices;

namespace Neevia
{
    [ComImport]
    [Guid("717CF756-21F0-4B6A-93C6-CD82E0A3BFF7")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface SDK
    {
        string DocumentOutputFormat { set; }
        string DocumentOutputName { set; }
        string PDFAutoRotatePage { set; }
        bool PDFEmbedAllFonts { set; }
        bool HideSaveAsWindow { set; }
        int DefaultAction { set; }
        bool HideConvertingWindow { set; }
        void ApplySettings();
    }
}
