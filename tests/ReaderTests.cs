/*
 * Drives RfReaderController directly over the shared pty, without CDllevPmc. The constructor opens
 * the controller on LibraryEnd and collects every event string it raises. Each test plays the
 * reader by writing answers through pty.Answer, which also runs the receive handler, and checks
 * each frame the controller writes in reply byte for byte. Dispose closes the port so the next
 * test can reopen it.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace evPrimacyLibrary.Tests
{
    [Collection("pty")]
    public class ReaderTests : IDisposable
    {
        /// <summary>
        /// Internal so LibraryTests can present the same card to the library.
        /// </summary>
        internal const string Uid = "0D 00 00 00 11 22 33 44 55 66 77 88 D7 61";
        const string ReadKey = "0F 00 23 00 11 22 33 44 55 66 77 88 00 0A 6C 9E";
        const string KeyAnswer = "09 00 00 00 64 6C 00 05 C4 CC";
        static readonly byte[] Serial = PtyPair.Hex("11 22 33 44 55 66 77 88");
        static readonly byte[] WriteOk = PtyPair.Hex("04 00 00 52 5A");

        readonly PtyPair pty;
        readonly RfReaderController reader;
        readonly List<string> events = new List<string>();

        public ReaderTests(PtyPair pty)
        {
            this.pty = pty;
            pty.Reader.DiscardInBuffer();
            reader = new RfReaderController(pty.LibraryEnd);
            // The port must open before events are subscribed and frames exchanged.
            Assert.True(reader.RFinitPort());
            reader.Event += events.Add;
        }

        public void Dispose()
        {
            reader.ClosePort();
        }

        [Fact]
        public void CommandFrames_CarryTheirCrc()
        {
            Assert.True(reader.SendRRReader());
            Assert.Equal("05 00 01 06 98 11", pty.Read(6));
            // Writes the two data bytes to block 4 of the card with this serial; the frame is 19
            // bytes.
            Assert.True(reader.CallRFWriteCardData3(Serial, 4, new Queue<byte>(new byte[] { 1, 2 })));
            Assert.Equal("12 00 21 08 11 22 33 44 55 66 77 88 05 01 02 00 00 C7 D7", pty.Read(19));
        }

        [Fact]
        public void RegisteredCard_GetsItsDataWritten_ThenReportsItsUid()
        {
            // Card info, time and lock blocks are set before the card appears, so the writes that
            // follow carry them.
            reader.sCardInfo(new byte[] { 1, 0x5a });
            reader.sCardTime(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 });
            reader.SetLockBlock(new[] { 1, 2, 3, 4 });
            pty.Answer(reader, PtyPair.Hex(Uid));
            Assert.Equal(ReadKey, pty.Read(16));
            pty.Answer(reader, PtyPair.Hex(KeyAnswer));
            Assert.Equal("12 00 21 08 11 22 33 44 55 66 77 88 01 00 11 10 4B DB E5", pty.Read(19));
            pty.Answer(reader, WriteOk);
            Assert.Equal("12 00 21 08 11 22 33 44 55 66 77 88 02 00 10 13 12 E7 47", pty.Read(19));
            pty.Answer(reader, WriteOk);
            Assert.Equal("12 00 21 08 11 22 33 44 55 66 77 88 03 15 14 17 16 70 A3", pty.Read(19));
            pty.Answer(reader, WriteOk);
            Assert.Equal("12 00 21 08 11 22 33 44 55 66 77 88 04 19 18 1B 00 2C 7D", pty.Read(19));
            // One lock frame is sent for each of the four blocks given to SetLockBlock, each after
            // the previous write is acknowledged.
            foreach (string lockFrame in new[] { "01 AC 9D", "02 37 AF", "03 BE BE", "04 01 CA" })
            {
                pty.Answer(reader, WriteOk);
                Assert.Equal("0E 00 22 08 11 22 33 44 55 66 77 88 " + lockFrame, pty.Read(15));
            }
            // No event is raised until the last lock write is acknowledged.
            Assert.Empty(events);
            pty.Answer(reader, WriteOk);
            Assert.Equal(new[] { "1,1122334455" }, events);
        }

        [Fact]
        public void CardWhoseBlocksAreWritten_IsRefusedAsUsed()
        {
            pty.Answer(reader, PtyPair.Hex(Uid));
            pty.Read(16);
            // The 55-byte answer is a 10-byte header followed by zeros, and it leads to the
            // already-used refusal event.
            byte[] blocks = new byte[55];
            PtyPair.Hex("36 00 00 00 64 6C 00 05 00 01").CopyTo(blocks, 0);
            pty.Answer(reader, blocks);
            Assert.Equal(new[] { "-1,사용불가(이미 사용)" }, events);
        }
    }
}
