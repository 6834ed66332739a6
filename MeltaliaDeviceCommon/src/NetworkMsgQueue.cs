/*
 * Sends and receives newline-terminated text over the protected socket, which must be set before
 * either method runs. GetMessage gathers incoming text in remainingBuffer and returns one complete
 * line per call, or an empty string when no full line has arrived yet.
 */
using System;
using System.Net.Sockets;
using System.IO;
using System.Text;

namespace Meltalia.DeviceCommon
{
    public abstract class NetworkMsgQueue
    {
        protected TcpClient socket;
        protected Logger logger;

        public virtual void PushMessage(string message)
        {
            // Trimming first means WriteLine adds the only line ending, so a trailing newline in
            // the message can't reach the reader as an extra empty line.
            message = message.TrimEnd();

            NetworkStream stream = socket.GetStream();
            StreamWriter streamWriter = new StreamWriter(stream);
            streamWriter.WriteLine(message);
            streamWriter.Flush();
        }

        public virtual string GetMessage()
        {
            // A line left over from an earlier read is returned before the socket is touched.
            if (remainingBuffer.ToString().IndexOf('\n') >= 0)
            {
                return ExtractMessageFromBuffer();
            }

            // Reading only when bytes are waiting keeps the call from blocking. Each call reads at
            // most 1024 bytes, so a long message can take several calls.
            if (socket.Available > 0)
            {
                NetworkStream inputStream = socket.GetStream();
                inputStream.ReadTimeout = 10000;
                byte[] tmpBuffer = new byte[1024];
                int bytesRead = inputStream.Read(tmpBuffer, 0, tmpBuffer.Length);
                if (bytesRead > 0)
                {
                    // The decoder keeps the first bytes of a character that the read split.
                    char[] chars = new char[decoder.GetCharCount(tmpBuffer, 0, bytesRead)];
                    remainingBuffer.Append(chars, 0, decoder.GetChars(tmpBuffer, 0, bytesRead, chars, 0));
                }
            }

            return ExtractMessageFromBuffer();
        }

        private string ExtractMessageFromBuffer()
        {
            string str = remainingBuffer.ToString();
            int idx = str.IndexOf('\n');

            if (idx < 0) return string.Empty;

            // The returned line keeps its '\n' and any '\r' before it; for example, a buffer of
            // "ab\ncd" yields "ab\n" and keeps "cd".
            string message = str.Substring(0, idx + 1);
            remainingBuffer.Remove(0, idx + 1);
            
            return message;
        }

        private StringBuilder remainingBuffer = new StringBuilder();
        private Decoder decoder = Encoding.UTF8.GetDecoder();
    }
}
