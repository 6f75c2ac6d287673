using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace PrinterSetup {
internal sealed class CanonNativeWindow {
    internal readonly IntPtr Handle;
    internal CanonNativeWindow(IntPtr handle) { Handle = handle; }
    internal bool Exists { get { return IsWindow(Handle); }
    }
    internal bool Enabled { get { return IsWindow(Handle) && IsWindowEnabled(Handle); }
    }
    internal string Text { get { return ReadText(Handle); }
    }
    [DllImport("user32.dll")] static extern bool EnumChildWindows(IntPtr parent, EnumProc callback, IntPtr arg);
    [DllImport("user32.dll")] static extern int GetDlgCtrlID(IntPtr hwnd);
    [DllImport("user32.dll")] static extern bool IsWindow(IntPtr hwnd);
    [DllImport("user32.dll")] static extern bool IsWindowEnabled(IntPtr hwnd);
    [DllImport("user32.dll")] static extern IntPtr GetParent(IntPtr hwnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr hwnd, StringBuilder name, int size);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")] static extern int GetWindowLong(IntPtr hwnd, int index);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hwnd, out int pid);
    [DllImport("user32.dll", SetLastError = true)] static extern bool PostMessage(IntPtr hwnd, uint msg, IntPtr wparam, IntPtr lparam);
    [DllImport("user32.dll", EntryPoint = "SendMessageTimeoutW", SetLastError = true)] static extern IntPtr SendTimeout(IntPtr hwnd, uint msg, IntPtr wp, IntPtr lp, uint flags, uint timeout, out IntPtr result);
    [DllImport("user32.dll", EntryPoint = "SendMessageTimeoutW", SetLastError = true, CharSet = CharSet.Unicode)] static extern IntPtr SendText(IntPtr hwnd, uint msg, IntPtr wp, string text, uint flags, uint timeout, out IntPtr result);
    [DllImport("user32.dll", EntryPoint = "SendMessageTimeoutW", SetLastError = true, CharSet = CharSet.Unicode)] static extern IntPtr ReadBuffer(IntPtr hwnd, uint msg, IntPtr wp, StringBuilder text, uint flags, uint timeout, out IntPtr result);
    [DllImport("kernel32.dll", SetLastError = true)] static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool IsWow64Process(IntPtr process, out bool wow64);
    [DllImport("kernel32.dll", SetLastError = true)] static extern IntPtr VirtualAllocEx(IntPtr process, IntPtr address, UIntPtr size, uint allocation, uint protect);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool VirtualFreeEx(IntPtr process, IntPtr address, UIntPtr size, uint kind);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool WriteProcessMemory(IntPtr process, IntPtr address, byte[] data, UIntPtr size, out UIntPtr done);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool ReadProcessMemory(IntPtr process, IntPtr address, byte[] data, UIntPtr size, out UIntPtr done);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);

    internal static string ClassName(IntPtr handle) {
        StringBuilder builder = new StringBuilder(128);
        GetClassName(handle, builder, builder.Capacity);
        return builder.ToString();
    }

    internal static string ReadText(IntPtr handle) {
        IntPtr length;
        // SendMessageTimeout flag 2 is SMTO_ABORTIFHUNG. A zero return means a timeout or a hung
        // window, not an empty text.
        if (SendTimeout(handle, 0x000E, IntPtr.Zero, IntPtr.Zero, 2, 3000, out length) == IntPtr.Zero) throw new IOException("캐논 컨트롤 응답이 없습니다.");
        // The capacity includes the terminator and is capped at 4096, so longer texts come back
        // truncated.
        int capacity = Math.Min(4096, Math.Max(0, length.ToInt32()) + 1);
        StringBuilder builder = new StringBuilder(capacity);
        IntPtr copied;
        if (ReadBuffer(handle, 0x000D, new IntPtr(capacity), builder, 2, 3000, out copied) == IntPtr.Zero) throw new IOException("캐논 화면 값을 읽지 못했어요.");
        return builder.ToString();
    }

    internal CanonNativeWindow Find(int id, string expectedClass) {
        IntPtr found = IntPtr.Zero;
        EnumChildWindows(Handle, (hwnd, arg) => {
            // Control ids are compared on the low 16 bits, because WM_COMMAND carries only that
            // part.
            if ((GetDlgCtrlID(hwnd) & 0xffff) == (id & 0xffff) && (expectedClass == null || ClassName(hwnd).IndexOf(expectedClass, StringComparison.OrdinalIgnoreCase) >= 0)) { found = hwnd; return false; }
            return true;
        }, IntPtr.Zero);
        return found == IntPtr.Zero ? null : new CanonNativeWindow(found);
    }

    internal CanonNativeWindow PasswordBox() {
        IntPtr found = IntPtr.Zero;
        EnumChildWindows(Handle, (hwnd, arg) => {
            // Style bit 0x0020 is ES_PASSWORD. The first masked edit control found is returned.
            if (ClassName(hwnd).IndexOf("Edit", StringComparison.OrdinalIgnoreCase) >= 0 && (GetWindowLong(hwnd, -16) & 0x0020) != 0) { found = hwnd; return false; }
            return true;
        }, IntPtr.Zero);
        return found == IntPtr.Zero ? null : new CanonNativeWindow(found);
    }

    internal CanonNativeWindow ButtonNamed(string name) {
        IntPtr found = IntPtr.Zero;
        EnumChildWindows(Handle, (hwnd, arg) => {
            if (ClassName(hwnd).IndexOf("Button", StringComparison.OrdinalIgnoreCase) >= 0 && ReadText(hwnd).Replace("&", "").Equals(name, StringComparison.OrdinalIgnoreCase)) { found = hwnd; return false; }
            return true;
        }, IntPtr.Zero);
        return found == IntPtr.Zero ? null : new CanonNativeWindow(found);
    }

    internal void SetText(string value) {
        IntPtr result;
        // WM_SETTEXT returns TRUE on success. A zero result means the control refused the text.
        if (SendText(Handle, 0x000C, IntPtr.Zero, value, 2, 3000, out result) == IntPtr.Zero || result == IntPtr.Zero) throw new IOException("캐논 입력값을 전달하지 못했어요.");
    }

    internal void SetIpAddress(string value) {
        IPAddress address;
        // Comparing the parsed form back to the input rejects forms TryParse accepts but the
        // control would not show the same way, such as "10.1" or leading zeros.
        if (!IPAddress.TryParse(value, out address) || address.AddressFamily != AddressFamily.InterNetwork || address.ToString() != value) throw new ArgumentException("Invalid IPv4 address.");
        string kind = ClassName(Handle);
        if (kind.IndexOf("SysIPAddress32", StringComparison.OrdinalIgnoreCase) >= 0) {
            byte[] b = address.GetAddressBytes();
            uint packed = ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
            Message(Handle, 0x0465, IntPtr.Zero, new IntPtr(packed));
        } else if (IsTextIp(kind)) SetText(value);
        else throw new IOException("QUT IP 입력칸 형식을 지원하지 않습니다: " + kind);
        // The value is read back so that a control which silently rejected or reformatted the
        // input fails here instead of searching the wrong address.
        if (ReadIpAddress() != value) throw new IOException("QUT 검색 IP가 선택값과 다릅니다.");
    }

    internal string ReadIpAddress() {
        string kind = ClassName(Handle);
        if (kind.IndexOf("SysIPAddress32", StringComparison.OrdinalIgnoreCase) >= 0) {
            using (ListMemory remote = new ListMemory(Handle)) return remote.IpAddress(Handle);
        }
        if (IsTextIp(kind)) return Text;
        throw new IOException("QUT IP 입력칸 형식을 지원하지 않습니다: " + kind);
    }

    private static bool IsTextIp(string kind) { return kind.IndexOf("Edit", StringComparison.OrdinalIgnoreCase) >= 0 || kind.IndexOf("msctls_netaddress", StringComparison.OrdinalIgnoreCase) >= 0; }
    internal void Click() {
        IntPtr parent = GetParent(Handle);
        // Clicking is simulated by posting WM_COMMAND to the parent with the control id. Both the
        // button and its parent must be enabled so that a disabled or modal-blocked dialog is not
        // driven.
        if (!Enabled || parent == IntPtr.Zero || !IsWindowEnabled(parent) || !PostMessage(parent, 0x0111, new IntPtr(GetDlgCtrlID(Handle) & 0xffff), Handle)) throw new IOException("캐논 설정 버튼을 실행하지 못했어요.");
    }
    internal void SelectIpv4() {
        if (Message(Handle, 0x014E, new IntPtr(1), IntPtr.Zero) != 1) throw new IOException("캐논 IPv4 검색 방식을 선택하지 못했어요.");
        IntPtr parent = GetParent(Handle);
        // Setting the selection by message does not notify the dialog. The CBN_SELCHANGE command
        // (code 1 in the high word) is posted so the utility reacts as if the user chose IPv4.
        if (parent == IntPtr.Zero || !PostMessage(parent, 0x0111, new IntPtr((GetDlgCtrlID(Handle) & 0xffff) | 0x10000), Handle)) throw new IOException("캐논 검색 방식 변경을 전달하지 못했어요.");
        if (!Text.Equals("IPv4", StringComparison.OrdinalIgnoreCase)) throw new IOException("캐논 IPv4 검색 방식을 확인하지 못했어요.");
    }
    private static long Message(IntPtr handle, uint message, IntPtr wp, IntPtr lp) {
        IntPtr result;
        if (SendTimeout(handle, message, wp, lp, 2, 3000, out result) == IntPtr.Zero) throw new IOException("캐논 목록 컨트롤 응답이 없습니다.");
        return result.ToInt64();
    }
    internal List<string[]> Rows() { return TableRows(10, 2); }
    internal List<string[]> TableRows(int maximum, int columns) {
        // The limits keep the cell reads bounded. More rows than expected is treated as an
        // unexpected screen, not truncated.
        if (maximum < 1 || maximum > 128 || columns < 1 || columns > 4) throw new ArgumentException("Invalid table limits.");
        int count = checked((int)Message(Handle, 0x1004, IntPtr.Zero, IntPtr.Zero));
        if (count < 0 || count > maximum) throw new IOException("캐논 목록 개수가 예상과 달라요.");
        var rows = new List<string[]>();
        using (ListMemory remote = new ListMemory(Handle)) for (int row = 0; row < count; row++) {
            string[] values = new string[columns];
            for (int column = 0; column < columns; column++) values[column] = remote.Cell(Handle, row, column);
            rows.Add(values);
        }
        return rows;
    }
    internal void SelectRow(int index) {
        using (ListMemory remote = new ListMemory(Handle)) remote.Select(Handle, index);
    }
    internal int SelectedRow {
        // LVM_GETNEXTITEM from -1 with LVNI_SELECTED gives the first selected row, or -1 when none
        // is selected.
        get { return checked((int)Message(Handle, 0x100C, new IntPtr(-1), new IntPtr(0x0002))); }
    }
    internal void CheckRow(int index) {
        using (ListMemory remote = new ListMemory(Handle)) remote.Check(Handle, index);
    }
    private delegate bool EnumProc(IntPtr hwnd, IntPtr arg);

    private sealed class ListMemory : IDisposable {
        internal IntPtr Process;
        internal IntPtr Block;
        internal IntPtr Text;
        private readonly bool target64;
        internal ListMemory(IntPtr list) {
            int owner;
            GetWindowThreadProcessId(list, out owner);
            // The access mask covers query, VM read, VM write and VM operation. That is enough for
            // IsWow64Process and remote allocation, but not more.
            Process = OpenProcess(0x0438, false, owner);
            if (Process == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error(), "캐논 목록에 접근할 권한이 없습니다.");
            try {
                bool wow64Target;
                if (!IsWow64Process(Process, out wow64Target)) throw new Win32Exception();
                // A 64-bit OS running a non-WOW64 process means the list lives in a 64-bit
                // process, so the remote LVITEM needs 64-bit pointer layout whatever this
                // process's own bitness is.
                target64 = Environment.Is64BitOperatingSystem && !wow64Target;
                Block = VirtualAllocEx(Process, IntPtr.Zero, new UIntPtr(4096), 0x3000, 0x04);
                if (Block == IntPtr.Zero) throw new Win32Exception();
                // The first 256 bytes of the remote block hold the LVITEM and the rest receive
                // text. 1024 UTF-16 chars need 2048 bytes, which fits in the 3840 bytes left of
                // the 4096-byte block.
                Text = IntPtr.Add(Block, 256);
            } catch { Dispose(); throw; }
        }
        private void Write(byte[] data) {
            UIntPtr copied;
            if (!WriteProcessMemory(Process, Block, data, new UIntPtr((uint)data.Length), out copied) || (long)copied.ToUInt64() != data.Length) throw new IOException("캐논 목록 요청을 전달하지 못했어요.");
        }
        internal string IpAddress(IntPtr control) {
            Write(new byte[4]);
            // IPM_GETADDRESS returns the number of non-blank fields. Anything under 4 means a
            // partially typed address.
            if (Message(control, 0x0466, IntPtr.Zero, Block) != 4) throw new IOException("QUT IPv4 입력이 완성되지 않았어요.");
            byte[] result = new byte[4];
            UIntPtr copied;
            if (!ReadProcessMemory(Process, Block, result, new UIntPtr(4), out copied) || copied.ToUInt64() != 4) throw new IOException("QUT IPv4 값을 읽지 못했어요.");
            // IPM_GETADDRESS stores the same packed value, read here little-endian, so the shifts
            // rebuild dotted order with the first octet from the top byte.
            uint packed = BitConverter.ToUInt32(result, 0);
            return ((packed >> 24) & 0xff) + "." + ((packed >> 16) & 0xff) + "." + ((packed >> 8) & 0xff) + "." + (packed & 0xff);
        }

        internal string Cell(IntPtr list, int row, int column) {
            // The buffer is an LVITEMW laid out for the target process's bitness: 60 bytes for
            // 32-bit and 88 for 64-bit. The iSubItem, pszText and cchTextMax fields move with the
            // pointer size, which is why the offsets differ.
            byte[] value = new byte[target64 ? 88 : 60];
            Buffer.BlockCopy(BitConverter.GetBytes(row), 0, value, 4, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(column), 0, value, 8, 4);
            byte[] pointer = target64 ? BitConverter.GetBytes(Text.ToInt64()) : BitConverter.GetBytes((uint)Text.ToInt64());
            Buffer.BlockCopy(pointer, 0, value, target64 ? 24 : 20, pointer.Length);
            Buffer.BlockCopy(BitConverter.GetBytes(1024), 0, value, target64 ? 32 : 24, 4);
            Write(value);
            // LVM_GETITEMTEXTW returns the copied length without the terminator. Lengths of 1024
            // or more are rejected because the text may have been cut to fit cchTextMax.
            int length = checked((int)Message(list, 0x1073, new IntPtr(row), Block));
            if (length < 0 || length >= 1024) throw new IOException("캐논 목록 값 길이를 확인하지 못했어요.");
            // This reads length+1 UTF-16 units so the terminator is part of the copy, but decodes
            // only length units. For example, "GX7000" has length 6: 14 bytes are read and 12 are
            // decoded.
            byte[] result = new byte[(length + 1) * 2];
            UIntPtr copied;
            if (!ReadProcessMemory(Process, Text, result, new UIntPtr((uint)result.Length), out copied) || (long)copied.ToUInt64() != result.Length) throw new IOException("캐논 목록 값을 읽지 못했어요.");
            return Encoding.Unicode.GetString(result, 0, length * 2);
        }

        internal void Select(IntPtr list, int row) {
            // Clear focus and selection on every row (index -1) first, so exactly one row ends up
            // selected.
            SetState(list, -1, 0, 0x0003);
            SetState(list, row, 0x0003, 0x0003);
        }
        internal void Check(IntPtr list, int row) {
            // 0x2000 in the state-image mask is the checked image of a checkbox list view. The
            // state is read back because the utility may refuse the check.
            SetState(list, row, 0x2000, 0xf000);
            if ((Message(list, 0x102C, new IntPtr(row), new IntPtr(0xf000)) & 0xf000) != 0x2000) throw new IOException("캐논 검색 결과 선택을 확인하지 못했어요.");
        }
        private void SetState(IntPtr list, int row, int state, int mask) {
            byte[] value = new byte[target64 ? 88 : 60];
            Buffer.BlockCopy(BitConverter.GetBytes(state), 0, value, 12, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(mask), 0, value, 16, 4);
            Write(value);
            if (Message(list, 0x102B, new IntPtr(row), Block) == 0) throw new IOException("저장된 캐논 항목을 선택하지 못했어요.");
        }
        public void Dispose() {
            if (Block != IntPtr.Zero) { VirtualFreeEx(Process, Block, UIntPtr.Zero, 0x8000); Block = IntPtr.Zero; }
            if (Process != IntPtr.Zero) { CloseHandle(Process); Process = IntPtr.Zero; }
        }
    }
}

}
