/*
 * Runs CDllevPmc end to end. The RF reader is a socat pty pair shared with ReaderTests, and the
 * named printer is attached or detached through PtyPair.Attach. xUnit builds a new instance, with
 * its own CDllevPmc, for each test. The constructor reattaches the printer, discards bytes earlier
 * tests left unread, and writes an 8x8 blue PNG. Issue runs a print call on a task, waits for its
 * first reader frame, then lets the test answer through the controller in the private objrf field.
 * Tests fail on exact result strings and frame bytes.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Threading.Tasks;
using evPrimacyLibrary.Printer;
using Xunit;

namespace evPrimacyLibrary.Tests
{
    /// <summary>
    /// The "pty" collection shares one PtyPair with ReaderTests. Parallelization is disabled for
    /// the whole assembly, so tests never interleave on the pty.
    /// </summary>
    [Collection("pty")]
    public class LibraryTests : IDisposable
    {
        // 22 digits: ten time fields, the expiry 2099-12-31 at chars 10-15, the card info 01.
        const string CardData = "0102030405991231070801";
        /// <summary>
        /// The same text CPrinter.OpenEvoPrinter sets when the printer cannot be opened.
        /// </summary>
        const string NoPrinter = "프린터를 열 수 없습니다.";

        readonly PtyPair pty;
        readonly CDllevPmc pmc = new CDllevPmc();
        readonly string photo = Path.Combine(Path.GetTempPath(), "evpmc-photo.png");

        public LibraryTests(PtyPair pty)
        {
            this.pty = pty;
            // Tests detach the printer partway through, so each one starts with it attached again.
            PtyPair.Attach(true);
            pty.Reader.DiscardInBuffer();
            using (Bitmap bitmap = new Bitmap(8, 8))
            {
                // The blue fill is what the pixel check in
                // PrintedPage_HasThePhotoAndTextWhereAndAsSet looks for.
                using (Graphics g = Graphics.FromImage(bitmap)) g.Clear(Color.Blue);
                bitmap.Save(photo);
            }
        }

        public void Dispose()
        {
            pmc.Dispose();
            PtyPair.Attach(true);
        }

        /// <summary>Starts an issue, waits for the reader's inventory frame, then plays the reader.</summary>
        string Issue(Func<string> print, Action<RfReaderController> playReader)
        {
            Assert.Equal("", pmc.InitValue(pty.LibraryEnd));
            // The print call blocks until the reader answers, so it runs on a task while this
            // thread reads the frame and answers.
            Task<string> issue = Task.Run(print);
            Assert.Equal("05 00 01 06 98 11", pty.Read(6));
            playReader(PtyPair.Field<RfReaderController>(pmc, "objrf"));
            // Waits for the print call; an exception inside it surfaces as AggregateException.
            return issue.Result;
        }

        [Fact]
        public void InitValue_OpensTheReader_OrSaysWhy()
        {
            Assert.Equal("", pmc.InitValue(pty.LibraryEnd));
            using (CDllevPmc other = new CDllevPmc())
            {
                // An unopenable or empty port gives the same message asking to install the reader.
                Assert.Equal("리더기를 설치해 주십시오.", other.InitValue("/dev/no-such-port"));
                Assert.Equal("리더기를 설치해 주십시오.", other.InitValue(""));
                PtyPair.Attach(false);
                // With the reader port fine but no printer, the answer is "-1," plus the printer
                // message.
                Assert.Equal("-1," + NoPrinter, other.InitValue(pty.LibraryEnd));
            }
        }

        [Fact]
        public void PrintCmd2_StartsTheReader_AndTimesOutWithoutAnAnswer()
        {
            // The reader is never answered, so the call finishes with the check-printer message.
            Assert.Equal("-1,???프린터를 확인해 주십시오.", Issue(() => pmc.PrintCmd2(photo, "a", "b", "c", CardData, "7"), reader => { }));
        }

        [Fact]
        public void PrintedPage_HasThePhotoAndTextWhereAndAsSet()
        {
            // The picture rectangle starts at (40,40) and is 300x400, so its centre is (40+150,
            // 40+200) = (190, 240). The first text starts at (40,600).
            Assert.True(pmc.SetPrintText(40, 40, 300, 400, 40, 600, "Arial", 60, 40, 700, "Arial", 40, 40, 800, "Arial", 40));
            Assert.True(pmc.SetTextColor(255, 0, 0));
            using (Bitmap page = new Bitmap(648, 1016))
            {
                Assert.Equal("-1,불량카드입니다.카드를 배출해 주십시오.", Issue(() => pmc.PrintCmd2(photo, "WWWW", "b", "c", CardData, "7"), reader =>
                {
                    // The spooler's part: the page is drawn by the library's own page handler.
                    using (Graphics g = Graphics.FromImage(page))
                        typeof(CDllevPmc).GetMethod("CallPrintDocument", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(pmc, new object[] { g });
                    // The page is drawn before the refusing answer, so the drawing is checked even
                    // though the issue fails.
                    pty.Answer(reader, PtyPair.Hex("04 00 0E 2C B3"));
                }));
                Assert.Equal(Color.Blue.ToArgb(), page.GetPixel(190, 240).ToArgb());
                bool red = false;
                // Rows 600 to 699 span from the first text's y to the second text's y, and red
                // comes from SetTextColor(255,0,0).
                for (int y = 600; y < 700; y++)
                    for (int x = 40; x < page.Width; x++)
                        red |= page.GetPixel(x, y).ToArgb() == Color.Red.ToArgb();
                Assert.True(red);
            }
        }

        [Fact]
        public void PrintCmd2_RefusesBeforeTheReader()
        {
            Assert.Equal("", pmc.InitValue(pty.LibraryEnd));
            // A missing image file is refused before any reader frame is sent.
            Assert.Equal("-1,이미지가 존재하지 않습니다.", pmc.PrintCmd2("/no/such.png", "a", "b", "c", CardData, "7"));
            // Card data of 4 characters is too short for the expiry at chars 10-15. The exception
            // comes back as "-1," plus its text instead of being thrown.
            Assert.StartsWith("-1,System.ArgumentOutOfRangeException", pmc.PrintCmd2(photo, "a", "b", "c", "0102", "7"));
            PtyPair.Attach(false);
            // A detached printer here gives a different message from NoPrinter.
            Assert.Equal("-1,프린터를 확인하세요", pmc.PrintCmd2(photo, "a", "b", "c", CardData, "7"));
        }

        [Fact]
        public void PrintCmd_EjectsABadCard()
        {
            using (Image image = Image.FromFile(photo))
            {
                Assert.Equal("-1,불량카드입니다.카드를 배출해 주십시오.",
                    Issue(() => pmc.PrintCmd(image, "a", "b", "c", CardData, "7"),
                          reader => pty.Answer(reader, PtyPair.Hex("04 00 0E 2C B3"))));
            }
            // A null image gets the same answer as a missing file.
            Assert.Equal("-1,이미지가 존재하지 않습니다.", pmc.PrintCmd(null, "a", "b", "c", CardData, "7"));
        }

        [Fact]
        public void ReaderRefusals_EjectTheCard_AndAddWhyTheEjectFailed()
        {
            Assert.Equal("-1,사전미등록 카드입니다.", Issue(() => pmc.PrintCmd2(photo, "a", "b", "c", CardData, "7"), reader =>
            {
                pty.Answer(reader, PtyPair.Hex(ReaderTests.Uid));
                // Consumes the 16-byte frame the library sends after the UID.
                pty.Read(16);
                pty.Answer(reader, PtyPair.Hex("09 00 00 00 FF FF FF FF 00 00"));
            }));
            Assert.Equal("-1,이미사용한카드입니다.카드를 배출해 주십시오." + NoPrinter, Issue(() => pmc.PrintCmd2(photo, "a", "b", "c", CardData, "7"), reader =>
            {
                // Detaching before the answer makes the eject fail, and its printer message is
                // appended to the refusal.
                PtyPair.Attach(false);
                pty.Answer(reader, PtyPair.Hex("05 00 0F 0F 00 00"));
            }));
        }

        [Fact]
        public void CardCommands_NeedThePrinter()
        {
            Assert.Equal("", pmc.InitValue(pty.LibraryEnd));
            // Each card command returns true with the printer attached and false without it.
            Func<bool>[] commands = { pmc.SetReadPosition, pmc.SetEject, pmc.SetReset, pmc.CardErase, pmc.CardFrontIn };
            Assert.All(commands, command => Assert.True(command()));
            Assert.Equal("1,정상포지션", pmc.CallReadPosition());
            PtyPair.Attach(false);
            Assert.All(commands, command => Assert.False(command()));
            Assert.Equal("-1," + NoPrinter, pmc.CallReadPosition());
        }

        [Fact]
        public void CloseLibrary_AndClosePort_CloseTheReader_Once()
        {
            using (CDllevPmc other = new CDllevPmc())
            {
                // Each library is closed with a different method. The second call checks that
                // closing an already closed port does not throw.
                foreach (CDllevPmc library in new[] { pmc, other })
                {
                    Assert.Equal("", library.InitValue(pty.LibraryEnd));
                    // Reaches the reader's SerialPort through the private objrf and RFPortControl
                    // fields.
                    SerialPort port = PtyPair.Field<SerialPort>(PtyPair.Field<RfReaderController>(library, "objrf"), "RFPortControl");
                    Action close = library == pmc ? (Action)library.CloseLibrary : library.ClosePort;
                    close();
                    Assert.False(port.IsOpen);
                    close();
                }
            }
        }

        [Fact]
        public void Pebble_ReadsOneValueAQuery_InOrder()
        {
            CPebble pebble = new CPebble();
            pebble.gsPrinterName = PtyPair.PrinterName;
            Assert.True(pebble.IDPrt());
            // Each query replaces csaValue with its own values, in query order.
            Assert.Equal(new[] { "STAND-IN PRINTER", "SN00000001", "KIT00001", "FW 1.00" }, pebble.csaValue);
            Assert.True(pebble.GetStatusPrt());
            Assert.Equal(new[] { "0", "0", "0", "1000", "0", "2" }, pebble.csaValue);
            PtyPair.Attach(false);
            pebble.IDPrt();
            // Without the printer, csaValue is left empty.
            Assert.Empty(pebble.csaValue);
        }

        [Fact]
        public void Printer_RefusalClearsTheFlag_SuccessLeavesIt()
        {
            CPrinter printer = new CPrinter();
            printer.gsPrinterName = PtyPair.PrinterName;
            Assert.NotEqual(IntPtr.Zero, printer.OpenEvoPrinter());
            bool ok = true;
            printer.SetCde = "\x1BXx\r";
            // This command gets an "ERR" reply, which clears ok and fills getLastAnswerError.
            Assert.False(printer.WRPrinter(ref ok));
            Assert.False(ok);
            Assert.StartsWith("ERR", printer.getLastAnswerError);
            Assert.True(printer.DoAction("\x1BRfv\r", 2000, ref ok));
            // DoAction succeeds yet ok stays false, because success never sets the flag back.
            Assert.False(ok);
            Assert.Equal("FW 1.00", printer.getLastAnswer);
            printer.CloseEvoPrinter();
        }

        [Fact]
        public void FileWriter_ReplacesAnEarlierLongerOutput()
        {
            string output = Path.Combine(Path.GetTempPath(), "evpmc-output.prn");
            File.WriteAllText(output, "an earlier, longer output");
            IWriter writer = new WriterFactory().CreateWriter("File", output);
            Assert.True(writer.Open());
            writer.Write(new byte[] { 0x1B, 0x53 }, 2);
            writer.Close();
            // Only the 2 written bytes remain, so the earlier, longer content was replaced rather
            // than overwritten in place.
            Assert.Equal(new byte[] { 0x1B, 0x53 }, File.ReadAllBytes(output));
            File.Delete(output);
        }

        [Fact]
        public void HostChecks_Answer()
        {
            // Hello answers with the current directory whatever message it gets, and test2 answers
            // with the first array element.
            Assert.Equal(Environment.CurrentDirectory, pmc.Hello("x"));
            using (Image image = Image.FromFile(photo)) Assert.Equal("test", pmc.test(image));
            Assert.Equal("a", pmc.test2(new[] { "a", "b" }));
        }
    }
}
