// Stand-in for the maker's HttpMessageParser library, which can't be had: it buffers the bytes of
// a stream of HTTP messages and raises one event for each complete message.
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using SelvoVan.CommonClasses;

namespace SelvoVan.GeneralPurposeLibraries.HttpMessageParser
{
    /// <summary>
    /// The start line and headers, without the blank line that ends them, then the body.
    /// </summary>
    public delegate void HttpMessageReceived(string headers, string body);

    public class HttpMessageParser
    {
        private static readonly Regex ContentLength = new Regex(@"^Content-Length:\s*(\d+)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
        private readonly Encoding encoding;
        private readonly List<byte> buffer = new List<byte>();

        public HttpMessageParser(Encoding encoding)
        {
            this.encoding = encoding;
        }

        public event HttpMessageReceived OnHttpMessageReceived;

        /// <summary>
        /// The bytes may hold part of a message or several; a message without Content-Length has
        /// no body.
        /// </summary>
        public void Add(byte[] data)
        {
            this.buffer.AddRange(data);
            int headersEnd;
            while ((headersEnd = this.FindBlankLine()) >= 0)
            {
                string headers = this.encoding.GetString(this.buffer.GetRange(0, headersEnd).ToArray());
                Match contentLength = ContentLength.Match(headers);
                int bodyStart = headersEnd + 4;
                int bodyLength = contentLength.Success ? int.Parse(contentLength.Groups[1].Value) : 0;
                if (this.buffer.Count < bodyStart + bodyLength)
                {
                    return;
                }
                string body = this.encoding.GetString(this.buffer.GetRange(bodyStart, bodyLength).ToArray());
                this.buffer.RemoveRange(0, bodyStart + bodyLength);
                EventsHelper.Fire(this.OnHttpMessageReceived, headers, body);
            }
        }

        private int FindBlankLine()
        {
            for (int i = 0; i + 3 < this.buffer.Count; i++)
            {
                if (this.buffer[i] == '\r' && this.buffer[i + 1] == '\n' && this.buffer[i + 2] == '\r' && this.buffer[i + 3] == '\n')
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
