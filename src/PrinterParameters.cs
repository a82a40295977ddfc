namespace evPrimacyLibrary
{
    class PrinterParameters
    {
        /// <summary>
        /// Ribbon and InsertionMode are sent as text in the document header, after "Pr;" and
        /// "Pmi;".
        /// </summary>
        public string Ribbon = "ymcko";//Printer properties
        public string InsertionMode = "F"; //Printer properties

        //For each printing
        public int ColorLuminosity = 10; //Printer properties
        public int BlackLuminosity = 10; //Printer properties
        public int ColorContrast = 10; //Printer properties
        public int BlackContrast = 10; //Printer properties
        public int Timeout = 300;  //Timeout in seconds between end of printing and ejection (0 : no timeout) //Printer,software properties
    }
}
