/*
 * Relays text between the console and a serial port. Without both arguments it prints usage and
 * the names from SerialPortHandler.getDevices(), then exits. Otherwise it opens the port at the
 * given baud, drains queued messages to the console every 100 ms, and sends each input line until
 * input ends.
 */
using System;
using System.Threading;

namespace eLAB
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: eLAB <port> <baud>");
                foreach (string device in SerialPortHandler.getDevices())
                {
                    Console.WriteLine(device);
                }
                return;
            }

            SerialPortHandler handler = new SerialPortHandler();
            handler.Open(args[0], int.Parse(args[1]));

            // Print each queued message as it arrives.
            Timer timer = new Timer(delegate (object state)
            {
                while (handler.MessageCount > 0)
                {
                    Console.WriteLine(handler.GetMessage());
                }
            }, null, 100, 100);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Console.ReadLine strips the line ending, so one is added back for the device.
                handler.SendMessage(line + "\n");
            }

            timer.Dispose();
            handler.Close();
        }
    }
}
