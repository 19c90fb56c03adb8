using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;

namespace evleVex
{
    /// <summary>
    /// Reads one HTTP request from a connection, hands it to the server's handler and writes one
    /// answer, {"status":"..." + data + "}", then closes the connection. A handler's exception is
    /// answered with status "error" and its message.
    /// </summary>
    public class HttpProcessor
    {
        private TcpClient socket;
        private HttpServer srv;
        private Stream stream;

        public string http_method;
        public string http_url;
        public string http_protocol_versionstring;
        public Dictionary<string, string> httpHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public HttpProcessor(TcpClient s, HttpServer srv)
        {
            this.socket = s;
            this.srv = srv;
        }

        public void process()
        {
            stream = socket.GetStream();
            try
            {
                parseRequest();
                readHeaders();
                switch (http_method)
                {
                    case "GET":
                        srv.handleGETRequest(this);
                        break;
                    case "POST":
                        handlePOSTRequest();
                        break;
                    case "OPTIONS":
                        srv.handleOPTIONSRequest(this);
                        break;
                }
            }
            catch (Exception e)
            {
                Setting.Log("Exception: " + e.Message);
                try
                {
                    writeReturn("error", "text/html", ",\"message\":" + JsonConvert.ToString(e.Message));
                }
                catch (Exception)
                {
                }
            }
            socket.Close();
        }

        private string streamReadLine()
        {
            StringBuilder line = new StringBuilder();
            int next;
            while ((next = stream.ReadByte()) != -1 && next != '\n')
            {
                if (next != '\r')
                {
                    line.Append((char)next);
                }
            }
            return line.ToString();
        }

        private void parseRequest()
        {
            string[] tokens = streamReadLine().Split(' ');
            if (tokens.Length != 3)
            {
                throw new Exception("invalid http request line");
            }
            http_method = tokens[0].ToUpper();
            http_url = tokens[1];
            http_protocol_versionstring = tokens[2];
        }

        private void readHeaders()
        {
            string line;
            while ((line = streamReadLine()) != "")
            {
                int separator = line.IndexOf(':');
                if (separator > 0)
                {
                    httpHeaders[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
                }
            }
        }

        private void handlePOSTRequest()
        {
            string contentLength;
            int length = httpHeaders.TryGetValue("Content-Length", out contentLength) ? int.Parse(contentLength) : 0;
            byte[] body = new byte[length];
            int read = 0;
            while (read < length)
            {
                int count = stream.Read(body, read, length - read);
                if (count == 0)
                {
                    break;
                }
                read += count;
            }
            srv.handlePostRequest(this, new StreamReader(new MemoryStream(body, 0, read), Encoding.UTF8));
        }

        public void writeSuccess()
        {
            writeSuccess("text/html", "");
        }

        public void writeSuccess(string content_type, string data)
        {
            writeReturn("success", content_type, data);
        }

        public void writeReturn(string status, string content_type, string data)
        {
            writeAnswer("Content-Type: " + content_type + "\r\n", "{\"status\":\"" + status + "\"" + data + "}");
        }

        /// <summary>
        /// Answers a browser's CORS preflight with the methods served and the headers it asks for.
        /// </summary>
        public void writeOptionsSuccess()
        {
            string headers = "Access-Control-Allow-Methods: GET, POST, OPTIONS\r\n";
            string requested;
            if (httpHeaders.TryGetValue("Access-Control-Request-Headers", out requested))
            {
                headers += "Access-Control-Allow-Headers: " + requested + "\r\n";
            }
            if (httpHeaders.TryGetValue("Access-Control-Request-Private-Network", out requested))
            {
                headers += "Access-Control-Allow-Private-Network: " + requested + "\r\n";
            }
            writeAnswer(headers, "");
        }

        private void writeAnswer(string headers, string body)
        {
            byte[] content = Encoding.UTF8.GetBytes(body);
            string head = "HTTP/1.0 200 OK\r\n" + headers + "Access-Control-Allow-Origin: *\r\n";
            if (!String.IsNullOrEmpty(Setting.Preference.OriginTrialToken))
            {
                head += "Origin-Trial: " + Setting.Preference.OriginTrialToken + "\r\n";
            }
            head += "Content-Length: " + content.Length + "\r\nConnection: close\r\n\r\n";
            byte[] header = Encoding.ASCII.GetBytes(head);
            stream.Write(header, 0, header.Length);
            stream.Write(content, 0, content.Length);
            stream.Flush();
        }
    }
}
