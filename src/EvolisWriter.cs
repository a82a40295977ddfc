/*
 * Sends raw command bytes to a card printer through a native I/O library and reads its replies,
 * behind the same IWriter contract that FileWriter fills. Open gets an integer handle that Write,
 * Close and IsLaminatorReady all share. Zero in _printerPtr means nothing is open, so Open must
 * succeed before the other calls do any work. Write and Close turn a false result from the native
 * side into an IOException. IsLaminatorReady reports read failures as false and throws only when
 * the reply is not a number.
 */
using System;
using System.Runtime.InteropServices;


namespace evPrimacyLibrary
{
    internal class EvolisWriter : IWriter
    {
        /// <summary>
        /// Entry points use stdcall-decorated names, where the number after @ is the byte size of
        /// the arguments; Open treats a zero result from OpenPebble as failure.
        /// </summary>
        [DllImport("Iomem.dll", EntryPoint = "_OpenPebble@4")]
        public static extern int OpenPebble([In] string printerName);

        [DllImport("Iomem.dll", EntryPoint = "_ClosePebble@4")]
        public static extern bool ClosePebble([In] int printerHandle);

        /// <summary>
        /// ReadPebble writes into memory the caller allocates, up to answerSize bytes, and reports
        /// the byte count back through dataSize.
        /// </summary>
        [DllImport("Iomem.dll", EntryPoint = "_ReadPebble@16")]
        public static extern bool ReadPebble(
                [In] Int32 printerHandle,
                [In, Out] IntPtr answer,
                [In] Int32 answerSize,
                [In, Out] ref Int32 dataSize);

        [DllImport("Iomem.dll", EntryPoint = "_WritePebble@12", CharSet = CharSet.Ansi)]
        public static extern bool WritePebble(
                [In] Int32 printerHandle,
                [In] Byte[] cde,
                [In] Int32 cdeSize);

        [DllImport("Iomem.dll", EntryPoint = "_GetIomemVersion@4")]
        public static extern bool GetIomemVersion([Out] IntPtr version);

        [DllImport("Iomem.dll", EntryPoint = "_GetTimeout@0")]
        public static extern Int32 GetTimeout();

        [DllImport("Iomem.dll", EntryPoint = "_SetTimeout@4")]
        public static extern bool SetTimeout([In] Int32 timeout);

        [DllImport("Iomem.dll", EntryPoint = "_GetStatusEvo@8")]
        public static extern bool GetStatusEvo(
                [In] Int32 printerHandle,
                [In, Out] ref Int32 statusMask);

        /// <summary>
        /// Native handle from OpenPebble; it stays zero until Open succeeds, and every other method
        /// checks it first.
        /// </summary>
        private int _printerPtr;		/* Handle of OutputMemory */
        private readonly string _printername;

        public EvolisWriter(string targetName)
        {
            _printerPtr = 0;
            _printername = targetName;
        }

        public bool Open()
        {
            _printerPtr = OpenPebble(_printername);
            if (_printerPtr == 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Requires a successful Open; size is passed on as the byte count, so it must not exceed
        /// buffer.Length.
        /// </summary>
        public void Write(byte[] buffer, int size)
        {
            if (_printerPtr == 0)
            {
                throw new NullReferenceException();
            }
            if (!WritePebble(_printerPtr, buffer, size))
            {
                throw new System.IO.IOException("WritePebble failed");
            }
        }

        public void Close()
        {
            if (_printerPtr != 0)
            {
                if (!ClosePebble(_printerPtr))
                {
                    throw new System.IO.IOException("ClosePebble failed");
                }
            }
        }

        public bool IsLaminatorReady()
        {
            if (_printerPtr == 0)
            {
                return false;
            }
            // The reply buffer is 512 bytes of unmanaged memory because ReadPebble writes through
            // a raw pointer; each return path below frees it.
            IntPtr bufferPtr = Marshal.AllocHGlobal(512);
            if (bufferPtr.Equals(IntPtr.Zero))
            {
                return false;
            }

            int dataLen = 0;

            if (!ReadPebble(_printerPtr, bufferPtr, 512, ref dataLen))
            {
                Marshal.FreeHGlobal(bufferPtr);
                return false;
            }

            // Reads ANSI text up to the first NUL byte, then frees the buffer before parsing, so a
            // parse failure cannot leave it allocated.
            string resultString = Marshal.PtrToStringAnsi(bufferPtr);
            Marshal.FreeHGlobal(bufferPtr);
            if (resultString == null) return false;

            int answer;
            try
            {
                // Any numeric reply other than zero gives false; non-numeric text is rethrown with
                // the raw reply attached, so the caller sees what the printer sent.
                answer = Int32.Parse(resultString);
            }
            catch (Exception)
            {
                throw new Exception("Failed :" + resultString);
            }
            // 0이 준비된 상태
            if (answer == 0)
            {
                return true;
            }
            return false;
        }
    }
}
