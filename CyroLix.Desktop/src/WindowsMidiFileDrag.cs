/*
 * Drags a staged .mid file out to other Windows applications from a separate helper process.
 * RunAsync starts this executable again with the helper flag, the file path and the caller's
 * thread id. In that child, TryRunHelper checks the arguments and whether the button is still
 * down, runs WindowsMidiFileDrag.Run, and prints one result token. CompleteAsync reads the child's
 * output and exit code and turns them into a DragDropEffects value or an IOException. Run performs
 * the OLE drag with FileDataObject offering the path in three clipboard formats, FormatEnumerator
 * listing them and DropSource answering the drag loop.
 */
namespace CyroLix.Desktop;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using Avalonia.Input;

internal static class WindowsMidiDragProcess
{
    /// <summary>
    /// The flag marks a helper launch, and the two tokens are the only standard-output values
    /// CompleteAsync accepts.
    /// </summary>
    const string HelperFlag = "--zaltarix-midi-drag", Copied = "ZALTARIX_MIDI_COPY", Cancelled = "ZALTARIX_MIDI_CANCEL";
    /// <summary>
    /// Returns false when args don't start with the helper flag, so normal startup can go on.
    /// Otherwise it returns true with exitCode 0 after printing a token, or 2 after writing the
    /// exception message to standard error.
    /// </summary>
    internal static bool TryRunHelper(string[] args, out int exitCode)
    {
        exitCode = 0;
        if (args.Length == 0 || args[0] != HelperFlag) return false;
        try
        {
            if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Windows MIDI drag is unavailable.");
            // The helper accepts exactly two or three arguments, and the path must be absolute,
            // end in .mid in any letter case, and exist.
            if (args.Length is not 2 and not 3 || !Path.IsPathFullyQualified(args[1]) || !string.Equals(Path.GetExtension(args[1]), ".mid", StringComparison.OrdinalIgnoreCase) || !File.Exists(args[1])) throw new IOException("The staged MIDI file is unavailable.");
            uint inputThread = 0;
            // When no thread argument is given, inputThread stays 0 and Run does not attach input.
            if (args.Length == 3 && !uint.TryParse(args[2], out inputThread)) throw new IOException("The drag input thread is invalid.");
            // Because of the short-circuit, Run is not called when the button is already up;
            // Cancelled is printed then, and Copied only for a Copy result.
            bool buttonStillDown = (GetAsyncKeyState(0x01) & 0x8000) != 0;
            Console.WriteLine(buttonStillDown && WindowsMidiFileDrag.Run(args[1], inputThread) == DragDropEffects.Copy
                ? Copied : Cancelled);
        }
        catch (Exception exception) { Console.Error.WriteLine(exception.Message); exitCode = 2; }
        return true;
    }
    internal static ProcessStartInfo CreateStartInfo(string path)
    {
        if (!Path.IsPathFullyQualified(path)) throw new IOException("Use an absolute staged MIDI path.");
        // Redirected output and error are what CompleteAsync reads the result from.
        var start = new ProcessStartInfo(Environment.ProcessPath ?? throw new IOException("The application path is unavailable."))
            { UseShellExecute = false, CreateNoWindow = true,
              RedirectStandardOutput = true, RedirectStandardError = true };
        // Under the dotnet host, the entry assembly path goes first so that the host loads this
        // same application, followed by the flag and path.
        if (string.Equals(Path.GetFileNameWithoutExtension(start.FileName), "dotnet", StringComparison.OrdinalIgnoreCase))
            start.ArgumentList.Add(System.Reflection.Assembly.GetEntryAssembly()!.Location);
        start.ArgumentList.Add(HelperFlag); start.ArgumentList.Add(path); return start;
    }
    internal static async Task<DragDropEffects> RunAsync(string path, CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        var start = CreateStartInfo(path);
        // Appended after the flag and path, the id becomes the helper's third argument and is
        // parsed into inputThread.
        start.ArgumentList.Add(GetCurrentThreadId().ToString(CultureInfo.InvariantCulture));
        using var process = Process.Start(start) ?? throw new IOException("Windows MIDI drag could not start.");
        return await CompleteAsync(process, cancellationToken);
    }
    internal static async Task<DragDropEffects> CompleteAsync(Process process, CancellationToken cancellationToken = default)
    {
        // Both streams are read before waiting, so a full pipe buffer cannot stall the child while
        // it waits for exit.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        // The catch handles only cancellation of this token. Errors from Kill are ignored only
        // when the process has already exited, because that can happen between the check and the
        // call. The code then waits without a token and drains both streams before returning None.
        try { await process.WaitForExitAsync(cancellationToken); }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            try { if (!process.HasExited) process.Kill(); }
            catch (InvalidOperationException) when (process.HasExited) {}
            catch (System.ComponentModel.Win32Exception) when (process.HasExited) {}
            await process.WaitForExitAsync();
            await output; await error; return DragDropEffects.None;
        }
        var resultText = (await output).Trim();
        string failure = (await error).Trim();
        // A non-zero exit throws with the code in hex. Only for exit code 2, the helper's own
        // failure code, are up to 200 characters of its error text added.
        if (process.ExitCode != 0) throw new IOException($"Windows MIDI drag stopped (0x{process.ExitCode:X8}). The editor and current analysis remain open." +
            (process.ExitCode == 2 && failure.Length > 0 ? " " + failure[..Math.Min(failure.Length, 200)] : ""));
        // The trimmed output must equal a token exactly; empty or extra output throws.
        return resultText switch { Copied => DragDropEffects.Copy, Cancelled => DragDropEffects.None,
            _ => throw new IOException("Windows MIDI drag returned an invalid response. Current analysis is unchanged.") };
    }
    [DllImport("user32.dll", ExactSpelling = true)] static extern short GetAsyncKeyState(int key);
    [DllImport("kernel32.dll", ExactSpelling = true)] static extern uint GetCurrentThreadId();
}

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class WindowsMidiFileDrag
{
    [DllImport("ole32.dll", ExactSpelling = true)] static extern int OleInitialize(nint reserved);
    [DllImport("ole32.dll", ExactSpelling = true)] static extern void OleUninitialize();
    [DllImport("ole32.dll", ExactSpelling = true)]
    static extern int DoDragDrop([MarshalAs(UnmanagedType.Interface)] System.Runtime.InteropServices.ComTypes.IDataObject data, [MarshalAs(UnmanagedType.Interface)] IWindowsMidiDropSource source, int allowed, out int effect);
    [DllImport("user32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)] static extern uint RegisterClipboardFormatW(string name);
    [DllImport("kernel32.dll", ExactSpelling = true)] static extern nint GlobalAlloc(uint flags, nuint size);
    [DllImport("kernel32.dll", ExactSpelling = true)] static extern nint GlobalLock(nint memory);
    [DllImport("kernel32.dll", ExactSpelling = true)] static extern bool GlobalUnlock(nint memory);
    [DllImport("kernel32.dll", ExactSpelling = true)] static extern nint GlobalFree(nint memory);
    [DllImport("user32.dll", ExactSpelling = true)]
    static extern bool PeekMessageW(out NativeMessage message, nint window, uint minimum, uint maximum, uint remove);
    [DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
    static extern bool AttachThreadInput(uint from, uint to, [MarshalAs(UnmanagedType.Bool)] bool attach);
    [DllImport("user32.dll", ExactSpelling = true)] static extern short GetAsyncKeyState(int key);
    [DllImport("kernel32.dll", ExactSpelling = true)] static extern uint GetCurrentThreadId();
    [DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
    static extern bool GetKeyboardState([Out] byte[] keys);
    [DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
    static extern bool SetKeyboardState(byte[] keys);

    // Runs in a short-lived isolated process.
    internal static DragDropEffects Run(string path, uint inputThread = 0)
    {
        // OleInitialize and DoDragDrop need a single-threaded apartment, so this check runs before
        // any native state is set up.
        if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
            throw new InvalidOperationException("MIDI drag requires the UI thread.");
        // If the file is missing, the data object's constructor throws here, before OleInitialize,
        // so nothing needs uninitialising.
        var data = new FileDataObject(path);
        var source = new DropSource();
        Marshal.ThrowExceptionForHR(OleInitialize(0));
        uint helperThread = GetCurrentThreadId();
        bool attached = false;
        try
        {
            // Input is attached only when a different thread id was passed. Attaching shares input
            // state with the caller's thread, and the keyboard state is then rebuilt from the
            // current physical key states.
            if (inputThread != 0 && inputThread != helperThread)
            {
                // PeekMessageW gives this thread a message queue before its
                // input is attached to the caller's thread.
                PeekMessageW(out _, 0, 0, 0, 0);
                if (!AttachThreadInput(helperThread, inputThread, true)) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                attached = true;
                byte[] keys = new byte[256];
                if (!GetKeyboardState(keys)) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                for (int i = 0; i < keys.Length; i++)
                    keys[i] = (byte)((keys[i] & 0x01) | ((GetAsyncKeyState(i) & 0x8000) != 0 ? 0x80 : 0));
                // Each key takes its asynchronous down state and keeps its
                // toggle bit.
                if (!SetKeyboardState(keys)) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }
            int effect;
            // Only effect bit 1 is offered. ThrowExceptionForHR throws only for failure codes, so
            // non-failure results come back through effect.
            Marshal.ThrowExceptionForHR(DoDragDrop(data, source, 1, out effect));
            // DoDragDrop unmarshals target requests; keep the COM sources
            // alive through the actual call rather than after its return.
            GC.KeepAlive(data); GC.KeepAlive(source);
            // Any effect without bit 1 maps to None.
            return (effect & 1) != 0 ? DragDropEffects.Copy : DragDropEffects.None;
        }
        finally { if (attached) AttachThreadInput(helperThread, inputThread, false); OleUninitialize(); }
    }

    /// <summary>
    /// The sequential layout matches the native message record that PeekMessageW fills; Run
    /// discards it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct NativeMessage { public nint Window; public uint Message; public nuint WParam; public nint LParam; public uint Time; public int X, Y; public uint Private; }

    /// <summary>
    /// Offers one absolute path for reading only, as content-aspect data in global memory, in three
    /// formats: format 15 and the two registered name formats.
    /// </summary>
    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    internal sealed class FileDataObject : System.Runtime.InteropServices.ComTypes.IDataObject
    {
        /// <summary>
        /// These HRESULT values are returned from QueryGetData, DAdvise and EnumDAdvise, and
        /// carried in thrown COMExceptions elsewhere.
        /// </summary>
        const int FormatError = unchecked((int)0x80040064), AspectError = unchecked((int)0x8004006B);
        const int MediumError = unchecked((int)0x80040069), NotSupported = unchecked((int)0x80040003);
        readonly string path; readonly short unicodeName, ansiName;
        internal FileDataObject(string path)
        {
            this.path = Path.GetFullPath(path);
            if (!File.Exists(this.path)) throw new FileNotFoundException("The staged MIDI no longer exists.", this.path);
            // The registered ids are cast to short because FORMATETC.cfFormat is a short; they are
            // compared against each request.
            unicodeName = (short)RegisterClipboardFormatW("FileNameW");
            ansiName = (short)RegisterClipboardFormatW("FileName");
        }
        /// <summary>
        /// Builds the descriptor that EnumFormatEtc reports for each offered format.
        /// </summary>
        System.Runtime.InteropServices.ComTypes.FORMATETC Format(short id) => new() {
            cfFormat = id, dwAspect = System.Runtime.InteropServices.ComTypes.DVASPECT.DVASPECT_CONTENT,
            lindex = -1, tymed = System.Runtime.InteropServices.ComTypes.TYMED.TYMED_HGLOBAL };
        /// <summary>
        /// Checks aspect, then medium, then format, and returns the first error met. The medium is
        /// tested as a bit mask, so a request that allows global memory among other media still
        /// passes.
        /// </summary>
        public int QueryGetData(ref System.Runtime.InteropServices.ComTypes.FORMATETC format)
        {
            if (format.dwAspect != System.Runtime.InteropServices.ComTypes.DVASPECT.DVASPECT_CONTENT) return AspectError;
            if ((format.tymed & System.Runtime.InteropServices.ComTypes.TYMED.TYMED_HGLOBAL) == 0) return MediumError;
            return format.cfFormat == 15 || format.cfFormat == unicodeName || format.cfFormat == ansiName ? 0 : FormatError;
        }
        public void GetData(ref System.Runtime.InteropServices.ComTypes.FORMATETC format, out System.Runtime.InteropServices.ComTypes.STGMEDIUM medium)
        {
            // Unsupported requests are rejected through QueryGetData, and ThrowExceptionForHR
            // turns its code into an exception.
            Marshal.ThrowExceptionForHR(QueryGetData(ref format));
            byte[] data;
            // The file name is copied from its absolute path; no shell
            // parsing or persisted location is involved.
            if (format.cfFormat == 15)
            {
                // Format 15 gets a 20-byte header whose first int is 20, the offset where the name
                // is copied, and whose int at offset 16 is 1. The header is followed by the UTF-16
                // path with two terminators.
                byte[] name = Encoding.Unicode.GetBytes(path + "\0\0");
                data = new byte[20 + name.Length];
                BitConverter.GetBytes(20).CopyTo(data, 0);
                BitConverter.GetBytes(1).CopyTo(data, 16);
                name.CopyTo(data, 20);
            }
            else if (format.cfFormat == unicodeName) data = Encoding.Unicode.GetBytes(path + "\0");
            else { nint p = Marshal.StringToCoTaskMemAnsi(path); try { int length = 0;
                for (; Marshal.ReadByte(p, length) != 0; length++);
                data = new byte[length + 1]; Marshal.Copy(p, data, 0, data.Length); } finally { Marshal.FreeCoTaskMem(p); } }
            // The block is sized to data. A zero handle throws, and a failed lock frees the block
            // before throwing.
            nint global = GlobalAlloc(0x42, (nuint)data.Length);
            if (global == 0) throw new OutOfMemoryException();
            nint locked = GlobalLock(global);
            if (locked == 0) { GlobalFree(global); throw new OutOfMemoryException(); }
            try { Marshal.Copy(data, 0, locked, data.Length); } finally { GlobalUnlock(global); }
            // pUnkForRelease is null, so the receiver owns the global block and releases it.
            medium = new System.Runtime.InteropServices.ComTypes.STGMEDIUM {
                tymed = System.Runtime.InteropServices.ComTypes.TYMED.TYMED_HGLOBAL,
                unionmember = global, pUnkForRelease = null };
        }
        /// <summary>
        /// Only GetData's allocated medium is supported; filling caller storage is refused.
        /// </summary>
        public void GetDataHere(ref System.Runtime.InteropServices.ComTypes.FORMATETC format, ref System.Runtime.InteropServices.ComTypes.STGMEDIUM medium)
            => throw new COMException("Caller-owned storage is unsupported.", MediumError);
        public int GetCanonicalFormatEtc(ref System.Runtime.InteropServices.ComTypes.FORMATETC input, out System.Runtime.InteropServices.ComTypes.FORMATETC output)
        { output = input; output.ptd = 0; return 0x00040130; }
        public void SetData(ref System.Runtime.InteropServices.ComTypes.FORMATETC format,
            ref System.Runtime.InteropServices.ComTypes.STGMEDIUM medium, bool release)
            => throw new COMException("Read-only file transfer.", unchecked((int)0x80004001));
        public System.Runtime.InteropServices.ComTypes.IEnumFORMATETC EnumFormatEtc(
            System.Runtime.InteropServices.ComTypes.DATADIR direction)
        {
            // Only the get direction is listed, because SetData refuses all data.
            if (direction != System.Runtime.InteropServices.ComTypes.DATADIR.DATADIR_GET)
                throw new COMException("Read-only file transfer.", unchecked((int)0x80004001));
            // Lists the three formats in the order GetData checks them.
            return new FormatEnumerator([Format(15), Format(unicodeName), Format(ansiName)]);
        }
        // MIDI drag and drop has no change-notification source.
        public int DAdvise(ref System.Runtime.InteropServices.ComTypes.FORMATETC format,
            System.Runtime.InteropServices.ComTypes.ADVF flags,
            System.Runtime.InteropServices.ComTypes.IAdviseSink sink, out int connection)
        { connection = 0; return NotSupported; }
        public void DUnadvise(int connection)
            => throw new COMException("No advisory connection.", NotSupported);
        public int EnumDAdvise(out System.Runtime.InteropServices.ComTypes.IEnumSTATDATA advise)
        { advise = null!; return NotSupported; }
    }

    /// <summary>
    /// Enumerates a fixed FORMATETC array with a cursor. Next, Skip and Reset move the cursor, and
    /// Clone copies it.
    /// </summary>
    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    sealed class FormatEnumerator(System.Runtime.InteropServices.ComTypes.FORMATETC[] formats, int position = 0) : System.Runtime.InteropServices.ComTypes.IEnumFORMATETC
    {
        /// <summary>
        /// The primary-constructor values are copied into fields so that Next and Skip can advance
        /// the cursor.
        /// </summary>
        System.Runtime.InteropServices.ComTypes.FORMATETC[] formats = formats; int position = position;
        public int Next(int count, System.Runtime.InteropServices.ComTypes.FORMATETC[]? output, int[]? fetched)
        {
            // Match the shell/OLE IEnumFORMATETC contract: only a one-element
            // request may omit fetched; reject null/count mismatched buffers.
            if (count < 0 || output == null || count > output.Length ||
                (count != 1 && (fetched is not { Length: not 0 }))) return unchecked((int)0x80070057);
            // Copies only what remains: with three formats and the cursor at 2, a request for 2
            // copies one, moves the cursor to 3 and returns 1 instead of 0.
            int actual = Math.Min(count, formats.Length - position);
            Array.Copy(formats, position, output, 0, actual); position += actual;
            if (fetched is { Length: not 0 }) fetched[0] = actual;
            return actual == count ? 0 : 1;
        }
        public int Skip(int count)
        { if (count < 0) return unchecked((int)0x80070057);
          // Skip stops at the end in the same way and returns 1 when fewer than count were
          // skipped.
          int actual = Math.Min(count, formats.Length - position); position += actual;
          return actual == count ? 0 : 1; }
        public int Reset() { position = 0; return 0; }
        /// <summary>
        /// The clone shares the array but has its own cursor, so advancing one does not move the
        /// other.
        /// </summary>
        public void Clone(out System.Runtime.InteropServices.ComTypes.IEnumFORMATETC clone)
            => clone = new FormatEnumerator(formats, position);
    }

    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    internal sealed class DropSource : IWindowsMidiDropSource
    {
        /// <summary>
        /// Returns 0 only while escape is false, no bit of 0x12 is set in keys and bit 0x01 is set.
        /// Otherwise it returns one of the two non-zero codes, and escape or 0x12 take precedence
        /// over the 0x01 test.
        /// </summary>
        public int QueryContinueDrag(bool escape, int keys) => escape || (keys & 0x12) != 0 ? 0x00040101
            : (keys & 0x01) != 0 ? 0 : 0x00040100;
        /// <summary>
        /// Returns the same code for every effect value.
        /// </summary>
        public int GiveFeedback(int effect) => 0x00040102;
    }
}
