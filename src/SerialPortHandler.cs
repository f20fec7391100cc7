using System;
using System.Collections;
using System.IO.Ports;

namespace eLAB
{
    class SerialPortHandler
    {
        private SerialPort _port = null;

        public int MessageCount { get { return _messages.Count; } }

        private Queue _messages = Queue.Synchronized(new Queue());

        /// <summary>
        /// Default constructor.
        /// </summary>
        public SerialPortHandler()
        {

        }

        /// <summary>
        /// Open a connection on a specific COM port.
        /// </summary>
        public void Open(string com, int baud)
        {
            Close();
            // Drop messages left over from an earlier connection.
            _messages.Clear();

            _port = new SerialPort(com, baud);
            _port.Open();
            // Subscribe only after Open succeeds; Close removes this handler before closing the
            // port.
            _port.DataReceived += port_DataReceived;
        }

        /// <summary>
        /// Close the connection on the current port.
        /// </summary>
        public void Close()
        {
            // Does nothing when no port was opened or it is already closed.
            if (_port == null || !_port.IsOpen)
            {
                return;
            }
            _port.DataReceived -= port_DataReceived;
            _messages.Clear();
            _port.Close();
            _port = null;
        }

        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            SerialPort port = (SerialPort)sender;
            try
            {
                // ReadLine blocks until a full line arrives; each event consumes four lines and keeps
                // only those starting with '$'.
                string m = port.ReadLine();
                // The first character is $ -> is a message.
                if (m.Length > 0 && m[0] == '$')
                {
                    _messages.Enqueue(m);
                }

                // Maybe for one iteration it reads only the last part of the message -> read again.

                m = port.ReadLine();
                if (m.Length > 0 && m[0] == '$')
                {
                    _messages.Enqueue(m);
                }

                m = port.ReadLine();
                if (m.Length > 0 && m[0] == '$')
                {
                    _messages.Enqueue(m);
                }

                m = port.ReadLine();
                if (m.Length > 0 && m[0] == '$')
                {
                    _messages.Enqueue(m);
                }
            }
            catch (InvalidOperationException)
            {
                // Close closed the port under a waiting ReadLine: end quietly.
            }
        }

        public string GetMessage()
        {
            // Throws InvalidOperationException when the queue is empty, so check MessageCount
            // first.
            return (string)_messages.Dequeue();
        }

        public void SendMessage(string message)
        {
            if (_port == null || !_port.IsOpen)
            {
                return;
            }

            // Text is written as given; no line terminator is appended.
            _port.Write(message);
        }

        /// <summary>
        /// Get a list of all available ports on the current machine.
        /// </summary>
        public static string[] getDevices()
        {
            return SerialPort.GetPortNames();
        }
    }
}
