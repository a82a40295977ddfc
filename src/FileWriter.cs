/*
 * Writes the byte stream a printer would receive into a file instead, filling the IWriter contract
 * so output can be captured. Open creates the FileStream that Write and Close share, and Write
 * needs a successful Open first. The finalizer closes a stream left open. The laminator check
 * always reports ready because no device is involved.
 */
using System;
using System.IO;


namespace evPrimacyLibrary
{
    internal class FileWriter : IWriter
    {
        private readonly string _filename;
        private FileStream _fs;

        public FileWriter(string filename)
        {
            _filename = filename;
            _fs = null;
        }

        ~FileWriter()
        {
            if (_fs != null) Close();
        }

        public bool Open()
        {
            if (String.IsNullOrEmpty(_filename)) return false;

            try
            {
                // Create truncates an existing file, so no bytes of an older, longer output remain.
                _fs = File.Create(_filename);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        public void Write(byte[] buffer, int size)
        {
            _fs.Write(buffer, 0, size);
        }

        public void Close()
        {
            if (_fs != null)
            {
                _fs.Close();
                _fs = null;
            }
        }
        public bool IsLaminatorReady()
        {
            return true;
        }
    }
}
