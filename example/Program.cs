/*
 * Reads commands from standard input until it ends and runs each against a single CDllevPmc,
 * reached through its IevPmc interface. Main splits each line into a method name and the text
 * after it, and Call picks the matching interface method and parses its arguments. Main prints the
 * result as "name = result", or "name failed: message" when parsing or the call throws. IDPrt and
 * GetStatusPrt skip the library and query a new CPebble for the named printer. The library is
 * disposed only once input ends.
 */
using System;
using System.Drawing;
using evPrimacyLibrary.Printer;

namespace evPrimacyLibrary.Example
{
    /// <summary>
    /// 호스트 프로그램의 역할만 하는 예제. CDllevPmc 하나를 만들고, 표준입력 한 줄마다 IevPmc의 메서드를
    /// 하나 부른다: 메서드 이름과 인자(공백으로 구분). "메서드 = 결과"를 한 줄씩 출력한다.
    /// PrintCmd, test의 첫 인자는 이미지 파일 경로. "IDPrt 프린터명", "GetStatusPrt 프린터명"은 CPebble로
    /// 그 프린터를 읽어 csaValue를 출력한다.
    /// </summary>
    class Program
    {
        static void Main()
        {
            // The concrete type is kept alongside the interface so that Dispose can be called
            // after the loop.
            CDllevPmc library = new CDllevPmc();
            IevPmc pmc = library;
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // A count of 2 keeps everything after the first space as one string, so "Hello a
                // b" gives ["Hello", "a b"]. InitValue, Hello, test and the printer queries
                // therefore receive their text unchanged.
                string[] words = line.Trim().Split(new char[] { ' ' }, 2);
                // A blank or all-space line trims to "" and yields a single empty word, so it is
                // skipped.
                if (words[0] == "") continue;
                string rest = words.Length > 1 ? words[1] : "";
                try
                {
                    // The positional arguments drop empty entries, so repeated spaces do not shift
                    // indexes. A missing argument or a non-number throws, and the catch below
                    // reports it.
                    Console.WriteLine(words[0] + " = " + Call(pmc, words[0], rest, rest.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)));
                }
                catch (Exception ex)
                {
                    // A failing call is reported and the loop goes on to the next line.
                    Console.WriteLine(words[0] + " failed: " + ex.Message);
                }
            }
            library.Dispose();
        }

        static object Call(IevPmc pmc, string method, string rest, string[] a)
        {
            switch (method)
            {
                case "InitValue": return pmc.InitValue(rest);
                case "SetPrintText":
                    // Sixteen arguments in order: the picture's x, y, width and height, then x, y,
                    // font name and font size for each of three texts. Because of the split, font
                    // names cannot contain spaces.
                    return pmc.SetPrintText(int.Parse(a[0]), int.Parse(a[1]), int.Parse(a[2]), int.Parse(a[3]),
                                            int.Parse(a[4]), int.Parse(a[5]), a[6], int.Parse(a[7]),
                                            int.Parse(a[8]), int.Parse(a[9]), a[10], int.Parse(a[11]),
                                            int.Parse(a[12]), int.Parse(a[13]), a[14], int.Parse(a[15]));
                case "SetTextColor": return pmc.SetTextColor(int.Parse(a[0]), int.Parse(a[1]), int.Parse(a[2]));
                case "PrintCmd":
                    // The image is disposed as soon as PrintCmd returns, because the return
                    // happens inside the using block.
                    using (Image image = Image.FromFile(a[0]))
                    {
                        return pmc.PrintCmd(image, a[1], a[2], a[3], a[4], a[5]);
                    }
                case "PrintCmd2": return pmc.PrintCmd2(a[0], a[1], a[2], a[3], a[4], a[5]);
                case "CallReadPosition": return pmc.CallReadPosition();
                case "SetReadPosition": return pmc.SetReadPosition();
                case "SetEject": return pmc.SetEject();
                case "SetReset": return pmc.SetReset();
                case "CardErase": return pmc.CardErase();
                case "CardFrontIn": return pmc.CardFrontIn();
                case "CloseLibrary": pmc.CloseLibrary(); return "done";
                case "ClosePort": pmc.ClosePort(); return "done";
                case "Hello": return pmc.Hello(rest);
                // The whole remainder is used as the path, so it may contain spaces. This image is
                // not disposed.
                case "test": return pmc.test(Image.FromFile(rest));
                case "test2": return pmc.test2(a);
                case "IDPrt":
                case "GetStatusPrt":
                    CPebble pebble = new CPebble();
                    // The whole remainder is the printer name, so "IDPrt Evolis Tattoo Rewrite"
                    // works.
                    pebble.gsPrinterName = rest;
                    bool found = method == "IDPrt" ? pebble.IDPrt() : pebble.GetStatusPrt();
                    // Prints, for example, "True [a, b]": the query's result followed by the
                    // values CPebble collected.
                    return found + " [" + String.Join(", ", pebble.csaValue) + "]";
                default: return "no such method";
            }
        }
    }
}
