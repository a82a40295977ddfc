/*
 * Drives an RF card reader over a serial port. A timer sends poll frames, and the DataReceived
 * handler classifies each reply by its byte count and sends the next command itself. One card
 * therefore goes through detection, check-byte verification, a block 1 write, date/time block
 * writes, block locks and a success event. Each outgoing frame starts with its length minus one
 * and ends with a low-byte-first CRC-16 of the preceding bytes. Callers fill the lock, card info
 * and date/time queues and call RFinitPort beforehand; Serial, snNumber, WriteCnt and RFrdCnt
 * carry state between replies.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.IO.Ports;
using System.Management;
using System.Timers;
using System.Threading;

namespace evPrimacyLibrary
{
    class RfReaderController
    {
        /// <summary>
        /// Created in RFinitPort; every send method writes to it inside a try, so a send before
        /// initialization returns false instead of throwing.
        /// </summary>
        private SerialPort RFPortControl;
        /// <summary>
        /// Hex text of the current card's serial, always 16 characters because Serial has 8 bytes;
        /// the success event reports its first 10.
        /// </summary>
        private string snNumber;
        /// <summary>
        /// Poll ticks since the last detection or reader-error reply; RFWork reports a
        /// communication failure once it exceeds 2.
        /// </summary>
        private int RFrdCnt = 0;
        /// <summary>
        /// Date/time blocks already written for the current card, reset to 0 on detection; each
        /// write frame uses WriteCnt + 1 as its block number.
        /// </summary>
        private int WriteCnt = 0;
        private const int STX = 0x02;
        private const int ETX = 0x03;
        /// <summary>
        /// Serial of the card being processed, copied from the detection reply and reused by every
        /// later frame both as address bytes and as the XOR key for written data.
        /// </summary>
        private byte[] Serial = new byte[8];
        private byte[] WriteByte;
        /// <summary>
        /// Block numbers locked one per write acknowledgment after the date/time writes finish, in
        /// the order SetLockBlock received them.
        /// </summary>
        private Queue<int> LockBlockNum;
        private Queue<byte> SerialBuff = new Queue<byte>(8);
        /// <summary>
        /// Up to two bytes, XORed with Serial[0] and written into block 1 by CallRFWriteCardData1.
        /// </summary>
        private Queue<byte> CardInfo;
        /// <summary>
        /// Bytes spread over blocks 2 to 4 by CallRFWriteCardData2: 3 in block 2 and up to 4 each
        /// in blocks 3 and 4, so at most 11 are used per card.
        /// </summary>
        private Queue<byte> CardDateTime;
        private string rfPort = "COM1";
        public string ValidDate = "";
        /// <summary>
        /// Selects EncryptValnoZo2 instead of Encrypt2MJ for the check byte in block 1; both flags
        /// are reset to false whenever a new card is detected.
        /// </summary>
        public bool Encript_ValnoZo = false;
        public bool Encript_ValnoZo_chk = false;

        /// <summary>
        /// Receives "code,text" strings: -1 with a message on any failure, or 1 with the card
        /// number after the last write or lock succeeds.
        /// </summary>
        public event EventDelegate Event;

        public void EventHandler(string str)
        {
            Event(str);
        }

        /// <summary>
        /// Replaces the pending lock list; like the data queues, it is consumed by the reply chain
        /// and never refilled there, so it must be loaded before each card that needs it.
        /// </summary>
        public void SetLockBlock(int[] lockNum)
        {
            LockBlockNum.Clear();
            foreach (Int32 stra in lockNum)
                LockBlockNum.Enqueue(stra);
        }
        public void sCardInfo(byte[] data)
        {
            CardInfo.Clear();
            foreach (byte _b in data)
                CardInfo.Enqueue(_b);
        }
        public void sCardTime(byte[] data)
        {
            CardDateTime.Clear();
            foreach (byte _b in data)
                CardDateTime.Enqueue(_b);
        }
        /// <summary>
        /// Its Elapsed handler and the receive handler both stop it, so it does not keep polling on
        /// its own; something must start it again for each poll.
        /// </summary>
        public System.Timers.Timer RFtimer;

        public RfReaderController(string _rfPort)
        {
            this.rfPort = _rfPort;
            this.ValidDate = "140326123015053016301101";
            this.CardInfo = new Queue<byte>(2);
            this.CardDateTime = new Queue<byte>(8);
            this.LockBlockNum = new Queue<int>(3);

            WriteByte = new byte[19];

            WriteByte[0] = 18;
            WriteByte[1] = 0;
            WriteByte[2] = 0x21;
            WriteByte[3] = 8;

            RFtimer = new System.Timers.Timer();
            RFtimer.Interval = 100;
            RFtimer.Elapsed += new System.Timers.ElapsedEventHandler(RFtimer_Elapsed);
        }

        /// <summary>
        /// Builds a new port at 19200 baud, 8 data bits, no parity, one stop bit and no handshake,
        /// attaches the receive handler, then opens it; returns false on an empty port name or any
        /// open failure.
        /// </summary>
        public bool RFinitPort()
        {
            RFPortControl = new SerialPort();
            RFPortControl.BaudRate = 19200;
            RFPortControl.Parity = Parity.None;
            RFPortControl.StopBits = StopBits.One;
            RFPortControl.DataBits = 8;
            RFPortControl.Handshake = Handshake.None;
            RFPortControl.DataReceived += new SerialDataReceivedEventHandler(RFDataReceviedHandler);
            try
            {
                if (!this.RFReadOpen())
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                this.SaveErrLog(ex.ToString());
                return false;
            }
            return true;

        }

        /// <summary>
        /// Closes an open port before setting PortName, because SerialPort rejects a name change
        /// while open; any exception becomes false.
        /// </summary>
        private bool RFReadOpen()
        {
            try
            {
                if (this.rfPort == "")
                {
                    return false;
                }
                if (!this.RFPortControl.IsOpen)
                {
                    this.RFPortControl.PortName = this.rfPort;
                    this.RFPortControl.Open();
                    return true;
                }
                else
                {
                    RFPortControl.Close();
                    this.RFPortControl.PortName = this.rfPort;
                    this.RFPortControl.Open();
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Detaches the receive handler before closing; errors are swallowed, and a closed or
        /// never-created port is left alone.
        /// </summary>
        public void ClosePort()
        {
            try
            {
                if (RFPortControl != null)
                {
                    if (RFPortControl.IsOpen)
                    {
                        RFPortControl.DataReceived -= RFDataReceviedHandler;
                        RFPortControl.Close();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reflected CRC-16 with polynomial 0x8408 (0x1021 bit-reversed), preset 0xFFFF and no
        /// final XOR, over every byte; used by the check-byte routines, whose inputs carry no CRC
        /// slot.
        /// </summary>
        private long crc_16all(byte[] data_p)
        {
            int i;
            UInt16 POLYNOMIAL = 0x8408;
            UInt16 PRESET_VALUE = 0xFFFF;

            UInt16 current_crc_value;
            int j;

            int length = data_p.Length;
            current_crc_value = PRESET_VALUE;
            for (i = 0; i < length; i++)
            {
                current_crc_value ^= data_p[i];

                for (j = 0; j < 8; j++)
                {
                    if ((current_crc_value & 0x0001) > 0) current_crc_value = (UInt16)((current_crc_value >> 1) ^ POLYNOMIAL);
                    else current_crc_value = (UInt16)(current_crc_value >> 1);
                }
            }
            return current_crc_value;
        }

        /// <summary>
        /// Same CRC but stops two bytes short, so a frame can be passed with its trailing CRC slots
        /// included; for the 6-byte poll frame it covers bytes 0 to 3, so filling byte 4 first does
        /// not change byte 5.
        /// </summary>
        private long crc_16(byte[] data_p)
        {
            int i;
            UInt16 POLYNOMIAL = 0x8408;//crc-ccitt
            UInt16 PRESET_VALUE = 0xFFFF;
            UInt16 current_crc_value;
            int j;

            int length = data_p.Length;
            current_crc_value = PRESET_VALUE;

            for (i = 0; i < length - 2; i++)
            {
                current_crc_value ^= data_p[i];

                for (j = 0; j < 8; j++)
                {
                    if ((current_crc_value & 0x0001) > 0) current_crc_value = (UInt16)((current_crc_value >> 1) ^ POLYNOMIAL);
                    else current_crc_value = (UInt16)(current_crc_value >> 1);
                }
            }
            return current_crc_value;
        }

        //접촉식 리더리 검색.....
        public bool SendRRReader()
        {
            // Byte 0 is total length minus one (5 here), byte 2 differs per request (0x01 here,
            // 0x21 for writes, 0x22 for locks, 0x23 for reads), and the last two bytes hold the
            // CRC.
            byte[] byteArray = new byte[6];
            byteArray[0] = 0x05; // uCmdLen: 5
            byteArray[1] = 0x00;
            byteArray[2] = 0x01; // 2로 변경 시 CPU형
            byteArray[3] = 0x06; // ulen
            byteArray[4] = Convert.ToByte(this.crc_16(byteArray) & 0xFF);
            byteArray[5] = Convert.ToByte(this.crc_16(byteArray) >> 8 & 0xFF);

            try
            {
                SaveErrLog("sendRRReader");
                RFPortControl.Write(byteArray, 0, byteArray.Length);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Parses reader replies and sends the follow-up command, so a card runs from detection to
        /// the success event without outside calls.
        /// </summary>
        private void RFDataReceviedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                // Stops polling, then waits 100 ms so the rest of the reply can arrive before
                // BytesToRead is sampled; a reply still arriving after the wait is judged by its
                // partial length.
                RFtimer.Stop();
                System.Threading.Thread.Sleep(100);
                int buflen = 0;
                buflen = RFPortControl.BytesToRead;

                byte[] buffer = new byte[buflen];
                RFPortControl.Read(buffer, 0, buflen);
                for (int i = 0; i < buffer.Length; i++)
                {
                    SerialBuff.Enqueue(buffer[i]);
                }

                byte[] a = SerialBuff.ToArray();
                SaveErrLog(BitConverter.ToString(a));
                // Each reply's first byte is its length minus one, so the count picks the reply
                // type: 5 for status, 6 for a used card, 14 for detection, 10 or 55 for read data.
                if (SerialBuff.Count == 5)
                {
                    //Reader Error.
                    if (((((a[0] == 0x04) & (a[1] == 0x00)) & (a[2] == 0x0e)) & (a[3] == 0x2c)) & (a[4] == 0xb3))
                    {
                        // Reader-error reply: clears the card number and poll count, reports -1,
                        // and sends nothing further for this card.
                        snNumber = "";
                        RFrdCnt = 0;
                        Event("-1,불량카드입니다.카드를 배출해 주십시오.");

                        SerialBuff.Clear();
                    }
                    else if (((((a[0] == 0x04) & (a[1] == 0x00)) & (a[2] == 0x00)) & (a[3] == 0x52)) & (a[4] == 0x5a))
                    {
                        // Write or lock acknowledgment. With 8 date/time bytes queued, WriteCnt 1
                        // writes block 2 with 3 bytes, 2 writes block 3 with 4, and 3 writes block
                        // 4 with the last byte and padding. Later acknowledgments lock the queued
                        // blocks, and the one after the last lock reports success.
                        SerialBuff.Clear();
                        if (CardDateTime.Count > 0 && WriteCnt < 3)
                            CallRFWriteCardData2(Serial, ++WriteCnt, CardDateTime);
                        else if (LockBlockNum.Count > 0)
                            CallRFWriteLock(Serial, LockBlockNum.Dequeue());
                        else
                            Event(String.Format("{0},{1}", 1, snNumber.Substring(0, 10)));
                    }

                }
                else if (SerialBuff.Count == 6)
                {
                    // Only bytes 0 to 3 are checked; any other 6-byte reply is dropped at the end
                    // of the handler.
                    if ((((a[0] == 0x5) & (a[1] == 0x00)) & (a[2] == 0x0f)) & (a[3] == 0x0f))
                    {
                        SerialBuff.Clear();
                        Event("-1,이미사용한카드입니다.카드를 배출해 주십시오.");
                    }
                }
                else if (SerialBuff.Count == 14)
                {
                    if (((a[0] == 0x0d) && (a[1] == 0x00)) && (a[2] == 0x00) && (a[3] == 0x00))
                    {
                        // Card detected: resets the per-card counters so the write and poll
                        // sequence starts fresh.
                        SerialBuff.Clear();
                        WriteCnt = 0;
                        RFrdCnt = 0;

                        for (int k = 0; k < 8; k++)
                        {
                            Serial[k] = a[k + 4];
                        }

                        // E.g. serial bytes 01 23 45 67 89 AB CD EF give "0123456789ABCDEF",
                        // reported on success as "1,0123456789".
                        snNumber = BitConverter.ToString(Serial).Replace("-", "");

                        Encript_ValnoZo = false;
                        Encript_ValnoZo_chk = false;
                        // Sends the 0x23 read request; its reply is expected as the 10- or 55-byte
                        // case below.
                        CallReadEncrypt(Serial, 10);
                    }
                }
                else if (SerialBuff.Count == 10)
                {
                    if ((a[0] == 0x09) && (a[1] == 0x00) && (a[2] == 0x00))
                    {
                        SaveErrLog("1");
                        SerialBuff.Clear();
                        // Bytes 4 to 7 of the reply must equal Encrypt(Serial) exactly; the first
                        // mismatch reports -1 and ends the chain.
                        byte[] _key = Encrypt(Serial);
                        for (int k = 0; k < 4; k++)
                        {
                            if (a[k + 4] != _key[k])
                            {
                                Event("-1,사전미등록 카드입니다.");
                                return;
                            }
                        }

                        // WriteCnt is 0 after detection, so this writes block 1 with a use count
                        // of 0.
                        CallRFWriteCardData1(Serial, WriteCnt, 0, CardInfo);
                    }
                }
                else if (SerialBuff.Count == 55)
                {
                    // The 55-byte reply is accepted with first byte 0x36 or 0x0e and verified the
                    // same way.
                    if ((((a[0] == 0x36) && (a[1] == 0x00)) && (a[2] == 0x00))
                        || (((a[0] == 0x0e) && (a[1] == 0x00)) && (a[2] == 0x00)))
                    {
                        SaveErrLog("2");
                        SerialBuff.Clear();
                        byte[] _key = Encrypt(Serial);
                        for (int k = 0; k < 4; k++)
                        {
                            if (a[k + 4] != _key[k])
                            {
                                Event("-1,사전미등록 카드입니다.");
                                return;
                            }
                        }
                        
                        // Bytes 9 to 12 must all be zero (a byte's ToString() is "0" only for
                        // value 0); any other value reports the card as used and stops.
                        if ((a[9].ToString() == "0") && (a[10].ToString() == "0") && (a[11].ToString() == "0") && (a[12].ToString() == "0"))
                        {
                        }
                        else
                        {
                            SaveErrLog("3");
                            Event("-1,사용불가(이미 사용)");
                            return;
                        }
                        CallRFWriteCardData1(Serial, WriteCnt, 0, CardInfo);
                    }
                }

                // Reached by every path that does not return early, so bytes whose count or header
                // matched no case are dropped rather than kept for the next event.
                SerialBuff.Clear();
            }
            catch (Exception m)
            {
                if (RFPortControl.IsOpen)
                {
                    SaveErrLog(m.ToString());
                }
            }
        }

        /// <summary>
        /// Lock request: a 15-byte frame with byte 2 = 0x22, the 8 serial bytes, the block number
        /// at byte 12 (low 8 bits only) and the CRC; its acknowledgment drives the next step in the
        /// receive handler.
        /// </summary>
        public bool CallRFWriteLock(byte[] Serial, int blockNum)
        {
            try
            {
                byte[] byteArray = new byte[15];
                byteArray[0] = 0x0e;
                byteArray[1] = 0x00;
                byteArray[2] = 0x22;
                byteArray[3] = 8; // data length
                for (int k = 0; k < 8; k++)
                {
                    byteArray[k + 4] = Serial[k];
                }

                byteArray[12] = (byte)blockNum; // block number
                byteArray[13] = Convert.ToByte(this.crc_16(byteArray) & 0xFF);
                byteArray[14] = Convert.ToByte(this.crc_16(byteArray) >> 8 & 0xFF);

                this.RFPortControl.Write(byteArray, 0, byteArray.Length);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }


        /// <summary>
        /// Derives the 4 check bytes compared against a card's read reply. The first 4 serial bytes
        /// plus 4 fixed bytes go through crc_16all, and fixed masks are applied to the low and high
        /// CRC bytes.
        /// </summary>
        private byte[] Encrypt(byte[] serial)
        {
            //badgeCode
            byte[] data = new byte[8];
            data[0] = serial[0];
            data[1] = serial[1];
            data[2] = serial[2];
            data[3] = serial[3];

            data[4] = 0x00; // salt placeholder
            data[5] = 0x00; // salt placeholder
            data[6] = 0x00; // salt placeholder
            data[7] = 0x00; // salt placeholder

            byte data1 = Convert.ToByte(this.crc_16all(data) & 0xFF);
            byte data2 = Convert.ToByte(this.crc_16all(data) >> 8 & 0xFF);

            byte[] _val = new byte[4];

            // Masking keeps only the bits set in both values, e.g. data1 = 0xFF gives _val[0] =
            // 0x74 and _val[1] = 0x6f.
            _val[0] = Convert.ToByte(data1 & 0x74);
            _val[1] = Convert.ToByte(data1 & 0x6f);
            _val[2] = Convert.ToByte(data2 & 0x00);
            _val[3] = Convert.ToByte(data2 & 0x05);
            return _val;
        }
        /// <summary>
        /// Two-byte check over any input plus 4 fixed bytes: the low CRC byte is masked with 0x74
        /// and the high byte with 0x6f; CallRFWriteCardData1 writes only the first byte.
        /// </summary>
        public byte[] Encrypt2MJ(byte[] data)
        {
            byte[] sdata = new byte[data.Length + 4];
            int k;
            for (k = 0; k < data.Length; k++)
            {
                sdata[k] = data[k];
            }
            sdata[k] = 0x00; // salt placeholder
            sdata[k + 1] = 0x00; // salt placeholder
            sdata[k + 2] = 0x00; // salt placeholder
            sdata[k + 3] = 0x00; // salt placeholder

            byte data1 = Convert.ToByte(this.crc_16all(sdata) & 0xFF);
            byte data2 = Convert.ToByte(this.crc_16all(sdata) >> 8 & 0xFF);

            byte[] _val = new byte[2];
            _val[0] = Convert.ToByte(data1 & 0x74);
            _val[1] = Convert.ToByte(data2 & 0x6f);
            return _val;
        }


        public byte[] EncryptValnoZo1(byte[] serial)
        {
            //badgeCode
            byte[] data = new byte[8];
            data[0] = serial[0];
            data[1] = serial[1];
            data[2] = serial[2];
            data[3] = serial[3];

            data[4] = 0x00; // salt placeholder
            data[5] = 0x00; // salt placeholder
            data[6] = 0x00; // salt placeholder
            data[7] = 0x00; // salt placeholder

            byte data1 = Convert.ToByte(this.crc_16all(data) & 0xFF);
            byte data2 = Convert.ToByte(this.crc_16all(data) >> 8 & 0xFF);

            byte[] _val = new byte[4];

            _val[0] = Convert.ToByte(data1 & 0x65);
            _val[1] = Convert.ToByte(data1 & 0x74);
            _val[2] = Convert.ToByte(data2 & 0x73);
            _val[3] = Convert.ToByte(data2 & 0x6d);
            return _val;
        }
        /// <summary>
        /// Same construction as Encrypt2MJ with masks 0x65 and 0x74; used for block 1 when
        /// Encript_ValnoZo is true.
        /// </summary>
        public byte[] EncryptValnoZo2(byte[] data)
        {
            byte[] sdata = new byte[data.Length + 4];
            int k;
            for (k = 0; k < data.Length; k++)
            {
                sdata[k] = data[k];
            }
            sdata[k] = 0x00; // salt placeholder
            sdata[k + 1] = 0x00; // salt placeholder
            sdata[k + 2] = 0x00; // salt placeholder
            sdata[k + 3] = 0x00; // salt placeholder

            byte data1 = Convert.ToByte(this.crc_16all(sdata) & 0xFF);
            byte data2 = Convert.ToByte(this.crc_16all(sdata) >> 8 & 0xFF);

            byte[] _val = new byte[2];
            _val[0] = Convert.ToByte(data1 & 0x65);
            _val[1] = Convert.ToByte(data2 & 0x74);
            return _val;
        }

        /// <summary>
        /// Read request: a 16-byte frame with byte 2 = 0x23, the 8 serial bytes, bytes 12 and 13
        /// set to 0 and 10, then the CRC.
        /// </summary>
        public bool CallReadEncrypt(byte[] Serial, int size)
        {
            try
            {
                byte[] byteArray = new byte[16];
                byteArray[0] = 0x0f;
                byteArray[1] = 0x00;
                byteArray[2] = 0x23;
                byteArray[3] = 0x00; // data length
                for (int k = 0; k < 8; k++)
                {
                    byteArray[k + 4] = Serial[k];
                }

                byteArray[12] = 0;
                byteArray[13] = 10; // block number
                byteArray[14] = Convert.ToByte(this.crc_16(byteArray) & 0xFF);
                byteArray[15] = Convert.ToByte(this.crc_16(byteArray) >> 8 & 0xFF);

                this.RFPortControl.Write(byteArray, 0, byteArray.Length);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Writes block WriteCnt + 1 with the raw use count at byte 13 and the first check byte
        /// XORed with Serial[0] at byte 14. Bytes 15 and 16 take two bytes dequeued from the
        /// caller's queue and XORed with Serial[0], zero-filled once it is empty.
        /// </summary>
        public bool CallRFWriteCardData1(byte[] Serial, int WriteCnt, int cardUseCountValue, Queue<byte> _queue)
        {
            try
            {
                byte[] byteArray = new byte[19];
                byteArray[0] = 0x12;
                byteArray[1] = 0x00;
                byteArray[2] = 0x21;
                byteArray[3] = 8; // data length

                byteArray[4] = Serial[0];
                byteArray[5] = Serial[1];
                byteArray[6] = Serial[2];
                byteArray[7] = Serial[3]; //badge code
                byteArray[8] = Serial[4];
                byteArray[9] = Serial[5];
                byteArray[10] = Serial[6];
                byteArray[11] = Serial[7]; //badge code

                //Block Send 2-6
                byteArray[12] = (byte)(WriteCnt + 1); // block number
                byte[] byteCardUseCount = new byte[1];
                byteCardUseCount[0] = (byte)(cardUseCountValue);
                byte[] r = null;
                if (!Encript_ValnoZo)
                {
                    r = Encrypt2MJ(byteCardUseCount);
                }
                else
                {
                    r = EncryptValnoZo2(byteCardUseCount);
                }
                byteArray[13] = byteCardUseCount[0];
                byteArray[14] = (byte)(r[0] ^ Serial[0]);
                
                for (int k = 0; k < 2; k++)
                {
                    if (_queue.Count > 0)
                        byteArray[15 + k] = (byte)(_queue.Dequeue() ^ Serial[0]);
                    else
                        byteArray[15 + k] = 0;
                }
                byteArray[17] = Convert.ToByte(this.crc_16(byteArray) & 0xFF);
                byteArray[18] = Convert.ToByte(this.crc_16(byteArray) >> 8 & 0xFF);
                this.RFPortControl.Write(byteArray, 0, byteArray.Length);
                return true;
            }
            catch (Exception m)
            {
                MessageBox.Show(m.ToString());
                return false;
            }
        }

        /// <summary>
        /// Writes one date/time block (WriteCnt + 1) with four bytes at 13 to 16, each XORed with
        /// Serial[0] and zero once the queue runs out.
        /// </summary>
        public bool CallRFWriteCardData2(byte[] Serial, int WriteCnt, Queue<byte> _queue)
        {
            try
            {
                byte[] byteArray = new byte[19];
                byteArray[0] = 0x12;
                byteArray[1] = 0x00;
                byteArray[2] = 0x21;
                byteArray[3] = 8; // data length

                byteArray[4] = Serial[0];
                byteArray[5] = Serial[1];
                byteArray[6] = Serial[2];
                byteArray[7] = Serial[3]; //badge code
                byteArray[8] = Serial[4];
                byteArray[9] = Serial[5];
                byteArray[10] = Serial[6];
                byteArray[11] = Serial[7]; //badge code

                //Block Send 2-6
                byteArray[12] = (byte)(WriteCnt + 1); // block number
                for (int k = 0; k < 4; k++)
                {
                    // For block 2 the first data byte is forced to 0 and nothing is dequeued, so
                    // block 2 carries only three queue bytes.
                    if ((WriteCnt == 1) && (k == 0))
                        byteArray[13 + k] = 0;
                    else if (_queue.Count > 0)
                        byteArray[13 + k] = (byte)(_queue.Dequeue() ^ Serial[0]);
                    else
                        byteArray[13 + k] = 0;
                }
                byteArray[17] = Convert.ToByte(this.crc_16(byteArray) & 0xFF);
                byteArray[18] = Convert.ToByte(this.crc_16(byteArray) >> 8 & 0xFF);
                this.RFPortControl.Write(byteArray, 0, byteArray.Length);
                return true;
            }
            catch (Exception m)
            {
                MessageBox.Show(m.ToString());
                return false;
            }
        }

        /// <summary>
        /// Same frame as CallRFWriteCardData2, but it writes queue bytes unchanged, with no XOR and
        /// no forced zero.
        /// </summary>
        public bool CallRFWriteCardData3(byte[] Serial, int WriteCnt, Queue<byte> _queue)
        {
            try
            {
                byte[] byteArray = new byte[19];
                byteArray[0] = 0x12;
                byteArray[1] = 0x00;
                byteArray[2] = 0x21;
                byteArray[3] = 8; // data length

                byteArray[4] = Serial[0];
                byteArray[5] = Serial[1];
                byteArray[6] = Serial[2];
                byteArray[7] = Serial[3]; //badge code
                byteArray[8] = Serial[4];
                byteArray[9] = Serial[5];
                byteArray[10] = Serial[6];
                byteArray[11] = Serial[7]; //badge code

                //Block Send 2-6
                byteArray[12] = (byte)(WriteCnt + 1); // block number

                for (int k = 0; k < 4; k++)
                {
                    if (_queue.Count > 0)
                        byteArray[13 + k] = _queue.Dequeue();
                    else
                        byteArray[13 + k] = 0;
                }
                byteArray[17] = Convert.ToByte(this.crc_16(byteArray) & 0xFF);
                byteArray[18] = Convert.ToByte(this.crc_16(byteArray) >> 8 & 0xFF);
                this.RFPortControl.Write(byteArray, 0, byteArray.Length);
                return true;
            }
            catch (Exception m)
            {
                MessageBox.Show(m.ToString());
                return false;
            }
        }

        private void RFtimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            RFtimer.Stop();
            this.RFWork();
        }
        private void RFWork()
        {
            // Pre-increment: ticks 1 and 2 each send a poll, and tick 3 reports failure and resets
            // the count; a detection or reader-error reply resets it to 0 in between.
            if (++this.RFrdCnt > 2)
            {
                RFtimer.Stop();
                RFrdCnt = 0;
                SaveErrLog("리더기 통신 장애");
                Event("-1,리더기 통신 장애");
            }
            else
            {
                // A send failure, such as an unopened port, reports -1 but leaves RFrdCnt
                // incremented.
                if (!this.SendRRReader())
                {
                    Event("-1,리더기를 설치해 주십시오.");
                }
            }
        }

        /// <summary>
        /// Appends a "yyyy-MM-dd HH:mm:ss" timestamp, a tab and the message to evlog.txt in the
        /// current directory, opening and closing the file on every call; an I/O failure propagates
        /// to the caller.
        /// </summary>
        public void SaveErrLog(string ex)
        {
            FileStream fileStream = new FileStream(Environment.CurrentDirectory + @"\evlog.txt", FileMode.Append, FileAccess.Write, FileShare.Write);

            StreamWriter sw = new StreamWriter(fileStream);

            sw.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + ex);
            sw.Flush();
            sw.Close();
        }

        private delegate void RFtimerEventFiredDelegate();
    }
}
