using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;

namespace Cti.Com
{
    /// <summary>
    /// COMポートの送受信。
    /// Received bytes are cut into frames: between ReadStartBytes and ReadEndBytes when the end
    /// bytes are set, otherwise into lines (CR/LF, empty lines dropped). Write sends the text
    /// between WriteStartBytes and WriteEndBytes, or followed by CR when no end bytes are set.
    /// </summary>
    public class ComAccess : IDisposable
    {
        private const int ReadPollMilliseconds = 200;

        private readonly SerialPort _port;
        private readonly List<byte> _buffer = new List<byte>();
        private readonly Queue<string> _frames = new Queue<string>();
        private Thread _readThread;
        private volatile bool _isDisposed;

        public ComAccess(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits)
        {
            _port = new SerialPort(portName, baudRate, parity, dataBits, stopBits)
            {
                Encoding = Encoding.ASCII,
                WriteTimeout = 1000
            };
        }

        /// <summary>
        /// ポート名
        /// </summary>
        public string PortName => _port.PortName;

        /// <summary>
        /// 送受信のログを出力
        /// </summary>
        public Action<string> Logout { get; set; }

        public byte[] ReadStartBytes { get; set; }
        public byte[] ReadEndBytes { get; set; }
        public byte[] WriteStartBytes { get; set; }
        public byte[] WriteEndBytes { get; set; }

        /// <summary>
        /// BeginRead の後に受信したフレーム (ポート名, 受信文字列)
        /// </summary>
        public event Action<string, string> DataRead;

        /// <summary>
        /// BeginRead の後の受信で発生した例外 (ポート名, 例外)
        /// </summary>
        public event Action<string, Exception> ExceptionOccurred;

        public void Open()
        {
            _port.Open();
            _port.DiscardInBuffer();
        }

        /// <summary>
        /// RTS を一度落として上げ直す (アロハは送信の前に必要)
        /// </summary>
        public void RefreshRts()
        {
            _port.RtsEnable = false;
            _port.RtsEnable = true;
        }

        public void Write(string text)
        {
            var body = Encoding.ASCII.GetBytes(text);
            var end = WriteEndBytes ?? new byte[] {0x0d};
            var bytes = (WriteStartBytes ?? new byte[0]).Concat(body).Concat(end).ToArray();
            LogLine("{0} >> {1}", PortName, text);
            _port.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// 枠なしでそのまま送信する
        /// </summary>
        public void WriteBody(byte[] body)
        {
            LogLine("{0} >> {1}", PortName, BitConverter.ToString(body));
            _port.Write(body, 0, body.Length);
        }

        /// <summary>
        /// Reads frames until one satisfies the condition (true) or the time runs out (false).
        /// Frames before the matching one are dropped; later ones stay for the next call.
        /// </summary>
        public bool WaitFor(Func<string, bool> condition, int milliseconds)
        {
            var watch = Stopwatch.StartNew();
            while (true)
            {
                while (_frames.Count > 0)
                {
                    if (condition(_frames.Dequeue()))
                    {
                        return true;
                    }
                }

                var remaining = milliseconds - (int)watch.ElapsedMilliseconds;
                if (remaining <= 0 || !ReadOnce(remaining))
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// 受信を開始し、フレームごとに DataRead を呼び出す
        /// </summary>
        public void BeginRead()
        {
            _readThread = new Thread(ReadLoop) {IsBackground = true, Name = "ComAccess " + PortName};
            _readThread.Start();
        }

        private void ReadLoop()
        {
            try
            {
                while (!_isDisposed)
                {
                    while (_frames.Count > 0)
                    {
                        DataRead?.Invoke(PortName, _frames.Dequeue());
                    }

                    ReadOnce(ReadPollMilliseconds);
                }
            }
            catch (Exception exception)
            {
                // An error caused by closing the port is no error.
                if (!_isDisposed)
                {
                    ExceptionOccurred?.Invoke(PortName, exception);
                }
            }
        }

        /// <summary>
        /// Reads what arrives within the time and cuts it into frames; false when nothing came.
        /// </summary>
        private bool ReadOnce(int milliseconds)
        {
            var bytes = new byte[256];
            int count;
            _port.ReadTimeout = milliseconds;
            try
            {
                count = _port.Read(bytes, 0, bytes.Length);
            }
            catch (TimeoutException)
            {
                return false;
            }

            _buffer.AddRange(bytes.Take(count));
            while (TakeFrame(out var frame))
            {
                LogLine("{0} << {1}", PortName, frame);
                _frames.Enqueue(frame);
            }
            return count > 0;
        }

        private bool TakeFrame(out string frame)
        {
            frame = null;
            if (ReadEndBytes == null)
            {
                var end = _buffer.FindIndex(b => b == 0x0d || b == 0x0a);
                while (end == 0)
                {
                    _buffer.RemoveAt(0);
                    end = _buffer.FindIndex(b => b == 0x0d || b == 0x0a);
                }
                if (end < 0)
                {
                    return false;
                }

                frame = Encoding.ASCII.GetString(_buffer.Take(end).ToArray());
                _buffer.RemoveRange(0, end + 1);
                return true;
            }

            var endIndex = IndexOf(_buffer, ReadEndBytes, 0);
            if (endIndex < 0)
            {
                return false;
            }

            // Bytes before the start bytes (noise) are dropped with the frame.
            var start = 0;
            if (ReadStartBytes != null)
            {
                var startIndex = IndexOf(_buffer, ReadStartBytes, 0);
                if (startIndex >= 0 && startIndex < endIndex)
                {
                    start = startIndex + ReadStartBytes.Length;
                }
            }

            frame = Encoding.ASCII.GetString(_buffer.Skip(start).Take(endIndex - start).ToArray());
            _buffer.RemoveRange(0, endIndex + ReadEndBytes.Length);
            return true;
        }

        private static int IndexOf(List<byte> buffer, byte[] pattern, int from)
        {
            for (var i = from; i <= buffer.Count - pattern.Length; i++)
            {
                if (!pattern.Where((b, j) => buffer[i + j] != b).Any())
                {
                    return i;
                }
            }
            return -1;
        }

        private void LogLine(string format, params object[] args)
        {
            Logout?.Invoke(string.Format(format + "\r\n", args));
        }

        public void Dispose()
        {
            _isDisposed = true;
            if (_readThread != null && _readThread != Thread.CurrentThread)
            {
                _readThread.Join(ReadPollMilliseconds * 5);
            }
            _port.Dispose();
        }
    }
}
