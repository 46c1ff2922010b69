/*
 * Runs one terminal transaction from the command line. Eight arguments fill a Pos object, and
 * PosSend is called with the amount. Console.ReadLine then holds the process open until
 * ResultReceived fires, and its handler writes the result to the output file and exits.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace PosConsoleApp
{
    internal class PosCommandLine
    {
        private static ValdaLor.Classes.Pos _pos;

        private static void Main(string[] args)
        {
            double amount = 0.0;
            if (args == null || args.Length != 8)
            {
                Console.WriteLine("همه پارامترها مقدار دهی نشده اند."); //AllParamsMustHaveValue
                Thread.Sleep(100);
                Environment.Exit(0);
            }

            try
            {
                // Argument order: PSP id, device id, terminal, connection type, IP, COM port,
                // amount, output path; double quotes are stripped from the three text values.
                _pos = new ValdaLor.Classes.Pos
                {
                    MethodID = 1,
                    PSPID = int.Parse(args[0]),
                    DeviceID = int.Parse(args[1]),
                    Terminal = args[2].Replace("\"", ""),
                    ConType = int.Parse(args[3]),
                    IP = args[4].Replace("\"", ""),
                    Com = args[5].Replace("\"", ""),
                    OutputFile = args[7]
                };
                amount = double.Parse(args[6]);
            }
            catch
            {
                Console.WriteLine("ورودی ها مشکل دارند"); //WrongArgs
                Thread.Sleep(100);
                Environment.Exit(0);
            }

            _pos.ResultReceived += OnResultReceived;
            _pos.PosSend(amount);
            Console.ReadLine();
        }

        private static void WriteResultAndExit(string result)
        {
            // The file is overwritten with one line, and the process exits with code 0 whatever
            // the result.
            var writer = new StreamWriter(_pos.OutputFile);
            writer.WriteLine(result);
            writer.Close();
            Thread.Sleep(100);
            Environment.Exit(0);
        }

        private static void OnResultReceived(string result)
        {
            WriteResultAndExit(result);
        }
    }
}
