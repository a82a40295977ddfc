/*
 * Exposes card issuing to COM clients. It keeps layout settings, a member photo and text lines,
 * drives the card printer through CPrinter command sequences, and reacts to an RF reader whose
 * callback decides what gets printed. InitValue must run first: it fixes the printer name and
 * opens the reader with EventInstance_Event attached. PrintCmd or PrintCmd2 then hands card data
 * to the reader, positions the card, loads the photo and texts, and polls returnString while the
 * callback prints through the Windows spooler and fills that string. The callback, the page
 * handler and the print methods all share memPic, memText, print_void_str and returnString, so the
 * order of their calls matters.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Management;

using evPrimacyLibrary.Printer;

namespace evPrimacyLibrary
{
    /// <summary>
    /// AutoDual lets COM clients bind directly to the public methods and to the Printer field;
    /// Dispose or ClosePort releases the reader and the photo.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class CDllevPmc : IDisposable, IevPmc
    {
        /// <summary>
        /// Text lines for the card: the print methods set three lines and void mode replaces them
        /// with four VOID rows, but CallPrintDocument draws only indexes 0 to 2.
        /// </summary>
        private string[] memText = null; // 출력 문자 1,2,3 
        /// <summary>
        /// Member number, appended to the success reply in the reader callback.
        /// </summary>
        private string MemberNo;
        #region 이미지 불러오기
        /// <summary>
        /// Only casts the argument to Image and returns a constant, so an argument of any other
        /// type throws InvalidCastException.
        /// </summary>
        public string test(Object map)
        {
            System.Drawing.Image _im = (System.Drawing.Image)map;
            return ("test");
        }
         #endregion
       

        /// <summary>
        /// Returns the first element, so the argument must be a non-empty string array.
        /// </summary>
        public string test2(object str)
        {
            string[] _str = (string[])str;
            return (_str[0]);
        }
        /// <summary>
        /// Ignores msg and reports the process working directory, which the constructor may have
        /// changed.
        /// </summary>
        public string Hello(string msg)
        {
            return System.Environment.CurrentDirectory;
        }

        /// <summary>
        /// LoadImage flags: load from a file path and convert to one bit per pixel;
        /// SaveBitmapAsMonochrome uses both together.
        /// </summary>
        private const int LR_LOADFROMFILE = 0x0010;
        private const int LR_MONOCHROME = 0x00000001;

        [DllImport("user32.dll")]
        private static extern IntPtr LoadImage(IntPtr hinst, string lpszName, uint uType, int cxDesired, int cyDesired, uint fuLoad);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);


        /// <summary>
        /// Reader controller created by InitValue; it is null before that call and after
        /// CloseLibrary.
        /// </summary>
        private RfReaderController objrf;
        /// <summary>
        /// Photo for the current card, loaded by the print methods and disposed before they return
        /// normally.
        /// </summary>
        private Bitmap memPic = null;       // 사진
        /// <summary>
        /// Optional second image, drawn below the photo only when set; the print methods clear it
        /// before each card.
        /// </summary>
        private Bitmap pic2 = null;
        /// <summary>
        /// Set by InitValue and passed to the writer factory in ColorPrintingSequence.
        /// </summary>
        private string printerName = "";    // 프린터드라이버 명

        /// <summary>
        /// Command channel to the printer; its gsPrinterName also names the spooler queue in
        /// SetDriverPrint.
        /// </summary>
        public evPrimacyLibrary.Printer.CPrinter Printer = new evPrimacyLibrary.Printer.CPrinter();


        /// <summary>
        /// Layout values are in the page units of CallPrintDocument, before its 0.41 scale;
        /// SetPrintText overwrites the photo and text values and SetTextColor the colors.
        /// </summary>
        int picX = 130;                     // 내부 Image위치 X
        int picY = 220;                     // 내부 Image위치 Y
        int picW = 400;                     // 내부 Image폭  X
        int picH = 600;                     // 내부 Image높이 Y
        /********************************/
        int pic2X = 130;                    // 하단 Image위치 X
        int pic2Y = 500;                    // 하단 Image위치 Y
        int pic2W = 400;                    // 하단 Image폭  X
        int pic2H = 200;                    // 하단 Image높이 Y
        /********************************/
        int T1x = 150;                      // 텍스트1 위치 X
        int T1y = 800;                      // 텍스트1 위치 Y

        int T1fontsize = 36;                // 텍스트1 폰트사이즈
        string T1font = "Arial";            // 텍스트1 폰트
        
        int T1Red = 0;                      // 텍스트1 Red값
        int T1Green = 0;                    // 텍스트1 Green값
        int T1Blue = 0;                     // 텍스트1 Blue값
        /********************************/
        int T2x = 150;                      // 텍스트2 위치
        int T2y = 880;                      // 텍스트2 위치

        int T2fontsize = 36;                // 텍스트2 폰트사이즈
        string T2font = "Arial";            // 텍스트2 폰트
        
        int T2Red = 0;                      // 텍스트2 Red값
        int T2Green = 0;                    // 텍스트2 Green값
        int T2Blue = 0;                     // 텍스트2 Blue값
        /********************************/
        int T3x = 150;                      // 텍스트3 위치
        int T3y = 880;                      // 텍스트3 위치

        int T3fontsize = 36;                // 텍스트3 폰트사이즈
        string T3font = "Arial";            // 텍스트3 폰트

        int T3Red = 0;                      // 텍스트3 Red값
        int T3Green = 0;                    // 텍스트3 Green값
        int T3Blue = 0;                     // 텍스트3 Blue값

        /// <summary>
        /// Nonzero switches CallPrintDocument to void output: no images, and the texts drawn at x =
        /// 20 with repeated rows.
        /// </summary>
        int print_void_str = 0;             // 폐기물 출력시 1
        string snNumber = "";               // RF UID입력
        /// <summary>
        /// Handoff between the reader callback and the wait loop in the print methods; empty means
        /// no outcome yet, so every path that ends an issue must set it.
        /// </summary>
        string returnString = "";           // Print_Cmd그리고 RF입력으로 인한 Event에서 리턴해준다.
        private bool enqVal = false;
        public CDllevPmc()
        {

            // Makes relative paths resolve against the executable's folder, except when the
            // startup path contains the checked development-environment folder.
            if (System.Windows.Forms.Application.StartupPath.Contains(@"Microsoft Visual Studio\VB98") == false)
            {
                System.Environment.CurrentDirectory = System.Windows.Forms.Application.StartupPath;
            }
        }
        #region 인터페이스
        public void Dispose() {
            Dispose(true);
          }
        /// <summary>
        /// Disposed blocks a second run; the finalizer passes false, so the reader and the photo
        /// are released only by an explicit Dispose or ClosePort.
        /// </summary>
        public virtual void Dispose(bool bManage)
        {
            if (Disposed) return;
            Disposed = true;

            if (bManage)
            {
                CloseLibrary();
            }
        }
        #endregion

        ~CDllevPmc() {
            Dispose(false);
        }
        private bool Disposed = false;

        #region 기기 라이브러리 전체종료
        /// <summary>
        /// Closes the port before dropping the controller so the port can be opened again; pic2 is
        /// not released here.
        /// </summary>
        public void CloseLibrary()
        {
            if (objrf != null)
            {
                objrf.ClosePort();
                objrf = null;
            }
            if (memPic != null)
            {
                memPic.Dispose();
                memPic = null;
            }
        }
        /// <summary>
        /// Marks the object disposed, so later Dispose calls and the finalizer do nothing.
        /// </summary>
        public void ClosePort()
        {
            Dispose(true);
        }
        #endregion

        #region 텍스트 생상 지정
        /// <summary>
        /// One color for all three text lines; the values reach Color.FromArgb only at draw time,
        /// which throws if any of them lies outside 0 to 255.
        /// </summary>
        public bool SetTextColor(int _R, int _G, int _B)
        {
            T1Red = T2Red = T3Red = _R;
            T1Green = T2Green = T3Green = _G;
            T1Blue = T2Blue = T3Blue = _B;
            return true;
        }
        #endregion

        #region 초기값 설정
        /// <summary>
        /// Returns empty text on success, or a message when the reader or the positioning fails;
        /// the printer name is a fixed string and GetPrinterList is not consulted.
        /// </summary>
        public string InitValue( string rfPort)
        {
            // 프린터 드라이버 명 구하기
            printerName = "Evolis Tattoo Rewrite";
            if (printerName == "")
            {
                return "프린터를 설치해 주십시오.";
            }
            // gsPrinterName is read later by SetDriverPrint to choose the spooler queue.
            this.Printer.gsPrinterName = printerName;
            this.Printer.gsDriverName = printerName;


            // The event is hooked only after the port opens, so a failed init leaves no handler
            // attached. A reader from an earlier call is closed first, so its port can be reopened.
            if (objrf != null) objrf.ClosePort();
            objrf = new RfReaderController(rfPort);
            if (!objrf.RFinitPort())
            {
                return "리더기를 설치해 주십시오.";
            }
            objrf.Event += new EventDelegate(EventInstance_Event);
            // Moves the card to the read position; on failure the reply is -1 with the printer's
            // last error text.
            if (!SetReadPosition())
            {
                return "-1," + this.Printer.getLastAnswerError;
            }
            return "";
        }

        #endregion


        #region 텍스트 위치 및 폰트 설정
        /// <summary>
        /// Only overwrites layout fields; nothing is redrawn until the next card goes through
        /// CallPrintDocument, and the second-image fields and the colors are not part of this call.
        /// </summary>
        public bool SetPrintText(
                                    int _picX, int _picY, int _picW, int _picH,
                                    int _T1x, int _T1y, string _T1font, int _T1fontsize,
                                    int _T2x, int _T2y, string _T2font, int _T2fontsize,
                                    int _T3x, int _T3y, string _T3font, int _T3fontsize
            )
        {
            try
            {
                picX = _picX;
                picY = _picY;
                picW = _picW;
                picH = _picH;

                T1x = _T1x;
                T1y = _T1y;
                T1font = _T1font;
                T1fontsize = _T1fontsize;
                
                /**************************/
                T2x = _T2x;
                T2y = _T2y;
                T2font = _T2font;
                T2fontsize = _T2fontsize;
                
                /**************************/
                T3x = _T3x;
                T3y = _T3y;
                T3font = _T3font;
                T3fontsize = _T3fontsize;
                return true;
            }
            catch (Exception ex)
            {
                returnString = "-1," + ex.ToString();
                return false;
            }
        }
        #endregion

        #region RF 리딩 Event
        /// <summary>
        /// Receives reader results as comma-separated text, with a status code first and a detail
        /// after it. Each handled case prints or ejects the card and then sets returnString, which
        /// ends the wait loop in the print methods.
        /// </summary>
        void EventInstance_Event(string str)
        {
            string[] strs = str.Split(',');
            objrf.SaveErrLog(str);
            if (strs.Length <= 1) return;
            switch (strs[0])
            {
                case "1": // 리딩완료
                    // The UID is kept for the -2 reply further down.
                    snNumber = strs[1];
                    objrf.SaveErrLog("RF리딩완료 발급시작");
                    // In void mode (PrintCmd2 with an expiry in the past) the card is still
                    // issued, with VOID rows printed in place of the photo and texts.
                    if (print_void_str != 0)
                    {
                        memText = new string[4] { "VOIDVOIDVOIDVOIDVOID", "VOIDVOIDVOIDVOIDVOID", "VOIDVOIDVOIDVOIDVOID", "VOIDVOIDVOIDVOIDVOID" };
                    }
                    // SetDriverPrint blocks until the spooler reports empty, so the reply is set
                    // only after the job has left the queue.
                    if (!SetDriverPrint())
                    {
                        returnString = "-1,프린트 중 에러";
                    }
                    // If nothing has set returnString yet, the reply becomes the reader text plus
                    // the member number, for example "1,<uid>,<member>".
                    if (returnString == "") returnString = str + "," + this.MemberNo;
                    break;
                case "-1":// 에러, 리프레시에러, (사용불가)
                    // Only this exact detail text prints the card as void; every other -1 detail
                    // ejects the card without printing.
                    if (strs[1] == "사용불가(이미 사용)")
                    {
                        print_void_str = 1;
                        memText = new string[4] { "VOIDVOIDVOIDVOIDVOID", "VOIDVOIDVOIDVOIDVOID", "VOIDVOIDVOIDVOIDVOID", "VOIDVOIDVOIDVOIDVOID" };

                        if (!SetDriverPrint())
                        {
                            returnString = "-1,프린트 중 에러";
                        }
                        else
                        {
                            returnString = str;
                        }
                    }
                    else
                    {
                        // On eject failure the printer's last error is appended directly after the
                        // reader text, with no separator.
                        if (!SetEject())
                        {
                            returnString = str + this.Printer.getLastAnswerError; 
                        }
                        else
                        {
                            returnString = str;
                        }
                    }
                    break;
                case "-2":// 검증에러
                    // snNumber is cleared before each wait, so it holds a UID only if a successful
                    // read arrived earlier in the same issue; otherwise the reply is just "-2,".
                    print_void_str = 1;
                    memText = new string[4] { "VOIDVOIDVOIDVOIDVOID", "VOIDVOIDVOIDVOIDVOID", "VOIDVOIDVOIDVOIDVOID", "VOIDVOIDVOIDVOIDVOID" };
                    if (!SetDriverPrint())
                    {
                        returnString = "-1,프린트 중 에러";
                    }
                    if (returnString == "") returnString = "-2," + snNumber;

                    break;
                default:
                    break;
            }

        }
        #endregion

        #region 이미지 프린터로 전송(이미지 전송 전용)
        /// <summary>
        /// Builds a direct-write job from a 1016 × 648 colour panel, a monochrome panel and an
        /// overlay file, and sends it through an IWriter for the configured printer name. A missing
        /// overlay file puts an error in returnString and returns before anything is sent.
        /// </summary>
        bool ColorPrintingSequence(byte[] buffcolor,byte[] buffblack, string overlayPath)
        {
            WriterFactory writerFactory = new WriterFactory();
            IWriter writer = writerFactory.CreateWriter("Evolis", printerName);

            SequencerManager seq = new SequencerManager();
            PrinterParameters param = new PrinterParameters();
            // 이진 전송
            if (buffcolor != null)
            {
                seq.SetColorPanel(buffcolor, buffcolor.Length, 1016, 648, true);
            }
            if (buffblack != null)
            {
                seq.SetBlackPanel(buffblack, buffblack.Length, 1016, 648, false);
            }

            if (File.Exists(overlayPath))
            {
                seq.SetOverlayPanelFromFile(overlayPath);
            }
            else
            {
                returnString = "-1,오버레이 이미지가 없습니다.";
                return true;
            }
            bool result = seq.SendFullSequence(writer, param);

            // memPic is released here, so callers must not use it after this returns.
            memPic.Dispose();
            memPic = null;

            seq.Dispose();
            return result;
        }
        #endregion

        #region // 프린터 리스트 구하기 드라이버명으로 검색 ////    
        /// <summary>
        /// Queries WMI for all printers and returns the name of the first one whose driver name
        /// contains the filter, ignoring case; an empty filter matches any printer. When
        /// onlineFilter is given, it is compared with the upper-cased WorkOffline value, so "TRUE"
        /// or "FALSE". Returns empty text when nothing matches.
        /// </summary>
        private static string GetPrinterList(string driverNameFilter, string onlineFilter = "")
        {
            var collection = new List<string>();
            var printerQuery = new ManagementObjectSearcher("SELECT * FROM Win32_Printer");
            foreach (ManagementObject printer in printerQuery.Get())
            {
                if ((String.IsNullOrEmpty(onlineFilter) || printer["WorkOffline"].ToString().ToUpper() == onlineFilter))
                    if (string.IsNullOrEmpty(driverNameFilter) || printer["DriverName"].ToString().ToUpper().Contains(driverNameFilter.ToUpper()))
                    {
                        collection.Add(printer["Name"].ToString());
                        // Only the first match is needed, so the scan stops here.
                        break;
                    }
            }
            if (collection.Count > 0) return collection[0];
            return "";
        }
        #endregion

        #region 오버레이 + 컨넥션 + 컷터연결원위치
        /// <summary>
        /// All the single-command actions below share one pattern. Open, switch mode with a 4 s
        /// timeout, run the action with a 30 s timeout, switch mode back, close. The mode switch
        /// back runs whatever the action returned. Each returns bOk as DoAction left it, or
        /// false when the printer cannot be opened.
        /// </summary>
        private bool SetOut()
        {
            bool bOk = true;

            
            if (Printer.OpenEvoPrinter() != IntPtr.Zero)
            {
                Printer.DoAction("\x001BPem;2\r", 4 * 1000, ref bOk);

                this.Printer.DoAction("\x1BSe\r", 30 * 1000, ref bOk);

                Printer.DoAction("\x001BPem;0\r", 4 * 1000, ref bOk);

                Printer.CloseEvoPrinter();
            }
            else
            {
                bOk = false;
            }

            return bOk;
        }
        #endregion
        #region 배출
        /// <summary>
        /// Same pattern as SetOut with its own action command; the reader callback calls it for
        /// reader errors other than the void case.
        /// </summary>
        public bool SetEject()
        {
            bool bOk = true;

            
            if (Printer.OpenEvoPrinter() != IntPtr.Zero)
            {
                Printer.DoAction("\x001BPem;2\r", 4 * 1000, ref bOk);

                this.Printer.DoAction("\x1BSer\r", 30 * 1000, ref bOk);

                Printer.DoAction("\x001BPem;0\r", 4 * 1000, ref bOk);
                Printer.CloseEvoPrinter();
            }
            else
            {
                bOk = false;
            }

            return bOk;
        }
        #endregion
        #region 재시작
        // 전원 죽었다가 커면 누름
        public bool SetReset()
        {
            bool bOk = true;

            
            if (Printer.OpenEvoPrinter() != IntPtr.Zero)
            {
                Printer.DoAction("\x001BPem;2\r", 4 * 1000, ref bOk);

                this.Printer.DoAction("\x1BSrs\r", 30 * 1000, ref bOk);

                Printer.DoAction("\x001BPem;0\r", 4 * 1000, ref bOk);
                Printer.CloseEvoPrinter();
            }
            else
            {
                bOk = false;
            }

            return bOk;
        }
        #endregion
        #region RF리딩 03번 블락
        /// <summary>
        /// Runs before every issue and from InitValue and CallReadPosition; the reader is polled
        /// only after this succeeds.
        /// </summary>
        public bool SetReadPosition()
        {
            bool bOk = true;

            if (Printer.OpenEvoPrinter() != IntPtr.Zero)
            {
                Printer.DoAction("\x001BPem;2\r", 4 * 1000, ref bOk);
               
                this.Printer.DoAction("\x1BSis\r", 30 * 1000, ref bOk);

                Printer.DoAction("\x001BPem;0\r", 4 * 1000, ref bOk);
                Printer.CloseEvoPrinter();
            }
            else
            {
                bOk = false;
            }

            return bOk;
        }
        #endregion
        #region 카드 초기화
        public bool CardErase()
        {
            bool bOk = true;

            if (Printer.OpenEvoPrinter() != IntPtr.Zero)
            {

                
                Printer.DoAction("\x001BPem;2\r", 4 * 1000, ref bOk);

                this.Printer.DoAction("\x1BSp;e\r", 30 * 1000, ref bOk);

                Printer.DoAction("\x001BPem;0\r", 4 * 1000, ref bOk);
                Printer.CloseEvoPrinter();
            }
            else
            {
                bOk = false;
            }

            return bOk;
        }
        #endregion
        #region 카드삽입
        public bool CardFrontIn()
        {
            bool bOk = true;

            
            if (Printer.OpenEvoPrinter() != IntPtr.Zero)
            {
                Printer.DoAction("\x001BPem;2\r", 4 * 1000, ref bOk);

                this.Printer.DoAction("\x1BSib\r", 30 * 1000, ref bOk);

                Printer.DoAction("\x001BPem;0\r", 4 * 1000, ref bOk);
                Printer.CloseEvoPrinter();
            }
            else
            {
                bOk = false;
            }

            return bOk;
        }
        #endregion
        #region 잉크리본과 정전기 구하기
        /// <summary>
        /// Unlike the other actions, this one uses 30 s for the mode switches and sends its query
        /// through SetCde and WRPrinter so the raw answer can be returned; the answer is returned
        /// even when bOk has turned false.
        /// </summary>
        private string GetribbonAndcleaning()
        {
            bool bOk = true;
            string strOutString = "";

            
            if (Printer.OpenEvoPrinter() != IntPtr.Zero)
            {
                Printer.DoAction("\x001BPem;2\r", 30 * 1000, ref bOk);

                Printer.SetCde = "\x1BRlr;r\r";
                Printer.WRPrinter(ref bOk);
                strOutString = Printer.getLastAnswer;
                Printer.DoAction("\x001BPem;0\r", 30 * 1000, ref bOk);
                Printer.CloseEvoPrinter();
                return strOutString;
            }
            else
            {

                return "프린터를 찾지 못했습니다.";
            }
        }
        #endregion

        #region pcc Printer status read
        /// <summary>
        /// Status query without the mode switches; only bOk is used, and the answer text is not
        /// read here.
        /// </summary>
        private bool ReadLastStatus()
        {
            bool bOk = true;

            if (Printer.OpenEvoPrinter() != IntPtr.Zero)
            {
                this.Printer.DoAction("\x1BRls\r", 30 * 1000, ref bOk);
                Printer.CloseEvoPrinter();
            }
            else
            {
                bOk = false;
            }
            return bOk;
        }
        #endregion

        #region 이미지 바이트정보 스트링으로 저장 하기
        /// <summary>
        /// Decodes any GDI+ image format from the bytes; the stream is not disposed because GDI+
        /// needs it to stay alive as long as the Bitmap.
        /// </summary>
        private Bitmap ByteArrayToImage(byte[] bytes)
        {
            System.IO.MemoryStream ms = new System.IO.MemoryStream(bytes);
            return new Bitmap(ms);
        }
        /// <summary>
        /// Saves as BMP and skips the header: 54 bytes for 24-bit colour (14-byte file header plus
        /// 40-byte info header) and 62 bytes for 1-bit, which adds a two-entry, 8-byte palette.
        /// What remains is bottom-up pixel rows padded to 4 bytes; a 1016-pixel 1-bit row needs 127
        /// bytes and is stored as 128.
        /// </summary>
        private byte[] imageToByteArray(System.Drawing.Image imageIn, Boolean isColorInput)
        {
            MemoryStream ms = new MemoryStream();

            imageIn.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);

            int lenPayload = Convert.ToInt32(ms.Length);

            BinaryReader br = new BinaryReader(ms);

            if (isColorInput) br.BaseStream.Position = 54;
            else br.BaseStream.Position = 62;

            // Only the bytes after the header are left to read, so pureBitmap is the pixel data alone.
            byte[] pureBitmap = br.ReadBytes(lenPayload);
            br.Close();
            ms.Close();

            return pureBitmap;
        }
        #endregion
        #region 메목리 스트림에 Draw하기
        /// <summary>
        /// Composes the colour and monochrome panel images in memory. Each canvas is 648 wide by
        /// 1016 high and is rotated 90° to 1016 × 648, the panel size that ColorPrintingSequence
        /// sends.
        /// </summary>
        private bool SetImageAndPrint()
        {
            try
            {
                byte[] buffcolor = null;
                byte[] buffblack = null;

                int pWidth = 1016;
                int pHeight = 648;


                Bitmap img = new System.Drawing.Bitmap(pHeight, pWidth, PixelFormat.Format24bppRgb);

                // 바이트값으로 변환
                using (Graphics g = System.Drawing.Graphics.FromImage(img))
                {

                    g.Clear(Color.White);
                    // Requires memPic to be loaded; the photo is stretched to picW × picH at
                    // (picX, picY) before rotation.
                    g.DrawImage(memPic, new Rectangle(picX, picY, picW, picH));
                    if (pic2 != null)
                    {
                        g.DrawImage(pic2, new Rectangle(pic2X, pic2Y, pic2W, pic2H));
                    }
                }
                img.RotateFlip(RotateFlipType.Rotate90FlipNone);
                buffcolor = imageToByteArray(img, true);
                img.Dispose();

                Font drawFont = new Font(T1font, T1fontsize, FontStyle.Bold);
                Font emFont = new Font("Arial", 1, FontStyle.Regular);
                img = new System.Drawing.Bitmap(pHeight, pWidth);
                Graphics graphics = Graphics.FromImage(img);
                graphics.Clear(Color.White);
                graphics.DrawString("test", emFont, Brushes.Black, 150, 300);

                // Only the first two text lines are rendered on this path.
                if (memText.Length != 0)
                    graphics.DrawString(memText[0],
                                        new Font(T1font, T1fontsize, FontStyle.Bold), Brushes.Black,
                                        T1x,
                                        T1y);
                if (memText.Length > 1)
                    graphics.DrawString(memText[1],
                                        new Font(T2font, T2fontsize, FontStyle.Bold), Brushes.Black,
                                        T2x,
                                        T2y);

                img.RotateFlip(RotateFlipType.Rotate90FlipNone);

                // Converts to 1 bit through the Win32 loader; a null result makes imageToByteArray
                // throw, and the catch below turns that into a logged false.
                Bitmap SingleBitColored = SaveBitmapAsMonochrome(img);

                buffblack = imageToByteArray(SingleBitColored, false);

                return true;
            }
            catch (Exception ex)
            {
                objrf.SaveErrLog(ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Draws img stretched into the given rectangle on a white 1016 × 648 24-bit canvas; the
        /// caller owns the returned bitmap and must dispose it.
        /// </summary>
        private static Bitmap SetMemImageConvertTo24bpp(Image img, int x, int y, int width, int height)
        {
            var bmp = new Bitmap(1016, 648, PixelFormat.Format24bppRgb);
            using (var gr = Graphics.FromImage(bmp))
            {
                gr.Clear(Color.White);
                gr.DrawImage(img, new Rectangle(x, y, width, height));
            }
            return bmp;
        }
        #endregion

        #region 프린터 스풀에 실제 스풀부분
        /// <summary>
        /// One page per card: the whole card is drawn in one call, and HasMorePages set to false
        /// ends the job.
        /// </summary>
        private void document_PrintPage(object sender, System.Drawing.Printing.PrintPageEventArgs e)
        {
            CallPrintDocument(e.Graphics);
            e.HasMorePages = false;   
        }
        private void CallPrintDocument(System.Drawing.Graphics g)
        {

            // Scales every layout value by 0.41, so a photo width of 400 becomes 164 page units
            // and a T1y of 800 becomes 328.
            g.PageScale = 0.41f;        
            // Void cards get no images, only text.
            if (print_void_str == 0)
            {
                g.DrawImage(memPic, picX , picY , picW , picH );
                if (pic2 != null)
                {
                    g.DrawImage(pic2, pic2X , pic2Y , pic2W , pic2H );
                }
            }
            Font drawFont;

            // Entries past index 2, such as the fourth VOID row, are not drawn.
            for (int i = 0; i < memText.Length; i++)
            {
                if (i == 0)
                {
                    if (print_void_str == 0)
                    {
                        drawFont = new Font(T1font, T1fontsize, FontStyle.Bold);
                        Color color = Color.FromArgb(T1Red, T1Green, T1Blue);
                        SolidBrush drawBrush = new SolidBrush(color);
                        g.DrawString(memText[i], drawFont, drawBrush, T1x , T1y );
                    }
                    else
                    {
                        drawFont = new Font(T1font, T1fontsize, FontStyle.Bold);
                        Color color = Color.FromArgb(T1Red, T1Green, T1Blue);
                        SolidBrush drawBrush = new SolidBrush(color);
                        // Three copies stepped 40 units upward from T1y; with the default of 800
                        // they sit at 800, 760 and 720 before scaling.
                        g.DrawString(memText[i], drawFont, drawBrush, 20, T1y);
                        g.DrawString(memText[i], drawFont, drawBrush, 20, T1y - 40);
                        g.DrawString(memText[i], drawFont, drawBrush, 20, T1y - 80);
                    }
                }
                else if (i == 1)
                {
                    if (print_void_str == 0)
                    {
                        drawFont = new Font(T2font, T2fontsize, FontStyle.Bold);
                        Color color = Color.FromArgb(T2Red, T2Green, T2Blue);
                        SolidBrush drawBrush = new SolidBrush(color);
                        g.DrawString(memText[i], drawFont, drawBrush, T2x, T2y);
                    }
                    else
                    {
                        drawFont = new Font(T2font, T2fontsize, FontStyle.Bold);
                        Color color = Color.FromArgb(T2Red, T2Green, T2Blue);
                        SolidBrush drawBrush = new SolidBrush(color);
                        g.DrawString(memText[i], drawFont, drawBrush, 20, T2y);
                    }
                }
                else if (i == 2)
                {
                    if (print_void_str == 0)
                    {
                        drawFont = new Font(T3font, T3fontsize, FontStyle.Bold);
                        Color color = Color.FromArgb(T3Red, T3Green, T3Blue);
                        SolidBrush drawBrush = new SolidBrush(color);
                        g.DrawString(memText[i], drawFont, drawBrush, T3x, T3y);
                    }
                    else
                    {
                        drawFont = new Font(T3font, T3fontsize, FontStyle.Bold);
                        Color color = Color.FromArgb(T3Red, T3Green, T3Blue);
                        SolidBrush drawBrush = new SolidBrush(color);
                        g.DrawString(memText[i], drawFont, drawBrush, 20, T3y);
                        // Two copies, at T3y and 40 units below it; the default of 880 gives 880
                        // and 920.
                        g.DrawString(memText[i], drawFont, drawBrush, 20, T3y + 40);
                    }
                }

            }               
        }
        #endregion
        #region 프린터 스풀에 내보내기
        /// <summary>
        /// Prints one page to the queue named by Printer.gsPrinterName, then calls WaitSpoolerEmpty
        /// every 500 ms, with no upper bound, until it returns zero, so the caller blocks until
        /// then. It returns true once the loop ends; exceptions from Print reach the caller.
        /// </summary>
        private bool SetDriverPrint()
        {

            objrf.SaveErrLog("스풀시작");
            System.Drawing.Printing.PrintDocument document;
            document = new System.Drawing.Printing.PrintDocument();

            document.PrintController = new System.Drawing.Printing.StandardPrintController(); // 투명창 없애버림
            document.PrinterSettings.PrinterName = this.Printer.gsPrinterName;
            document.DefaultPageSettings.Landscape = false;
            document.PrintPage += new System.Drawing.Printing.PrintPageEventHandler(document_PrintPage);
            document.Print();
            // 스풀이 비워질 때까지 대기
            long nLeft = Printer.WaitSpoolerEmpty();
            while (nLeft != 0)
            {
                nLeft = Printer.WaitSpoolerEmpty();
                System.Threading.Thread.Sleep(500);
            }
            objrf.SaveErrLog("스풀출력완료");
            return true;
        }
        #endregion

        #region 흑백 비트맵 변환
        /// <summary>
        /// Lets Windows do the 1-bit conversion: it writes a temporary BMP, reloads it through
        /// LoadImage with LR_MONOCHROME, copies the GDI bitmap into a managed Bitmap, then deletes
        /// the handle and the temporary file. Any failure returns null.
        /// </summary>
        private static Bitmap SaveBitmapAsMonochrome(Bitmap bmpImage)
        {
            string temp = System.IO.Path.GetTempFileName();
            temp = System.IO.Path.ChangeExtension(temp, "bmp");
            try
            {
                bmpImage.Save(temp, ImageFormat.Bmp);
            }
            catch (Exception)
            {
                return null;
            }
            try
            {
                IntPtr hbtm = LoadImage(IntPtr.Zero, temp, 0, 0, 0, LR_LOADFROMFILE | LR_MONOCHROME);
                Bitmap monochrome = System.Drawing.Image.FromHbitmap(hbtm);
                DeleteObject(hbtm);
                System.IO.File.Delete(temp);
                return monochrome;
            }
            catch (Exception)
            {
                return null;
            }
        }
        #endregion

        #region 초기위치로 돌려 놓기
        /// <summary>
        /// Uses the same reply format as the print methods: "-1,&lt;error&gt;" on failure, or a
        /// fixed success text starting with "1,".
        /// </summary>
        public string CallReadPosition()
        {
            if (!SetReadPosition())
            {
                return "-1," + this.Printer.getLastAnswerError;
            }
            else
            {
                return "1,정상포지션";
            }
        }

        #endregion
        #region 실행할 경로의 이미지를 출력(경로+말풍선)

        /// <summary>
        /// Issues one card from a photo file. wb_Text must hold at least 22 digits, read as
        /// two-digit pairs: pair 10 (chars 20–21) becomes the card-info byte, and pairs 0–9 become
        /// the time bytes in the order 0, 1, 2, 5, 6, 7, 3, 4, 8, 9. Chars 10–15 are also read as a
        /// YYMMDD expiry.
        /// </summary>
        public string PrintCmd2(string _memImg, string _PrintText1, string _PrintText2, string _PrintText3, string wb_Text, string _MemNo)
        {
            try
            {
                print_void_str = 0;
                objrf.SaveErrLog("발급시작");
                returnString = "";

                // byte전문 처리
                byte[] buffCardinfo = new byte[2];
                byte[] buffCardtime = new byte[10];

                // Parsing then casting keeps pair values 0–99 unchanged; non-digits or a short
                // wb_Text throw, and the catch turns that into a -1 reply.
                buffCardinfo[0] = (byte)int.Parse(wb_Text.Substring(20, 2));  // 인카드 인베이스
                buffCardinfo[1] = 0x5a; //0x5A("Z", 배열: 커팅, 발행)

                buffCardtime[0] = (byte)int.Parse(wb_Text.Substring(0, 2));
                buffCardtime[1] = (byte)int.Parse(wb_Text.Substring(2, 2));
                buffCardtime[2] = (byte)int.Parse(wb_Text.Substring(4, 2));
                buffCardtime[3] = (byte)int.Parse(wb_Text.Substring(10, 2));
                buffCardtime[4] = (byte)int.Parse(wb_Text.Substring(12, 2));
                buffCardtime[5] = (byte)int.Parse(wb_Text.Substring(14, 2));
                buffCardtime[6] = (byte)int.Parse(wb_Text.Substring(6, 2));
                buffCardtime[7] = (byte)int.Parse(wb_Text.Substring(8, 2));
                buffCardtime[8] = (byte)int.Parse(wb_Text.Substring(16, 2));
                buffCardtime[9] = (byte)int.Parse(wb_Text.Substring(18, 2));
                // The two-digit year is read as 20YY; a date that does not parse throws and also
                // comes back as a -1 reply.
                if (Convert.ToDateTime("20" + wb_Text.Substring(10, 2) + "-" + wb_Text.Substring(12, 2) + "-" + wb_Text.Substring(14, 2)) < DateTime.Now)
                {
                    print_void_str = 1;
                }
                if (buffCardinfo.Length != 2) return "-1,CardInfo Data길이가 충분하지 않습니다.";
                if (buffCardtime.Length < 10) return "-1,CardTime Data길이가 충분하지 않습니다.";

                // 전문 저장
                objrf.sCardInfo(buffCardinfo);
                objrf.sCardTime(buffCardtime);

                // 카드의 블록을 락 시킨다.
                int[] lockBlocks = { 1, 2, 3, 4 };
                objrf.SetLockBlock(lockBlocks);

                if (memPic != null) memPic.Dispose();
                if (pic2 != null)
                {
                    pic2.Dispose();
                    pic2 = null;
                }


                // Checked before any printer command, so a bad path causes no card movement.
                if (!System.IO.File.Exists(_memImg))
                {
                    return "-1,이미지가 존재하지 않습니다.";
                }

                // 프린터의 시작상태를 확인 한다.
                if (!ReadLastStatus())
                {
                    return "-1,프린터를 확인하세요";
                }
                this.MemberNo = _MemNo;

                if (!SetReadPosition())
                {
                    return "-1," + this.Printer.getLastAnswerError;
                }
                memPic = new Bitmap(_memImg);
                memText = new string[3] { _PrintText1, _PrintText2, _PrintText3 };

                snNumber = "";

                // From here the callback may set returnString at any time; the loop below only
                // reads it.
                objrf.RFtimer.Start();
                int RefreshCount = 0;
                // Allows up to 300 waits of 150 ms, about 45 s. On a full timeout the
                // post-increment leaves RefreshCount at 301: the 301st check compares 300 < 300,
                // fails, and still adds one, which the next test reads as a timeout.
                while (returnString == "" && RefreshCount++ < 300)
                {
                    if (returnString != "")
                    {
                        break;
                    }
                    System.Threading.Thread.Sleep(150);
                }
                if ((RefreshCount > 300) || returnString == "") returnString = "-1,???프린터를 확인해 주십시오.";
                objrf.SaveErrLog("UID: " + returnString);
            }
            catch (Exception ex)
            {
                returnString = "-1," + ex.ToString();
            }
            // Reached after success, timeout or a caught exception, but not after the early
            // returns inside the try.
            if (memPic != null)
            {
                memPic.Dispose();
                memPic = null;
            }
            return returnString;
        }
        /// <summary>
        /// Follows the same flow as PrintCmd2 but takes an in-memory Image and has no expiry check,
        /// so void mode comes only from the reader callback; it waits up to 300 × 100 ms, about 30
        /// s.
        /// </summary>
        public string PrintCmd(Image _memImg, string _PrintText1, string _PrintText2, string _PrintText3, string wb_Text, string _MemNo)
        {
            try
            {
                print_void_str = 0;
                objrf.SaveErrLog("발급시작");
                returnString = "";

                // byte전문 처리
                byte[] buffCardinfo = new byte[2];
                byte[] buffCardtime = new byte[10];

                buffCardinfo[0] = (byte)int.Parse(wb_Text.Substring(20, 2));  // 인카드 인베이스
                buffCardinfo[1] = 0x5a; //0x5A("Z", 배열: 커팅, 발행)

                buffCardtime[0] = (byte)int.Parse(wb_Text.Substring(0, 2));
                buffCardtime[1] = (byte)int.Parse(wb_Text.Substring(2, 2));
                buffCardtime[2] = (byte)int.Parse(wb_Text.Substring(4, 2));
                buffCardtime[3] = (byte)int.Parse(wb_Text.Substring(10, 2));
                buffCardtime[4] = (byte)int.Parse(wb_Text.Substring(12, 2));
                buffCardtime[5] = (byte)int.Parse(wb_Text.Substring(14, 2));
                buffCardtime[6] = (byte)int.Parse(wb_Text.Substring(6, 2));
                buffCardtime[7] = (byte)int.Parse(wb_Text.Substring(8, 2));
                buffCardtime[8] = (byte)int.Parse(wb_Text.Substring(16, 2));
                buffCardtime[9] = (byte)int.Parse(wb_Text.Substring(18, 2));


                if (buffCardinfo.Length != 2) return "-1,CardInfo Data길이가 충분하지 않습니다.";
                if (buffCardtime.Length < 10) return "-1,CardTime Data길이가 충분하지 않습니다.";

                objrf.sCardInfo(buffCardinfo);
                objrf.sCardTime(buffCardtime);

                // 카드의 블록을 락 시킨다.
                int[] lockBlocks = { 1, 2, 3, 4 };
                objrf.SetLockBlock(lockBlocks);

                if (memPic != null) memPic.Dispose();
                if (pic2 != null)
                {
                    pic2.Dispose();
                    pic2 = null;
                }

                // A null image is caught only after the reader data has been stored and any old
                // photo disposed.
                if (_memImg == null)
                {
                    return "-1,이미지가 존재하지 않습니다.";
                }

                // 프린터의 시작상태를 확인 한다.
                if (!ReadLastStatus())
                {
                    return "-1,프린터를 확인하세요";
                }
                this.MemberNo = _MemNo;


                if (!SetReadPosition())
                {
                    return "-1," + this.Printer.getLastAnswerError;
                }
                // new Bitmap(Image) draws the caller's image into a new bitmap, so the caller
                // keeps ownership of _memImg.
                memPic = new Bitmap(_memImg);
                memText = new string[3] { _PrintText1, _PrintText2, _PrintText3 };
                returnString = "";

                snNumber = "";

                objrf.RFtimer.Start();
                int RefreshCount = 0;
                while (returnString == "" && RefreshCount++ < 300)
                {
                    if (returnString != "")
                    {
                        break;
                    }
                    System.Threading.Thread.Sleep(100);
                }
                if ((RefreshCount > 300) || returnString == "") returnString = "-1,???프린터를 확인해 주십시오.";
                objrf.SaveErrLog("UID: " + returnString);
            }
            catch (Exception ex)
            {
                returnString = "-1," + ex.ToString();
            }
            if (memPic != null)
            {
                memPic.Dispose();
                memPic = null;
            }
            return returnString;
        }
        #endregion

    }
}
