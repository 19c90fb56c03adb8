/*
 * Wraps a COM-based fiscal device server (CFD_DUDE), configures it from application settings and
 * runs command scripts on it. StartComServer must run first to create the server and hook its
 * events; OpenConnection then picks RS232 or TCP/IP and opens the device link, and ExecuteScript
 * sends a script. Before a script, InitCommand resets the command state; the receive-answer event
 * then fills it in. EndComServer closes the link and releases the COM object. Server call results
 * pass through the shared errorCode field into LastErrorCode and LastErrorMessage, while errors
 * reported by events go to the Command* properties.
 */
using dude;
using System;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;

namespace evleVex
{
    class TicketDude
    {
        /// <summary>
        /// Null until StartComServer runs and again after StopCOMServer; most public methods call
        /// into it without a null check.
        /// </summary>
        private CFD_DUDE server;
        /// <summary>
        /// Re-entry guard for ExecuteScript, so a second call made while a script is still running
        /// is logged and ignored.
        /// </summary>
        private bool inCommand = false;
        private TDudeLanguage language;
        private bool isComServerStarted;
        private bool isDeviceConnected;
        private bool isLanConnected;
        private int comPort;
        private int baundRate;
        private int ipPort;
        private string ipAddress;
        /// <summary>
        /// Return code of the most recent server call; SetError and the finally block in
        /// OpenConnection turn it into lastErrorCode and lastErrorMessage.
        /// </summary>
        private int errorCode;
        private int lastErrorCode;
        private string lastErrorMessage;
        private string commandErrorMessage = "";
        private string firstCommand;
        private string lastCommand;
        private string commandAnswer;
        /// <summary>
        /// 0 after InitCommand and 1 once an answer arrives for the script's last command line.
        /// </summary>
        private int commandStatus;
        private int commandErrorCode;
        private string commandCurrent;

        /// <summary>
        /// When TicketDudeType matches neither case, this keeps the enum default RS232, so the COM
        /// port settings are used.
        /// </summary>
        private TransportProtocol transportProtocol;

        public TicketDude()
        {
            comPort = Setting.Preference.TicketComPort;
            baundRate = Setting.Preference.TicketBaundRate;
            ipPort = Setting.Preference.TicketIPPort;
            ipAddress = Setting.Preference.TicketIP;
            switch (Setting.Preference.TicketDudeType)
            {
                case "DUDE-RS232":
                    transportProtocol = TransportProtocol.RS232;
                    break;
                case "DUDE-TCPIP":
                    transportProtocol = TransportProtocol.TCPIP;
                    break;
                default:
                    break;
            }
        }

        public int LastErrorCode
        {
            get { return lastErrorCode; }
        }
        public string LastErrorMessage
        {
            get { return lastErrorMessage; }
        }

        public string CommandAnswer { get { return commandAnswer; } }
        public string CommandCurrent { get { return commandCurrent; } }
        public int CommandStatus { get { return commandStatus; } }
        public int CommandErrorCode { get { return commandErrorCode; } }
        public string CommandErrorMessage { get { return commandErrorMessage; } }
        public bool IsComServer_Started
        {
            get { return isComServerStarted; }
        }
        public bool IsLanConnected
        {
            get { return isLanConnected; }
        }
        public bool IsDeviceConnected
        {
            get { return isDeviceConnected; }
        }

        /// <summary>
        /// Receives errors raised by the server during a script and stores them in the command
        /// error fields, not in lastErrorCode; a null message is stored as an empty string.
        /// </summary>
        private void Serv_OnError(int error_Code, ref string error_Message)
        {
            var errorMsg = error_Message ?? "";
            commandErrorCode = error_Code;
            commandErrorMessage = errorMsg;
            Setting.Log($"ErrCode[{error_Code}]: {errorMsg}");
        }


        /// <summary>
        /// Logs only script rows that finished with a non-zero code, together with that row's input
        /// value.
        /// </summary>
        private void Serv_OnScriptRowExecute(int row_Index, int error_Code, ref string input_Value, ref string output_Value)
        {
            if (error_Code != 0)
            {
                Setting.Log($"ErrCode[{error_Code}]: {input_Value}");
            }
        }
        /// <summary>
        /// Logs each outgoing request as date, repeat value, command and human-readable data. The
        /// finally block makes sure a line is logged even when building the text throws.
        /// </summary>
        private void Serv_OnSendCommand(ref string Command,
            ref string DateAndTime,
            ref string repeat_Value,
            ref string hex_Header,
            ref string hex_Data,
            ref string hex_Footer,
            ref string human_Data)
        {
            var cmd = Command ?? "";
            var dateString = DateAndTime ?? "";
            var repeatValue = repeat_Value ?? "";
            var humanData = human_Data ?? "";
            var log = "[Request]:";
            try
            {
                log += $"[{dateString}];[{repeatValue}];[Command = {cmd}]\t{humanData}";
            }
            catch (Exception ex)
            {

                log += $"[Error]:{ex.Message}";
            }
            finally
            {
                Setting.Log(log);
            }
        }
        private void Serv_OnReceiveAnswer(ref string Command,
              ref string DateAndTime,
              ref string repeat_Value,
              ref string hex_Header,
              ref string hex_Data,
              ref string hex_Footer,
              ref string human_Data)
        {
            var cmd = Command ?? "";
            var dateString = DateAndTime ?? "";
            var repeatValue = repeat_Value ?? "";
            var humanData = human_Data ?? "";
            var log = "[Answer ]:";
            try
            {
                // Records every answered command, whether or not it belongs to the expected last
                // line.
                commandCurrent = cmd;
                // Only the answer whose command equals the last script line set in InitCommand
                // marks the command complete and keeps its text; answers to earlier lines are just
                // logged.
                if (cmd == lastCommand)
                {
                    commandStatus = 1;
                    commandAnswer = humanData;
                }
                log += $"[{dateString}];[{repeatValue}];[Command = {cmd}]\t{humanData}";
            }
            catch (Exception ex)
            {

                log += $"[Error]:{ex.Message}";
            }
            finally
            {

                Setting.Log(log);
            }
        }
        public void StartComServer()
        {
            try
            {
                // Creating the COM object can throw, for example when it is not registered; the
                // catch then marks the server as not started and sets LastErrorCode to -1.
                server = new CFD_DUDE();
                server.OnError += Serv_OnError;
                server.OnScriptRowExecute += Serv_OnScriptRowExecute;
                server.OnSendCommand += Serv_OnSendCommand;
                server.OnReceiveAnswer += Serv_OnReceiveAnswer;
                isComServerStarted = true;
                lastErrorCode = 0;
                lastErrorMessage = "";
            }
            catch (Exception ex)
            {
                isComServerStarted = false;
                lastErrorCode = -1;
                lastErrorMessage = ex.Message;
            }
        }

        private int StopCOMServer()
        {
            try
            {
                // The connection is closed only if one is open; otherwise errorCode is set to 0 so
                // that SetError clears the stored error.
                if (server.connected_ToDevice)
                {
                    errorCode = server.close_Connection();
                    return errorCode;
                }
                errorCode = 0;
                return 0;
            }
            catch (Exception ex)
            {
                // Callers get a plain Exception that carries only the original message.
                throw new Exception(ex.Message);
            }
            finally
            {
                SetError();
                // ReleaseComObject is called until the reference count reaches zero.
                // FinalReleaseComObject, the forced collection and the wait for finalizers then
                // make the COM object go away now instead of at some later collection.
                while (Marshal.ReleaseComObject(server) > 0) { }
                while (Marshal.FinalReleaseComObject(server) > 0) { }
                server = null; GC.Collect();
                GC.WaitForPendingFinalizers();
                server = null;
            }
        }

        public void EndComServer()
        {
            try
            {
                // The device flag is reset only when closing returned 0; the server is released
                // either way, so it no longer counts as started.
                if (StopCOMServer() == 0)
                {
                    isDeviceConnected = false;
                }
                isComServerStarted = false;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }
        /// <summary>
        /// Copies the server's error code and message when errorCode is non-zero and clears both
        /// when it is zero. It reads server, so it must run while the COM object still exists.
        /// </summary>
        public void SetError()
        {
            lastErrorCode = errorCode == 0 ? 0 : server.lastError_Code;
            lastErrorMessage = errorCode == 0 ? "" : server.lastError_Message;
        }
        public void OpenConnection()
        {
            if (!isComServerStarted)
            {
                return;
            }

            // An open link is closed before it is reconfigured; if closing fails, the error is
            // recorded and the method stops without reopening.
            if (server.connected_ToDevice)
            {
                errorCode = server.close_Connection();
                if (errorCode != 0)
                {
                    SetError();
                    return;
                }
            }

            try
            {
                switch (transportProtocol)
                {
                    case TransportProtocol.RS232:
                        errorCode = server.set_TransportType(TTransportProtocol.ctc_RS232);
                        // Each early return still runs the finally block, which copies the failing
                        // code and the server message into the last-error fields.
                        if (errorCode != 0) { return; }
                        errorCode = server.set_RS232(comPort, baundRate);
                        if (errorCode != 0) { return; }
                        break;
                    case TransportProtocol.TCPIP:
                        errorCode = server.set_TransportType(TTransportProtocol.ctc_TCPIP);
                        if (errorCode != 0) { return; }
                        // The port is cast to ushort without a check, so a setting of 70000
                        // becomes 70000 − 65536 = 4464.
                        errorCode = server.set_TCPIP(ipAddress, (ushort)ipPort);
                        if (errorCode != 0) { return; }
                        break;
                    default:
                        break;
                }
                errorCode = server.open_Connection();
                if (errorCode != 0)
                {
                    return;
                }

                // Set only after open_Connection returns 0, so a failed attempt leaves the flag
                // unchanged.
                isDeviceConnected = true;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            finally
            {
                if (errorCode != 0)
                {
                    this.lastErrorCode = errorCode;
                    this.lastErrorMessage = server.lastError_Message;
                }
            }
        }

        public void CloseConnection()
        {
            errorCode = server.close_Connection();
            if (errorCode != 0)
            {
                this.lastErrorCode = errorCode;
                this.lastErrorMessage = server.lastError_Message;
            }

            // The flag is cleared even when closing reports an error.
            isDeviceConnected = false;
        }

        public void InitCommand(string cmd_Script)
        {
            // Splitting always gives at least one element, so an empty script gives empty strings
            // for both commands; a null script throws.
            firstCommand = cmd_Script.Split(',')[0];
            // Takes the whole text after the last newline. A script that ends with a newline
            // therefore yields an empty lastCommand, and no answer will match it.
            lastCommand = cmd_Script.Split('\n').Reverse().Take(1).ToArray()[0];
            commandAnswer = "";
            commandErrorCode = 0;
            commandErrorMessage = "";
            commandStatus = 0;
        }

        public void ExecuteScript(string cmd_Script)
        {
            Setting.Log("Execute script:");
            Setting.Log(cmd_Script);
            if (inCommand)
            {
                Setting.Log("incommand=" + inCommand);
                return;
            }
            inCommand = true;
            try
            {
                // The result goes into errorCode but not into the last-error fields. Command
                // outcomes arrive through the event handlers while the call runs.
                errorCode = server.execute_Script_V1(TScriptType.DS, cmd_Script);
            }
            finally
            {
                // Cleared in finally so that an exception from the server does not leave the guard
                // set and block every later script.
                inCommand = false;
            }
        }

        private enum TransportProtocol
        {
            RS232,
            TCPIP
        }
    }
}
