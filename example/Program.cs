// The host point-of-sale program's part, and no more: it builds a Pos, keeps it as CurrentPos,
// pays through a copy and prints the chosen method, the device and the result.
//   PosHostExample.exe MethodID PSPID DeviceID Terminal ConType IP Com Amount
// Run it from the folder of EasyPosNet1.exe: MethodID 2 and 3 start that program as a helper.
using System;
using System.Linq;
using System.Threading;
using ValdaLor.Classes;

namespace PosHostExample
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            Pos.CurrentPos = new Pos
            {
                MethodID = int.Parse(args[0]),
                PSPID = int.Parse(args[1]),
                DeviceID = int.Parse(args[2]),
                Terminal = args[3],
                ConType = int.Parse(args[4]),
                IP = args[5],
                Com = args[6]
            };

            Pos pos = Pos.CreateCopy();
            Console.WriteLine(Pos.MethodList.ElementAtOrDefault(pos.MethodID - 1));
            Console.WriteLine(Pos.PosDeviceList.FirstOrDefault(device => device.ID == pos.DeviceID)?.Name);

            ManualResetEvent done = new ManualResetEvent(false);
            pos.ResultReceived += result =>
            {
                Console.WriteLine(result);
                done.Set();
            };
            pos.PosSend(double.Parse(args[7]));
            done.WaitOne();
        }
    }
}
