/*
 * The COM-visible contract a host uses to drive the library. It covers reader and print setup,
 * card issuing from an Image or an image path, card positioning commands that return success as a
 * bool, and closing. String results are "" on successful InitValue, or "code,message" text such as
 * "1,..." or "-1,...".
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace evPrimacyLibrary
{
    /// <summary>
    /// 호스트 프로그램이 COM으로 바인딩하는 CDllevPmc의 인터페이스.
    /// </summary>
    [ComVisible(true)]
    public interface IevPmc
    {
        string InitValue(string rfPort);
        /// <summary>
        /// Picture rectangle first, then position, font name and size for each of three texts.
        /// </summary>
        bool SetPrintText(
                            int _picX, int _picY, int _picW, int _picH,
                            int _T1x, int _T1y, string _T1font, int _T1fontsize,
                            int _T2x, int _T2y, string _T2font, int _T2fontsize,
                            int _T3x, int _T3y, string _T3font, int _T3fontsize
            );
        bool SetTextColor(int _R, int _G, int _B);
        string PrintCmd(Image _memImg, string _PrintText1, string _PrintText2, string _PrintText3, string wb_Text, string _MemNo);
        /// <summary>
        /// Like PrintCmd but takes the image as a file path; a missing file is answered with an
        /// error string.
        /// </summary>
        string PrintCmd2(string _memImg, string _PrintText1, string _PrintText2, string _PrintText3, string wb_Text, string _MemNo);
        string CallReadPosition();
        bool SetReadPosition();
        bool SetEject();
        bool SetReset();
        bool CardErase();
        bool CardFrontIn();
        void CloseLibrary();
        void ClosePort();
        string Hello(string msg);
        string test(Object map);
        string test2(object str);
    }
}
