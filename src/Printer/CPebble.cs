/*
 * Reads identity and status values from a card printer by sending ESC-prefixed, CR-terminated
 * queries through members inherited from CPrinter. Both methods follow the same sequence. They
 * clear the shared csaField, csaValue and prtId collections, load prtId with label-to-command
 * pairs and open the printer. They send Pem;2, then send each query and append its answer to
 * csaValue. Finally they send Pem;0 and close. Answers land in csaValue in the order prtId's
 * enumerator yields them, and a failed query ends the loop early.
 */
using System;
using System.Windows.Forms;

namespace evPrimacyLibrary.Printer
{
    public class CPebble : CPrinter
    {
        public CPebble()
        {
           
        }

        /// <summary>
        /// Returns true with no answers when OpenEvoPrinter yields IntPtr.Zero, since retfindData
        /// starts true and the loop is skipped.
        /// </summary>
        public override Boolean IDPrt()
        {
            Boolean retfindData = true;

            csaField.Clear();
            csaValue.Clear();

            prtId.Clear();
            prtId.Add("Printer ID", @"" + ESC + "Rtp" + CR);
            prtId.Add("Serial Number", @"" + ESC + "Rsn" + CR);
            prtId.Add("Kit Head", @"" + ESC + "Rkn" + CR);
            prtId.Add("Firmware", @"" + ESC + "Rfv" + CR);

            System.Collections.IDictionaryEnumerator idPrtEnumerator = prtId.GetEnumerator();
            if (OpenEvoPrinter() != IntPtr.Zero)
            {
                DoAction(@"" + ESC + "Pem;2" + CR, 2000, ref retfindData);
                while (idPrtEnumerator.MoveNext())
                {
                    SetCde = String.Format("{0}", idPrtEnumerator.Value);
                    if (WRPrinter(ref retfindData))
                    {
                        csaValue.Add(getLastAnswer);
                        // Reset after each answer so the next WRPrinter call starts from true.
                        retfindData = true;
                    }
                    else
                    {
                        break;
                    }
                }

                // Still runs after a break; retfindData goes in by reference, so the value
                // returned is whatever it holds after this call.
                DoAction(@"" + ESC + "Pem;0" + CR, 2000, ref retfindData);
                CloseEvoPrinter();
            }

            return retfindData;
        }

        /// <summary>
        /// Same sequence as IDPrt, with six counter and state queries instead of the identity ones.
        /// </summary>
        public override Boolean GetStatusPrt()
        {
            Boolean retfindData = true;

            csaField.Clear();
            csaValue.Clear();
            prtId.Clear();
            prtId.Add("Card present", @"" + ESC + "Rlr;p" + CR);
            prtId.Add("Nbr of printed cards", @"" + ESC + "Rco;p" + CR);
            prtId.Add("Nbr of inserted cards", @"" + ESC + "Rco;c" + CR);
            prtId.Add("Next cleaning in", @"" + ESC + "Rco;r" + CR);
            prtId.Add("Need cleaning", @"" + ESC + "Rlr;c" + CR);
            prtId.Add("Discussion mode", @"" + ESC + "Rem" + CR);

            System.Collections.IDictionaryEnumerator idPrtEnumerator = prtId.GetEnumerator();
            if (OpenEvoPrinter() != IntPtr.Zero)
            {
                DoAction(@"" + ESC + "Pem;2" + CR, 2000, ref retfindData);
                while (idPrtEnumerator.MoveNext())
                {
                    SetCde = String.Format("{0}", idPrtEnumerator.Value);
                    if (WRPrinter(ref retfindData))
                    {
                        csaValue.Add(getLastAnswer);
                        retfindData = true;
                    }
                    else
                    {
                        break;
                    }
                }

                DoAction(@"" + ESC + "Pem;0" + CR, 2000, ref retfindData);

                CloseEvoPrinter();
            }
            return retfindData;
        }
    }
}
