using System;
using System.Drawing;
using System.IO.Compression;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PrinterSetup
{
    /// <summary>
    /// These interfaces let setup steps drive a page and clicks without depending on one browser
    /// implementation.
    /// </summary>
    internal interface IKyoceraBrowser { void Open(string address); string Evaluate(string script); }
    internal interface IKyoceraPointer { void Click(string coordinates); }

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
