using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace evPrimacyLibrary.Tests
{
    /// <summary>
    /// The reader's serial line: a socat pty pair. The library opens LibraryEnd; at Reader the tests read
    /// the frames that it writes and write the reader's answers. Needs LD_PRELOAD=stubs/bin/libptyioctl.so.
    /// </summary>
    public class PtyPair : IDisposable
    {
        public const string PrinterName = "Evolis Tattoo Rewrite";
        public readonly string LibraryEnd;
        public readonly SerialPort Reader;
        private readonly Process socat;
        private readonly string dir;

        public PtyPair()
        {
            dir = Path.Combine(Path.GetTempPath(), "evpmc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            LibraryEnd = Path.Combine(dir, "rf");
            string readerEnd = Path.Combine(dir, "reader");
            socat = Process.Start(new ProcessStartInfo("socat",
                "pty,raw,echo=0,link=" + LibraryEnd + " pty,raw,echo=0,link=" + readerEnd) { UseShellExecute = false });
            while (!File.Exists(readerEnd) || !File.Exists(LibraryEnd)) Thread.Sleep(50);
            Reader = new SerialPort(readerEnd) { ReadTimeout = 5000 };
            Reader.Open();
        }

        /// <summary>Attaches the stand-in printer under the name that InitValue sets, or detaches it.</summary>
        public static void Attach(bool attached)
        {
            Environment.SetEnvironmentVariable("IOMEM_PRINTER", attached ? PrinterName : null);
        }

        public static byte[] Hex(string hex)
        {
            return hex.Split(' ').Select(b => Convert.ToByte(b, 16)).ToArray();
        }

        /// <summary>Reads the next frame that the library wrote, of the given length.</summary>
        public string Read(int length)
        {
            byte[] frame = new byte[length];
            for (int n = 0; n < length; )
                n += Reader.Read(frame, n, length - n);
            return BitConverter.ToString(frame).Replace("-", " ");
        }

        /// <summary>
        /// Writes the reader's answer and runs the controller's receive handler, as Mono never raises
        /// DataReceived.
        /// </summary>
        public void Answer(object controller, byte[] answer)
        {
            Reader.Write(answer, 0, answer.Length);
            controller.GetType().GetMethod("RFDataReceviedHandler", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(controller, new object[] { null, null });
        }

        public static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        public void Dispose()
        {
            Reader.Close();
            socat.Kill();
            socat.WaitForExit();
            Directory.Delete(dir, true);
        }
    }

    [CollectionDefinition("pty")]
    public class PtyCollection : ICollectionFixture<PtyPair>
    {
    }
}
