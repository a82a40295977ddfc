/*
 * Maps a type name to an IWriter, matching exactly "File" or "Evolis" (case-sensitive) and passing
 * targetName on; any other name throws.
 */
using System;
using System.Windows.Forms;

namespace evPrimacyLibrary
{
    class WriterFactory
    {
        public IWriter CreateWriter(String typeDescription, String targetName)
        {
            if (typeDescription == "File")
                return new FileWriter(targetName);
            if (typeDescription == "Evolis")
                return new EvolisWriter(targetName);
            
            throw new Exception(typeDescription + " is not managed by this factory.");
        }
    }
}
