using System;

namespace PrinterSetup
{
    /// <summary>
    /// Open returns the handle that the other members take, and Close releases it.
    /// </summary>
    internal interface IPrintDefaults
    {
        IntPtr Open(string name);
        void Close(IntPtr handle);
        int Size(IntPtr handle, string name);
        int Load(IntPtr handle, string name, IntPtr output);
        int Merge(IntPtr handle, string name, IntPtr output, IntPtr input);
        void Save(IntPtr handle, uint level, IntPtr mode);
        byte[] Read(IntPtr handle, uint level);
    }
}
