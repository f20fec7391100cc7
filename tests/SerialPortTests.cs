/*
 * Integration tests that run eLAB against a pair of virtual serial ports joined by socat. The
 * tests check end-to-end relaying through the built program, which lines get queued, sending
 * before and after opening, and clearing on Close.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace eLAB
{
    // Two joined virtual ports: eLAB opens Port, the test plays the device on Device.
    public class SocatPair : IDisposable
    {
        /// <summary>
        /// Each fixture gets its own temp folder, which holds both port links.
        /// </summary>
        private string _folder = Directory.CreateTempSubdirectory().FullName;
        private Process _socat;

        public string Port;
        public SerialPort Device;

        public SocatPair()
        {
            Port = _folder + "/A";
            // Raw mode with echo off lets bytes pass unchanged and keeps written lines from coming
            // back to the writer.
            _socat = Process.Start("socat", "pty,link=" + Port + ",raw,echo=0 pty,link=" + _folder + "/B,raw,echo=0");
            // socat creates the links after it starts, so opening either port must wait until both
            // exist.
            WaitFor(delegate { return File.Exists(Port) && File.Exists(_folder + "/B"); });
            Device = new SerialPort(_folder + "/B", 9600);
            // A 10000 ms timeout makes Device.ReadLine fail instead of hanging when eLAB sends
            // nothing.
            Device.ReadTimeout = 10000;
            Device.Open();
        }

        public static void WaitFor(Func<bool> condition)
        {
            DateTime deadline = DateTime.Now.AddSeconds(10);
            while (!condition())
            {
                // Fails the test once 10 seconds pass without the condition holding, polling every
                // 50 ms.
                Assert.True(DateTime.Now < deadline);
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            Device.Close();
            _socat.Kill();
            Directory.Delete(_folder, true);
        }
    }

    /// <summary>
    /// As a class fixture, one SocatPair is shared by every test here, so tests reuse the same
    /// ports.
    /// </summary>
    public class SerialPortTests : IClassFixture<SocatPair>
    {
        private SocatPair _pair;

        public SerialPortTests(SocatPair pair)
        {
            _pair = pair;
        }

        private static Process Start(string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet", "eLAB.dll " + arguments);
            // Runs the built eLAB.dll from the test output folder.
            info.WorkingDirectory = AppContext.BaseDirectory;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            return Process.Start(info);
        }

        private static string ReadLine(Process process)
        {
            Task<string> line = process.StandardOutput.ReadLineAsync();
            // Gives up after 30 seconds so a silent program fails the test instead of blocking it.
            Assert.True(line.Wait(30000));
            return line.Result;
        }

        [Fact]
        public void ProgramRelaysLinesBetweenConsoleAndDevice()
        {
            // No arguments gives args.Length 0, which is below 2, so the usage line comes first.
            Assert.Equal("Usage: eLAB <port> <baud>", ReadLine(Start("")));

            Process program = Start(_pair.Port + " 9600");
            program.StandardInput.WriteLine("$A 1");
            Assert.Equal("$A 1", _pair.Device.ReadLine());
            // Only the $-prefixed line should reach the console. The noise line and the blank line
            // are dropped.
            _pair.Device.Write("noise\n\n$B 2\n");
            Assert.Equal("$B 2", ReadLine(program));
            program.StandardInput.Close();
            // Closing stdin ends the input loop, and the program exits, so its output ends with
            // null.
            Assert.Null(ReadLine(program));
            Assert.True(program.WaitForExit(30000));
        }

        [Fact]
        public void QueuesOnlyDollarLines()
        {
            SerialPortHandler handler = new SerialPortHandler();
            handler.Open(_pair.Port, 9600);
            _pair.Device.Write("$A 1\nnoise\n\n$B 2\n");
            SocatPair.WaitFor(delegate { return handler.MessageCount == 2; });
            Assert.Equal("$A 1", handler.GetMessage());
            Assert.Equal("$B 2", handler.GetMessage());
            // An empty queue throws InvalidOperationException.
            Assert.Throws<InvalidOperationException>(delegate { handler.GetMessage(); });
            handler.Close();
        }

        [Fact]
        public void SendsTextAsGivenOnlyWhileOpen()
        {
            SerialPortHandler handler = new SerialPortHandler();
            // Text sent before Open is expected never to reach the device.
            handler.SendMessage("before");
            handler.Open(_pair.Port, 9600);
            handler.SendMessage("abc");
            SocatPair.WaitFor(delegate { return _pair.Device.BytesToRead >= 3; });
            handler.Close();
            handler.SendMessage("after");
            // Only "abc" arrived, so "before" and "after" were both discarded.
            Assert.Equal("abc", _pair.Device.ReadExisting());
        }

        [Fact]
        public void CloseDropsMessagesWhileReadsWait()
        {
            SerialPortHandler handler = new SerialPortHandler();
            handler.Close();
            handler.Open(_pair.Port, 9600);
            _pair.Device.Write("$A 1\n");
            SocatPair.WaitFor(delegate { return handler.MessageCount == 1; });
            handler.Close();
            // Close is expected to empty the queue of unread messages.
            Assert.Equal(0, handler.MessageCount);
            // A second Close on an already closed handler must not throw.
            handler.Close();
        }
    }
}
