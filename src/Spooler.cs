using System;
using System.ComponentModel;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;

namespace PrinterSetup
{
    /// <summary>
    /// The Windows print spooler (winspool.drv, WMI for the port). Kept thin: each member is one spooler
    /// call and its error; the rules around them live in Printing. The instance is the IPrintDefaults that
    /// Printing writes presets through.
    /// </summary>
    class Spooler : IPrintDefaults
    {
        /// <summary>
        /// Full access is needed for DeletePrinter and SetPrinter. DM_OUT_BUFFER writes the result
        /// out; DM_IN_BUFFER also merges the input in.
        /// </summary>
        const int PRINTER_ALL_ACCESS = 0xF000C, DM_OUT_BUFFER = 2, DM_IN_BUFFER = 8;
        /// <summary>
        /// Silent upload shows no UI; UPLOAD_ALWAYS copies even when the store already holds the
        /// package.
        /// </summary>
        const uint UPDP_SILENT_UPLOAD = 1, UPDP_UPLOAD_ALWAYS = 2, PRINTER_ATTRIBUTE_LOCAL = 0x40;

        [StructLayout(LayoutKind.Sequential)]
        struct PRINTER_DEFAULTS { public IntPtr pDatatype, pDevMode; public int DesiredAccess; }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct PRINTER_INFO_2
        {
            public string pServerName, pPrinterName, pShareName, pPortName, pDriverName, pComment, pLocation;
            public IntPtr pDevMode;
            public string pSepFile, pPrintProcessor, pDatatype, pParameters;
            public IntPtr pSecurityDescriptor;
            /// <summary>
            /// The field order must match PRINTER_INFO_2 exactly, since AddPrinter reads it by
            /// position.
            /// </summary>
            public uint Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
        }

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool OpenPrinter(string name, out IntPtr handle, ref PRINTER_DEFAULTS defaults);
        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool ClosePrinter(IntPtr handle);
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern int DocumentProperties(IntPtr hwnd, IntPtr handle, string name, IntPtr output, IntPtr input, int mode);
        /// <summary>
        /// The W entry points are named explicitly because these imports take raw buffers and set
        /// no CharSet.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "GetPrinterW", SetLastError = true)]
        static extern bool GetPrinter(IntPtr handle, uint level, IntPtr buffer, int size, out int needed);
        [DllImport("winspool.drv", EntryPoint = "SetPrinterW", SetLastError = true)]
        static extern bool SetPrinter(IntPtr handle, uint level, IntPtr info, int command);
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr AddPrinter(string server, uint level, ref PRINTER_INFO_2 info);
        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool DeletePrinter(IntPtr handle);
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool SetDefaultPrinter(string name);
        [DllImport("winspool.drv", CharSet = CharSet.Unicode)]
        static extern int UploadPrinterDriverPackage(string server, string inf, string environment, uint flags, IntPtr hwnd, StringBuilder destination, ref int size);
        [DllImport("winspool.drv", CharSet = CharSet.Unicode)]
        static extern int InstallPrinterDriverFromPackage(string server, string inf, string driver, string environment, uint flags);

        /// <summary>
        /// Must be called straight after the failing SetLastError import, before another call
        /// overwrites the code.
        /// </summary>
        static Win32Exception Failed(string what) { return new Win32Exception(Marshal.GetLastWin32Error(), what); }

        /// <summary>Copies the package into the driver store and installs the named driver from it.</summary>
        public static void AddDriver(string inf, string driver)
        {
            StringBuilder stored = new StringBuilder(260);
            int size = stored.Capacity;
            // A null server means this PC, and a null environment means its own architecture.
            // stored receives the package's path in the store; size holds its capacity in
            // characters.
            int hr = UploadPrinterDriverPackage(null, inf, null, UPDP_SILENT_UPLOAD | UPDP_UPLOAD_ALWAYS, IntPtr.Zero, stored, ref size);
            // The driver is installed from the stored copy, not from the original inf path.
            if (hr == 0) hr = InstallPrinterDriverFromPackage(null, stored.ToString(), driver, null, 0);
            // An HRESULT, shown with 8 hex digits.
            if (hr != 0) throw new Win32Exception(hr, "드라이버를 설치하지 못했어요. (0x" + hr.ToString("X8") + ")");
        }

        /// <summary>A Standard TCP/IP port (RAW 9100) for the device, created or updated; answers its name.</summary>
        public static string AddPort(string ip)
        {
            // The name depends only on the IP, so a second run updates the same port instead of
            // adding another.
            string name = "IP_" + ip;
            using (ManagementClass ports = new ManagementClass("Win32_TCPIPPrinterPort"))
            {
                ports.Scope.Options.EnablePrivileges = true;
                using (ManagementObject port = ports.CreateInstance())
                {
                    // Protocol 1 is RAW.
                    port["Name"] = name; port["Protocol"] = 1; port["HostAddress"] = ip;
                    port["PortNumber"] = 9100; port["SNMPEnabled"] = false;
                    port.Put(new PutOptions { Type = PutType.UpdateOrCreate });
                }
            }
            return name;
        }

        public static void AddPrinter(string name, string driver, string port)
        {
            PRINTER_INFO_2 info = new PRINTER_INFO_2 { pPrinterName = name, pPortName = port, pDriverName = driver, pPrintProcessor = "winprint", pDatatype = "RAW", Attributes = PRINTER_ATTRIBUTE_LOCAL };
            IntPtr h = AddPrinter(null, 2, ref info);
            if (h == IntPtr.Zero) throw Failed("프린터를 추가하지 못했어요: " + name);
            // Only the handle is closed; the printer stays.
            ClosePrinter(h);
        }

        public static void Delete(string name)
        {
            Spooler s = new Spooler();
            IntPtr h = s.Open(name);
            // The handle is closed even when the delete fails.
            try { if (!DeletePrinter(h)) throw Failed("기존 프린터를 지우지 못했어요: " + name); }
            finally { s.Close(h); }
        }

        public static void MakeDefault(string name)
        {
            if (!SetDefaultPrinter(name)) throw Failed("기본 프린터로 지정하지 못했어요: " + name);
        }

        public IntPtr Open(string name)
        {
            PRINTER_DEFAULTS d = new PRINTER_DEFAULTS { DesiredAccess = PRINTER_ALL_ACCESS };
            IntPtr h;
            if (!OpenPrinter(name, out h, ref d)) throw Failed("프린터를 열지 못했어요: " + name);
            return h;
        }

        public void Close(IntPtr handle) { ClosePrinter(handle); }
        /// <summary>
        /// With no buffers, the call returns the byte size the DEVMODE needs.
        /// </summary>
        public int Size(IntPtr handle, string name) { return DocumentProperties(IntPtr.Zero, handle, name, IntPtr.Zero, IntPtr.Zero, 0); }
        public int Load(IntPtr handle, string name, IntPtr output) { return DocumentProperties(IntPtr.Zero, handle, name, output, IntPtr.Zero, DM_OUT_BUFFER); }
        /// <summary>
        /// Merges the input DEVMODE into the driver's defaults and writes the result to output.
        /// </summary>
        public int Merge(IntPtr handle, string name, IntPtr output, IntPtr input) { return DocumentProperties(IntPtr.Zero, handle, name, output, input, DM_IN_BUFFER | DM_OUT_BUFFER); }

        // Levels 8 and 9 (PRINTER_INFO_8/9) hold nothing but the DEVMODE pointer.
        public void Save(IntPtr handle, uint level, IntPtr mode)
        {
            // One pointer is the whole PRINTER_INFO_8/9 structure.
            IntPtr info = Marshal.AllocHGlobal(IntPtr.Size);
            try
            {
                Marshal.WriteIntPtr(info, mode);
                if (!SetPrinter(handle, level, info, 0)) throw Failed("인쇄 기본 설정을 저장하지 못했어요.");
            }
            finally { Marshal.FreeHGlobal(info); }
        }

        public byte[] Read(IntPtr handle, uint level)
        {
            int needed;
            // This call only learns the size; its expected failure is ignored, and needed is
            // checked instead.
            GetPrinter(handle, level, IntPtr.Zero, 0, out needed);
            if (needed <= 0) throw Failed("인쇄 기본 설정을 다시 읽지 못했어요.");
            IntPtr buffer = Marshal.AllocHGlobal(needed);
            try
            {
                if (!GetPrinter(handle, level, buffer, needed, out needed)) throw Failed("인쇄 기본 설정을 다시 읽지 못했어요.");
                IntPtr mode = Marshal.ReadIntPtr(buffer);
                // No DEVMODE gives null, not an error.
                if (mode == IntPtr.Zero) return null;
                // dmSize (offset 68) plus dmDriverExtra (offset 70).
                byte[] bytes = new byte[(ushort)Marshal.ReadInt16(mode, 68) + (ushort)Marshal.ReadInt16(mode, 70)];
                // Copied before the buffer is freed, because mode points into that buffer.
                Marshal.Copy(mode, bytes, 0, bytes.Length);
                return bytes;
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
    }
}
