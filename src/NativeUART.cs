using System.Collections.Generic;
using System.IO.Ports;

namespace SWModules
{
    public delegate void MessageHandler(QRecord record);

    /// <summary>
    /// One instrument's serial port. Each message received, its bytes up to the end byte, becomes
    /// a QRecord that waits in MessageQueue.Instance for its handler.
    /// </summary>
    public class NativeUART
    {
        private readonly SerialPort port;
        private readonly MessageHandler handler;
        private readonly bool useSTX;
        private readonly byte STX;
        private readonly byte endByte;
        private readonly List<byte> received = new List<byte>();

        public NativeUART(string id, MessageHandler handler, string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits,
            int readTimeout, int writeTimeout, bool useSTX, byte STX, byte endByte)
        {
            this.handler = handler;
            this.useSTX = useSTX;
            this.STX = STX;
            this.endByte = endByte;
            port = new SerialPort(portName, baudRate, parity, dataBits, stopBits);
            port.ReadTimeout = readTimeout;
            port.WriteTimeout = writeTimeout;
            port.DataReceived += dataReceived;
        }

        public bool IsOpen { get { return port.IsOpen; } }

        public void Open() { port.Open(); }

        public void Close() { port.Close(); }

        public void DiscardInBuffer() { port.DiscardInBuffer(); }

        public void DiscardOutBuffer() { port.DiscardOutBuffer(); }

        public void Write(byte[] buffer, int offset, int count) { port.Write(buffer, offset, count); }

        private void dataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // The events may overlap, so each reads and splits its bytes in turn.
            lock (received)
            {
                byte[] bytes = new byte[port.BytesToRead];
                int count = port.Read(bytes, 0, bytes.Length);
                for (int i = 0; i < count; i++)
                {
                    if (bytes[i] == endByte)
                    {
                        QRecord record = new QRecord();
                        record.byteArray = received.ToArray();
                        record.Update();
                        received.Clear();
                        MessageQueue.Instance.Enqueue(record, handler);
                    }
                    else if (useSTX && bytes[i] == STX)
                        received.Clear();
                    else
                        received.Add(bytes[i]);
                }
            }
        }
    }

    /// <summary>
    /// The records received on every port, in order of arrival. processQ hands them to their
    /// handlers on the caller's thread.
    /// </summary>
    public sealed class MessageQueue
    {
        private static readonly MessageQueue instance = new MessageQueue();
        private readonly Queue<KeyValuePair<QRecord, MessageHandler>> waiting = new Queue<KeyValuePair<QRecord, MessageHandler>>();

        public static MessageQueue Instance { get { return instance; } }

        public void Enqueue(QRecord record, MessageHandler handler)
        {
            lock (waiting) waiting.Enqueue(new KeyValuePair<QRecord, MessageHandler>(record, handler));
        }

        /// <summary>
        /// Handles the records waiting when it is called; those that arrive meanwhile wait for the
        /// next call.
        /// </summary>
        public void processQ()
        {
            int count;
            lock (waiting) count = waiting.Count;
            for (; count > 0; count--)
            {
                KeyValuePair<QRecord, MessageHandler> next;
                lock (waiting) next = waiting.Dequeue();
                next.Value(next.Key);
            }
        }
    }
}
