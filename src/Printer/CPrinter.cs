/*
 * Exchanges text commands with the printer named gsPrinterName through EvolisWriter's static
 * Pebble calls. OpenEvoPrinter stores a handle that WRPrinter and DoAction need, and
 * CloseEvoPrinter releases it. Each exchange leaves the reply in getLastAnswer and any failure
 * text in getLastAnswerError. WaitSpoolerEmpty counts that printer's queued jobs through WMI. The
 * base IDPrt and GetStatusPrt return false.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;

namespace evPrimacyLibrary.Printer
{
    /// <summary>
    /// gsPrinterName 프린터와 Iomem.dll(EvolisWriter의 DllImport)로 명령을 주고받는다. SetCde를 보내고
    /// 응답을 getLastAnswer에, 마지막 실패 내용을 getLastAnswerError에 담는다.
    /// </summary>
    public class CPrinter
    {
        public const Char ESC = SequencerManager.ESC;
        public const Char CR = SequencerManager.CR;

        public string gsPrinterName = "";   // 프린터 명
        public string gsDriverName = "";    // 드라이버 명

        /// <summary>
        /// OrderedDictionary keeps items in the order they were added.
        /// </summary>
        public OrderedDictionary prtId = new OrderedDictionary();   // 항목명 - 명령 (추가한 순서대로)
        public List<string> csaField = new List<string>();
        public List<string> csaValue = new List<string>();

        public string SetCde = "";              // 보낼 명령
        public string getLastAnswer = "";       // 마지막 명령의 응답
        public string getLastAnswerError = "";  // 마지막 실패 내용

        /// <summary>
        /// 0 means no printer is open; CloseEvoPrinter and WRPrinter both check it.
        /// </summary>
        private int printerHandle = 0;

        public IntPtr OpenEvoPrinter()
        {
            // On failure OpenPebble gives 0, so the caller gets IntPtr.Zero. On success
            // getLastAnswerError keeps its earlier text.
            printerHandle = EvolisWriter.OpenPebble(gsPrinterName);
            if (printerHandle == 0)
            {
                getLastAnswerError = "프린터를 열 수 없습니다.";
            }
            return new IntPtr(printerHandle);
        }

        public void CloseEvoPrinter()
        {
            // The guard and reset make a second close, or a close without an open, do nothing.
            if (printerHandle != 0)
            {
                EvolisWriter.ClosePebble(printerHandle);
                printerHandle = 0;
            }
        }

        public bool DoAction(string command, int timeoutMs, ref bool bOk)
        {
            // The timeout is set on EvolisWriter before sending and is not restored afterwards.
            EvolisWriter.SetTimeout(timeoutMs);
            SetCde = command;
            return WRPrinter(ref bOk);
        }

        /// <summary>
        /// SetCde를 보내고 응답(최대 512 바이트)을 읽는다. 응답이 없거나 "ERR"로 시작하면 bOk를 false로
        /// 하고 false를 돌려준다. 성공하면 bOk는 그대로 둔다.
        /// </summary>
        public bool WRPrinter(ref bool bOk)
        {
            getLastAnswer = "";
            // ASCII encoding turns any non-ASCII character into '?'.
            byte[] cde = Encoding.ASCII.GetBytes(SetCde);
            if (printerHandle != 0 && EvolisWriter.WritePebble(printerHandle, cde, cde.Length))
            {
                IntPtr answer = Marshal.AllocHGlobal(512);
                int dataLen = 0;
                if (EvolisWriter.ReadPebble(printerHandle, answer, 512, ref dataLen))
                {
                    // The reply is taken up to the first zero byte of the 512-byte buffer.
                    getLastAnswer = Marshal.PtrToStringAnsi(answer);
                }
                Marshal.FreeHGlobal(answer);
            }

            // An empty answer covers several cases: no handle, a failed write, a failed read, or
            // an empty reply.
            if (getLastAnswer == "")
            {
                getLastAnswerError = "프린터 응답이 없습니다.";
            }
            else if (getLastAnswer.StartsWith("ERR"))
            {
                getLastAnswerError = getLastAnswer;
            }
            else
            {
                return true;
            }
            // bOk is only ever cleared, so one flag passed through several calls stays false once
            // any call has failed.
            bOk = false;
            return false;
        }

        /// <summary>
        /// 스풀러에 남아 있는 gsPrinterName의 인쇄 작업 수.
        /// </summary>
        public long WaitSpoolerEmpty()
        {
            long nJobs = 0;
            // The query returns jobs for every printer, so they are filtered by name.
            var jobQuery = new ManagementObjectSearcher("SELECT * FROM Win32_PrintJob");
            foreach (ManagementObject job in jobQuery.Get())
            {
                // Win32_PrintJob의 Name은 "프린터명, 작업번호"
                if (job["Name"].ToString().StartsWith(gsPrinterName + ","))
                    nJobs++;
            }
            // 0 when no job name starts with the printer name and a comma.
            return nJobs;
        }

        public virtual Boolean IDPrt()
        {
            return false;
        }

        public virtual Boolean GetStatusPrt()
        {
            return false;
        }
    }
}
