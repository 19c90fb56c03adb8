// Stand-in for the DUDE fiscal-printer COM driver (dude.CFD_DUDE), which can't be had here.
// It keeps the transport settings, "opens" a connection when they are usable and runs DS scripts
// row by row, raising the driver's events for every row; a row whose command isn't a number
// raises OnError and stops the script.
using System;

namespace dude
{
    public delegate void OnErrorHandler(int error_Code, ref string error_Message);
    public delegate void OnScriptRowExecuteHandler(int row_Index, int error_Code, ref string input_Value, ref string output_Value);
    public delegate void OnCommandHandler(ref string Command, ref string DateAndTime, ref string repeat_Value,
        ref string hex_Header, ref string hex_Data, ref string hex_Footer, ref string human_Data);

    public class CFD_DUDE
    {
        private TTransportProtocol transport;
        private int comPort;
        private int baudRate;
        private string ipAddress;
        private ushort ipPort;

        public event OnErrorHandler OnError;
        public event OnScriptRowExecuteHandler OnScriptRowExecute;
        public event OnCommandHandler OnSendCommand;
        public event OnCommandHandler OnReceiveAnswer;

        public bool connected_ToDevice { get; private set; }
        public int lastError_Code { get; private set; }
        public string lastError_Message { get; private set; } = "";

        public int set_TransportType(TTransportProtocol protocol)
        {
            transport = protocol;
            return SetError(0, "");
        }

        public int set_RS232(int port, int baud)
        {
            comPort = port;
            baudRate = baud;
            return SetError(0, "");
        }

        public int set_TCPIP(string address, ushort port)
        {
            ipAddress = address;
            ipPort = port;
            return SetError(0, "");
        }

        public int open_Connection()
        {
            if (transport == TTransportProtocol.ctc_RS232 && (comPort <= 0 || baudRate <= 0))
                return SetError(1, $"Port serial invalid: COM{comPort}, {baudRate}");
            if (transport == TTransportProtocol.ctc_TCPIP && (!System.Net.IPAddress.TryParse(ipAddress ?? "", out _) || ipPort == 0))
                return SetError(2, $"Adresa TCP/IP invalida: {ipAddress}:{ipPort}");
            connected_ToDevice = true;
            return SetError(0, "");
        }

        public int close_Connection()
        {
            connected_ToDevice = false;
            return SetError(0, "");
        }

        public int execute_Script_V1(TScriptType type, string script)
        {
            if (!connected_ToDevice)
                return RaiseError(3, "Nu exista conexiune cu casa de marcat");
            string[] rows = script.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            for (int i = 0; i < rows.Length; i++)
            {
                string row = rows[i];
                string command = row.Split(',')[0].Trim();
                if (!int.TryParse(command, out int number))
                    return RaiseError(4, $"Comanda necunoscuta pe randul {i + 1}: {row}");
                string parameters = row.Contains(",") ? row.Substring(row.IndexOf(',') + 1) : "";
                string time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                string repeat = "0", empty = "", request = row;
                // the answer holds the command number, error code 0 and the row's parameters
                string answer = $"{number};0;{parameters}";
                string cmd = row;
                OnSendCommand?.Invoke(ref cmd, ref time, ref repeat, ref empty, ref empty, ref empty, ref request);
                OnScriptRowExecute?.Invoke(i, 0, ref request, ref answer);
                cmd = row;
                OnReceiveAnswer?.Invoke(ref cmd, ref time, ref repeat, ref empty, ref empty, ref empty, ref answer);
            }
            return SetError(0, "");
        }

        private int RaiseError(int code, string message)
        {
            SetError(code, message);
            OnError?.Invoke(code, ref message);
            return code;
        }

        private int SetError(int code, string message)
        {
            lastError_Code = code;
            lastError_Message = message;
            return code;
        }
    }
}
