/*
 * Builds the byte stream for printing one card and sends it through an IWriter. Image panels are
 * loaded into a native graphical processor from prn_adapter_2.0.dll, whose handle is created in
 * the constructor and released by Dispose. SendFullSequence writes the document and page header
 * commands built from PrinterParameters, pulls the processed output from the native side, and
 * finishes with the end commands. Panels therefore have to be set between construction and
 * SendFullSequence, with Dispose called afterwards.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO;

namespace evPrimacyLibrary
{
    class SequencerManager
    {
        public const Char ESC = (char)27;
        public const Char CR = '\r';

        private readonly IntPtr _graphicalProcessorPtr;

        #region imports

        [DllImport("prn_adapter_2.0.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr BeginGraphicalProcessing();

        [DllImport("prn_adapter_2.0.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int SetColorPanelFromFile(IntPtr graphicalProcessor, String filename);

        [DllImport("prn_adapter_2.0.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int SetColorPanel(IntPtr graphicalProcessor, Byte[] buffer, int size, int width, int height, bool isColorInput);

        [DllImport("prn_adapter_2.0.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int SetBlackPanelFromFile(IntPtr graphicalProcessor, String filename);

        [DllImport("prn_adapter_2.0.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int SetBlackPanel(IntPtr graphicalProcessor, Byte[] buffer, int size, int width, int height, bool isColorInput);

        [DllImport("prn_adapter_2.0.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int SetOverlayPanelFromFile(IntPtr graphicalProcessor, String filename);

        [DllImport("prn_adapter_2.0.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int SetOverlayPanel(IntPtr graphicalProcessor, Byte[] buffer, int size, int width, int height, bool isColorInput);

        [DllImport("prn_adapter_2.0.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int getOutput(IntPtr graphicalProcessorPtr, out IntPtr data, out int size);

        [DllImport("prn_adapter_2.0.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr EndGraphicalProcessing(IntPtr graphicalProcessor);

        #endregion

        /// <summary>
        /// Stage reached in SendFullSequence, shown in its error message; it is not reset at the
        /// start, so a failure before the first stage shows the previous run's last value (5 after
        /// a successful run).
        /// </summary>
        private int j = 0; //for debug

        public SequencerManager()
        {
            _graphicalProcessorPtr = BeginGraphicalProcessing();
        }

        /// <summary>
        /// Releases the native handle; the class does not implement IDisposable, so callers must
        /// call this themselves.
        /// </summary>
        public void Dispose()
        {
            EndGraphicalProcessing(_graphicalProcessorPtr);
        }

        #region Archives Getters

        /// <summary>
        /// With the default parameters this yields ESC Pem;2 CR, ESC Pr;ymcko CR, ESC Pmi;F CR.
        /// </summary>
        public String GetDocumentHeader(PrinterParameters printerParameters)
        {
            return  ESC + "Pem;2" + CR + 
                    ESC + "Pr;" + printerParameters.Ribbon + CR +
                    ESC + "Pmi;" + printerParameters.InsertionMode + CR;
        }

        /// <summary>
        /// Each adjustment is ESC, code, ";=;", value, CR, e.g. ESC Pl;a;=;10 CR for the default
        /// color luminosity; the last three commands carry no parameters.
        /// </summary>
        public String GetPageHeader(PrinterParameters printerParameters)
        {
            return  ESC + "Pl;a" + ";=" + ";" + printerParameters.ColorLuminosity.ToString() + CR +
                    ESC + "Pc;a" + ";=" + ";" + printerParameters.ColorContrast.ToString() + CR +
                    ESC + "Pl;k" + ";=" + ";" + printerParameters.BlackLuminosity.ToString() + CR +
                    ESC + "Pc;k" + ";=" + ";" + printerParameters.BlackContrast.ToString() + CR +
                    ESC + "Ss" + CR +
                    ESC + "Sr" + CR +
                    ESC + "Wcb;a" + CR;
        }


        #endregion

        /// <summary>
        /// Returns false without sending anything when the writer fails to open; any exception
        /// shows a message with the stage number, closes the writer and returns false.
        /// </summary>
        public bool SendFullSequence(IWriter writer, PrinterParameters printerParameters) //Send sequence to the printer
        {
            try
            {
              if (!writer.Open())
                  return false;

                WriteCommand(writer, GetDocumentHeader(printerParameters));
                j = 1;
                WriteCommand(writer, GetPageHeader(printerParameters));

                j = 2;
                IntPtr pbuffer = IntPtr.Zero;
                int size = 0;

                // Asks the native processor for output five times; each call writes only when
                // getOutput returns 0, so fewer chunks may be sent.
                for (int i = 0; i < 5; i++)
                {
                    GraphicProcessing(writer, pbuffer, size);
                }

                j = 3;
                // The end commands follow the image data, and Pem;0 closes the Pem;2 sent first,
                // as CPebble does around its queries.
                WriteCommand(writer, "" + ESC + "Se" + CR);

                j = 4;
                WriteCommand(writer, "" + ESC + "Pem;0" + CR);

                j = 5;
                writer.Close();
            }
            catch (Exception m)
            {
                MessageBox.Show(m.Message + "/" + j.ToString());
                writer.Close();
                return false;
            }
            return true;
        }

        /// <summary>
        /// ASCII encoding gives one byte per character, so the byte count equals cde.Length;
        /// characters outside ASCII are sent as '?'.
        /// </summary>
        private static void WriteCommand(IWriter writer, String cde)
        {
            Byte[] a = new Byte[cde.Length];
            System.Text.Encoding.ASCII.GetBytes(cde).CopyTo(a, 0);
            writer.Write(a, cde.Length);
        }

        /// <summary>
        /// Function used to send concatenated and transformed BITMAP data to printer port.
        /// </summary>
        public void GraphicProcessing(IWriter writer, IntPtr pbuffer, int size)
        {
            int ret;
            // pbuffer and size receive getOutput's buffer pointer and length; the native bytes are
            // copied into a managed array before writing, and nothing is written on a nonzero
            // return.
            ret = getOutput(_graphicalProcessorPtr, out pbuffer, out size);
            if (ret == 0)
            { 
                Byte[] a = new Byte[size];
                System.Runtime.InteropServices.Marshal.Copy(pbuffer, a, 0, size);
                writer.Write(a, size);
            }
        }

        #region GraphicalProcessor
        /// <summary>
        /// Each panel setter forwards to the native function with the shared handle and returns its
        /// status code unchanged.
        /// </summary>
        public int SetColorPanelFromFile(String filename)
        {
            return SetColorPanelFromFile(_graphicalProcessorPtr, filename);
        }

        public int SetColorPanel(Byte[] buffer, int size, int width, int height, bool isColorInput)
        {
            return SetColorPanel(_graphicalProcessorPtr, buffer, size, width, height, isColorInput);
        }

        public int SetBlackPanelFromFile(String filename)
        {
            return SetBlackPanelFromFile(_graphicalProcessorPtr, filename);
        }

        public int SetBlackPanel(Byte[] buffer, int size, int width, int height, bool isColorInput)
        {
            return SetBlackPanel(_graphicalProcessorPtr, buffer, size, width, height, isColorInput);
        }

        public int SetOverlayPanelFromFile(String filename)
        {
            return SetOverlayPanelFromFile(_graphicalProcessorPtr, filename);
        }

        public int SetOverlayPanel(Byte[] buffer, int size, int width, int height, bool isColorInput)
        {
            return SetOverlayPanel(_graphicalProcessorPtr, buffer, size, width, height, isColorInput);
        }

        /// <summary>
        /// Returns the pixel data after the header; ReadBytes stops at end of stream, so a
        /// 1000-byte colour file yields 946 bytes.
        /// </summary>
        public Byte[] LoadBmpFile(String filename, bool isColorInput)
        {
            FileStream fileStream = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            int fileLen = (int)fileStream.Length;

            BinaryReader binaryReader = new BinaryReader(fileStream);

            if (isColorInput)
            {
                // 54 is the 14-byte file header plus the 40-byte info header.
                binaryReader.BaseStream.Position = 54; // Skip BMP header
            }
            else
            {
               // 62 is those 54 bytes plus a two-entry palette of 4 bytes per entry, as in a 1-bit
               // bitmap.
               binaryReader.BaseStream.Position = 62; //0036 - byte for color pannel (BlueGreenRed_empty0)
                                                      //          BlueGreenRed_Info
            }
            Byte[] buffer = binaryReader.ReadBytes(fileLen);
            binaryReader.Close();

            return buffer;
        }

        #endregion
    }
}
