using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace evleVex
{
    /// <summary>
    /// Listens on Setting.Preference.Port and serves each connection on its own background thread
    /// through an HttpProcessor, which hands the request to the handlers below.
    /// </summary>
    public abstract class HttpServer
    {
        private TcpListener listener;
        private bool isActive;

        public HttpServer()
        {
        }

        /// <summary>
        /// True when the port cannot be bound because something already listens on it.
        /// </summary>
        public bool PortInUse()
        {
            TcpListener probe = CreateListener();
            try
            {
                probe.Start();
            }
            catch (SocketException)
            {
                return true;
            }
            probe.Stop();
            return false;
        }

        /// <summary>
        /// Blocks until StopListenTcp; a failure to listen is logged and ends the call.
        /// </summary>
        public void ListenOnTcp()
        {
            try
            {
                listener = CreateListener();
                listener.Start();
                isActive = true;
                while (isActive)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    HttpProcessor processor = new HttpProcessor(client, this);
                    Thread thread = new Thread(new ThreadStart(processor.process));
                    thread.IsBackground = true;
                    thread.Start();
                }
            }
            catch (Exception e)
            {
                if (isActive)
                {
                    Setting.Log("ListenOnTcp: " + e.Message);
                }
            }
        }

        public void StopListenTcp()
        {
            isActive = false;
            if (listener != null)
            {
                listener.Stop();
            }
        }

        private TcpListener CreateListener()
        {
            TcpListener tcpListener = new TcpListener(IPAddress.Any, Setting.Preference.Port);
            // Connections closed by the server leave the port in TIME_WAIT; a restart must still bind it.
            tcpListener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            return tcpListener;
        }

        public abstract void handleGETRequest(HttpProcessor p);

        public abstract void handlePostRequest(HttpProcessor p, StreamReader inputData);

        public abstract void handleOPTIONSRequest(HttpProcessor p);
    }
}
