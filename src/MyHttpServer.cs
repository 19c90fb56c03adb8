/*
 * Runs the HTTP handlers of a local device bridge. GET and OPTIONS requests get a plain success
 * reply. POST bodies are parsed into a name/value dictionary by ProcessPost and routed by
 * comparing the URL with links held in Setting.Preference. The ticket link sends ticket text to a
 * file, to a folder polled by an external program, or to a driver object. The print link sends
 * hex-expanded raw data to a printer. The key link programs key cards through serial, socket or
 * native-DLL routes chosen by KeyType, and the scan link returns identity-document fields. Device
 * objects and preferences live on the static Setting class and are shared by all requests, while
 * SerialKeyPort is shared between the key POST route and the DataReceived listener that
 * ListenSerial starts.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Runtime.InteropServices;
using System.Text;
using System.IO.Ports;
using Newtonsoft.Json;
using System.Globalization;
using Pr22;
using RawPrint;

namespace evleVex{
    /// <summary>
    /// Overrides the GET, OPTIONS and POST hooks of HttpServer. The handlers answer through the
    /// HttpProcessor passed in, using writeSuccess, writeOptionsSuccess or writeReturn.
    /// </summary>
    public class MyHttpServer : HttpServer
    {
        // SerialPort
        private SerialPort SerialKeyPort;
        /// <summary>
        /// Holds the first seven bytes that arrive while the DataReceived listener is attached.
        /// KeySerialPort_DataReceived fills it, and keyCardBytesRead says how many slots are used.
        /// </summary>
        private byte[] keyCardRead;
        /// <summary>
        /// Number of bytes stored in keyCardRead, from 0 up to 7. Once it reaches 7, further bytes
        /// are dropped and the dialog is signalled.
        /// </summary>
        private int keyCardBytesRead;
        private string keyCardReadString;

        /// <summary>
        /// Dialog whose DialogResult the serial handler sets to OK once seven bytes have arrived.
        /// Setting DialogResult ends the dialog when it is shown modally.
        /// </summary>
        private KeyMessage keyMessageForm;

        /// <summary>
        /// Creates the port object without opening it. Port settings are applied later by
        /// OpenSerialKeyPort from Setting.Preference, so preference changes take effect on the next
        /// open.
        /// </summary>
        public MyHttpServer()
        {
            SerialKeyPort = new SerialPort();
            // Seven slots, matching the byte count at which the serial handler signals a completed
            // read.
            keyCardRead = new byte[7];
            keyMessageForm = new KeyMessage("ShowDialog");
        }

        /// <summary>
        /// Parses a form-encoded body, so "a=1&amp;b=x+y" gives {a:"1", b:"x y"}. A field needs
        /// both a name and a non-empty value, so "a=" and "=1" add nothing. Only the text between
        /// the first and second '=' is kept, so "a=b=c" yields "b". A repeated name is appended
        /// after a comma, so "k=1&amp;k=2" gives "1,2". An empty body returns an empty dictionary.
        /// </summary>
        public Dictionary<string, string> ProcessPost(string postData)
        {
            Dictionary<string, string> dictionary = new Dictionary<string, string>();

            foreach (string field in postData.Split(new char[1]
            {
                '&'
            }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] nameValue = field.Split(new char[1]
                {
                    '='
                }, StringSplitOptions.RemoveEmptyEntries);
                if (nameValue.Length >= 2)
                {
                    string key = nameValue[0];
                    // Splitting on commas before unescaping means each piece is decoded on its
                    // own. A %2C inside a piece therefore also ends up as a plain comma after the
                    // rejoin below.
                    string[] parts = nameValue[1].Split(new char[1]
                    {
                    ','
                    }, StringSplitOptions.None);
                    foreach (string part in parts)
                    {
                        // '+' becomes a space before unescaping, so a literal plus must arrive as
                        // %2B. UnescapeDataString turns that into '+' only after the replacement
                        // has already run.
                        string value = Uri.UnescapeDataString(part.Replace('+', ' '));
                        // The parts of a value with commas are joined again, so "Total,10" stays whole.
                        dictionary[key] = dictionary.ContainsKey(key) ? dictionary[key] + "," + value : value;
                    }
                }
            }

            return dictionary;
        }

        /// <summary>
        /// Every GET URL gets the same success reply. The URL is only written to the console.
        /// </summary>
        public override void handleGETRequest(HttpProcessor p)
        {
            Console.WriteLine("request: {0}", p.http_url);
            p.writeSuccess();
        }

        /// <summary>
        /// Every OPTIONS request is answered with writeOptionsSuccess, whatever the URL.
        /// </summary>
        public override void handleOPTIONSRequest(HttpProcessor p)
        {
            Console.WriteLine("option request: {0}", p.http_url);
            p.writeOptionsSuccess();
        }

        /// <summary>
        /// Expands 0x escapes in printer command text into single characters. "0x" followed by two
        /// hex digits becomes that code, and "0x" with only one hex digit becomes a one-digit code.
        /// All other text is copied as is. Examples: "A0x1B@" becomes 'A', char 27, '@'. "0x7Z"
        /// becomes char 7 then 'Z'. "0xG" stays as written because no hex digit follows. Two digits
        /// are taken whenever available, so "0x414" gives 'A' then '4'.
        /// </summary>
        private string formatHexValues(string text)
        {
            string result = "";
            int length = text.Length;
            int i = 0;
            while (i < length)
            {
                // Matches only when a hex digit follows "0x". The bounds checks come before each
                // index, so a trailing "0" or "0x" at the end of the text is copied literally
                // instead of reading past the end.
                if (text[i] == '0' && i + 1 < length && text[i] == '0' && text[i + 1] == 'x' && i + 2 < length && ((text[i + 2] >= '0' && text[i + 2] <= '9') || (text[i + 2] >= 'a' && text[i + 2] <= 'f') || (text[i + 2] >= 'A' && text[i + 2] <= 'F')))
                {
                    if (i + 3 < length && ((text[i + 3] >= '0' && text[i + 3] <= '9') || (text[i + 3] >= 'a' && text[i + 3] <= 'f') || (text[i + 3] >= 'A' && text[i + 3] <= 'F')))
                    {
                        try
                        {
                            // Both digits were checked above, so the value is 0 to 255 and maps to
                            // the character with that code. i then skips "0x" and both digits.
                            result += Convert.ToChar(int.Parse(text.Substring(i + 2, 2), NumberStyles.HexNumber)).ToString();
                            i += 4;
                        }
                        catch (Exception innerException)
                        {
                            throw new Exception("Invalid hex notation in the specified printer commands at index: " + i, innerException);
                        }
                        continue;
                    }
                    // Single-digit form, used when the character after the first digit is missing
                    // or not hex. It gives codes 0 to 15 and advances three characters.
                    try
                    {
                        result += Convert.ToChar(int.Parse(text.Substring(i + 2, 1), NumberStyles.HexNumber)).ToString();
                        i += 3;
                    }
                    catch (Exception innerException)
                    {
                        throw new Exception("Invalid hex notation in the specified printer commands at index: " + i, innerException);
                    }
                    continue;
                }
                result += text.Substring(i, 1);
                i++;
            }
            return result;
        }

        /// <summary>
        /// Reopens the key serial port with a DataReceived listener when KeyPortListen is on; with
        /// it off, nothing happens. The port is closed first because OpenSerialKeyPort skips
        /// configuration for an open port, so closing is what makes new preference values apply.
        /// Errors are logged through Setting.Log and the port is left closed; the exception does
        /// not reach the caller.
        /// </summary>
        public void ListenSerial()
        {
            if (Setting.Preference.KeyPortListen)
            {
                try
                {
                    if (SerialKeyPort.IsOpen)
                    {
                        SerialKeyPort.Close();
                    }
                    string openSerialKeyPortResult = OpenSerialKeyPort();
                    if (openSerialKeyPortResult != "")
                    {
                        throw new Exception(openSerialKeyPortResult);
                    }
                }
                catch (Exception ex)
                {
                    Setting.Log("ListenSerial: " + ex.Message);
                    if (SerialKeyPort.IsOpen)
                    {
                        SerialKeyPort.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Runs when the port reports incoming data; SerialPort raises this event on a secondary
        /// thread, not the UI thread. It reads what is buffered and stores bytes only until seven
        /// have been collected. For example, a burst of ten bytes after a fresh start stores the
        /// first seven and drops three.
        /// </summary>
        private void KeySerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // BytesToRead is sampled once. Bytes arriving after this point wait for the next
            // event.
            int bytesToRead = SerialKeyPort.BytesToRead;
            byte[] received = new byte[bytesToRead];
            // Returns without touching the count when the read delivers nothing.
            if (SerialKeyPort.Read(received, 0, bytesToRead) == 0)
            {
                return;
            }

            // Each byte past the seventh slot is ignored, so the count stops at 7 and does not
            // wrap.
            for (int i = 0; i < bytesToRead; i++)
            {
                if (keyCardBytesRead < 7)
                {
                    keyCardRead[keyCardBytesRead] = received[i];
                    keyCardBytesRead++;
                }
            }

            // Setting DialogResult on a form shown with ShowDialog ends its modal loop. This hands
            // control back to the code that opened keyMessageForm.
            if (keyCardBytesRead >= 7)
            {
                keyMessageForm.DialogResult = DialogResult.OK;
            }
        }

        /// <summary>
        /// Configures and opens SerialKeyPort from Setting.Preference when it is closed, and
        /// reports the outcome as a string. The string is empty on success or when the port was
        /// already open; otherwise it is the exception message. Callers test for the empty string
        /// instead of catching. ListenSerial and the key POST route each turn a non-empty result
        /// into an exception of their own.
        /// </summary>
        private string OpenSerialKeyPort()
        {
            string result = "";
            try
            {
                // An open port keeps its old settings. New preference values apply only after a
                // close, as ListenSerial does before calling here.
                if (!SerialKeyPort.IsOpen)
                {
                    SerialKeyPort.PortName = Setting.Preference.KeyPortName;
                    SerialKeyPort.BaudRate = Setting.Preference.KeyBaudRate;
                    SerialKeyPort.DataBits = Setting.Preference.KeyDataBits;
                    SerialKeyPort.Parity = Setting.Preference.KeyParity;
                    SerialKeyPort.StopBits = Setting.Preference.KeyStopBits;
                    SerialKeyPort.Handshake = Setting.Preference.KeyHandshake;
                    // Latin-1, as on the socket, so the separator 179 goes out as one byte.
                    SerialKeyPort.Encoding = Encoding.GetEncoding("iso-8859-1");
                    // Read calls in the key POST route wait up to 10000 ms for data, then throw
                    // TimeoutException.
                    SerialKeyPort.ReadTimeout = 10000;

                    if (Setting.Preference.KeyPortListen)
                    {
                        // Removing before adding keeps the handler attached only once, even when
                        // this method runs again after a close.
                        SerialKeyPort.DataReceived -= KeySerialPort_DataReceived;
                        SerialKeyPort.DataReceived += KeySerialPort_DataReceived;
                    }
                    SerialKeyPort.Open();
                }
            }
            catch (Exception ex)
            {
                result = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Closing stops DataReceived events. The subscription is kept, and it is not doubled on
        /// reopen because OpenSerialKeyPort removes it before adding.
        /// </summary>
        public void StopListenSerial()
        {
            if (SerialKeyPort.IsOpen)
            {
                SerialKeyPort.Close();
            }
        }

        /// <summary>
        /// Reads the whole body into a dictionary with ProcessPost, then dispatches by exact string
        /// match of p.http_url. The URL is tested against TicketLink, PostPrintLink, PostKeyLink
        /// and PostScanLink in that order, so if two of these hold the same URL, the earlier branch
        /// wins. Inside a branch, a preference such as TicketType or KeyType selects the device
        /// route. Inner catch blocks rethrow a new Exception carrying only the message, and the
        /// outer catch logs it and rethrows again with the full ToString text.
        /// </summary>
        public override void handlePostRequest(HttpProcessor p, StreamReader inputData)
        {
            try
            {
                Console.WriteLine("POST request: {0}", p.http_url);
                Dictionary<string, string> dictionary = ProcessPost(inputData.ReadToEnd());
                if (p.http_url == Setting.Preference.TicketLink)
                {
                    if (dictionary.ContainsKey(Setting.Preference.TicketPost))
                    {
                        // "||" in the posted text marks a line break and becomes CRLF, so "a||b"
                        // becomes two lines.
                        String tiketText = dictionary[Setting.Preference.TicketPost].Replace("||", "\r\n");
                        switch (Setting.Preference.TicketType)
                        {
                            case "Fisier":
                                try
                                {
                                    // A StreamWriter built from a path alone overwrites the file,
                                    // so each ticket replaces the previous one. WriteLine also
                                    // adds a final CRLF. Success is written only after the file
                                    // has closed.
                                    StreamWriter sw = new StreamWriter(Setting.Preference.TicketFilePath);
                                    sw.WriteLine(dictionary[Setting.Preference.TicketPost].Replace("||", "\r\n"));
                                    sw.Close();
                                    p.writeSuccess();
                                }
                                catch (Exception e)
                                {
                                    throw new Exception(e.Message);
                                }
                                break;
                            case "FiscalNet":
                                try
                                {
                                    // The external program is detected by a case-insensitive
                                    // process-name prefix. If none is running, the ticket is
                                    // refused before any file is written.
                                    var fiscalNetProcesses = (from process in Process.GetProcesses() where process.ProcessName.ToLower().StartsWith("fiscalnet") select process).ToArray();
                                    if (fiscalNetProcesses.Length == 0)
                                    {
                                        throw new Exception("FiscalNet nu e pornit");
                                    }

                                    // docId must be present. A missing key throws
                                    // KeyNotFoundException, which the catch below turns into a
                                    // plain Exception.
                                    string ticketId = dictionary["docId"];
                                    // Rejecting characters that are invalid in file names keeps
                                    // the id from adding path separators. The request and answer
                                    // files therefore stay inside the two subfolders.
                                    if (ticketId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                                    {
                                        throw new Exception("Datele trimise pentru printare bon nu sunt corecte!");
                                    }
                                    // Request and answer share the name bon_<docId>.txt in the
                                    // Bonuri and Raspuns subfolders. With docId "42", the code
                                    // writes Bonuri\bon_42.txt and waits for Raspuns\bon_42.txt.
                                    string fileName = Setting.Preference.TicketFolderPath + "\\Bonuri\\bon_" + ticketId + ".txt";
                                    string answerFileName = Setting.Preference.TicketFolderPath + "\\Raspuns\\bon_" + ticketId + ".txt";

                                    Setting.Log("Tiket File Path: " + fileName);

                                    if (File.Exists(fileName))
                                    {
                                        File.Delete(fileName);
                                    }
                                    using (StreamWriter sw = new StreamWriter(fileName))
                                    {
                                        sw.WriteLine(dictionary[Setting.Preference.TicketPost].Replace("||", "\r\n"));
                                    }

                                    Setting.Log("File was wroten!");

                                    Setting.Log("Answer Tiket File Path: " + answerFileName);

                                    int i = 0;
                                    string ticketStatus = "";
                                    string ticketNumber = "";
                                    string errorNumber = "";
                                    string errorMessage = "";
                                    // Polls for the answer about once a second, for up to 60
                                    // rounds. A found answer sets i to 101, which both ends the
                                    // loop and marks success. Running out leaves i at 60, which is
                                    // reported as TicketStatus -1.
                                    while (i < 60)
                                    {
                                        i++;
                                        // In round 2, about one second after writing, the request
                                        // file must already be gone. If it still exists, it is
                                        // deleted and the request fails, so a file nobody picked
                                        // up is caught after roughly a second instead of the full
                                        // minute.
                                        if (i == 2)
                                        {
                                            if (File.Exists(fileName))
                                            {
                                                File.Delete(fileName);
                                                throw new Exception("FiscalNet nu e configurat");
                                            }
                                        }
                                        Thread.Sleep(1000);
                                        // Each round sleeps before checking, so the first check
                                        // comes after one second and the last after about sixty.
                                        if (File.Exists(answerFileName))
                                        {
                                            Setting.Log("The file was found (" + i + ")!");
                                            using (StreamReader sr = new StreamReader(answerFileName))
                                            {
                                                // The answer is read as key=value lines: first
                                                // BONOK, then NRBON on success, or ERRCODE and
                                                // ERRINFO otherwise. "BONOK=1" becomes "1". "NRBON =
                                                // 17" becomes "17" once the key, the '=' and the
                                                // spaces are removed.
                                                ticketStatus = sr.ReadLine().Replace("BONOK", "").Replace("=", "").Trim();
                                                if (ticketStatus == "1")
                                                {
                                                    ticketNumber = sr.ReadLine().Replace("NRBON", "").Replace("=", "").Trim();
                                                    Setting.Log("Ticket Number: " + ticketNumber);
                                                }
                                                else
                                                {
                                                    errorNumber = sr.ReadLine().Replace("ERRCODE", "").Replace("=", "").Trim();
                                                    errorMessage = sr.ReadLine().Replace("ERRINFO", "").Replace("=", "").Trim();
                                                    Setting.Log("Error Number: " + errorNumber);
                                                    Setting.Log("Error Message: " + errorMessage);
                                                }
                                            }
                                            i = 101;
                                        }
                                    }

                                    // The reply is a JSON fragment that starts with a comma, like
                                    // the other payloads built in this method.
                                    string dataJSON = ",\"TicketID\":\"" + ticketId + "\"";
                                    if (i == 101)
                                    {
                                        dataJSON += ",\"TicketStatus\":\"" + ticketStatus + "\"";
                                        dataJSON += ",\"TicketNumber\":\"" + ticketNumber + "\"";
                                        // Error fields are added only for status "0". Any other
                                        // status except "1" reports just the status and an empty
                                        // TicketNumber.
                                        if (ticketStatus == "0")
                                        {
                                            dataJSON += ",\"ErrorNumber\":\"" + errorNumber + "\"";
                                            // JsonConvert.ToString supplies its own quotes and
                                            // escaping, so the message may contain quotes or line
                                            // breaks. The other fields are placed between literal
                                            // quotes as read.
                                            dataJSON += ",\"ErrorMessage\":" + JsonConvert.ToString(errorMessage);
                                        }
                                        p.writeSuccess("text/html", dataJSON);
                                    }
                                    else
                                    {
                                        // A timeout still returns an HTTP success. The caller
                                        // tells it apart by TicketStatus -1.
                                        dataJSON += ",\"TicketStatus\":\"-1\"";
                                        p.writeSuccess("text/html", dataJSON);
                                    }
                                }
                                catch (Exception e)
                                {
                                    throw new Exception(e.Message);
                                }
                                break;
                            case "DUDE":
                                try
                                {
                                    string answer = "";

                                    // The placeholder (nr_amef) in the ticket script is replaced
                                    // with the configured TicketNrAmef value before the script is
                                    // sent.
                                    tiketText = tiketText.Replace("(nr_amef)", Setting.Preference.TicketNrAmef);
                                    
                                    // The driver object on Setting is shared across requests. Its
                                    // CommandStatus, CommandErrorCode and LastErrorCode after
                                    // these two calls decide the rest of this branch.
                                    Setting.TicketDude.InitCommand(tiketText);
                                    Setting.TicketDude.ExecuteScript(tiketText);
                                    
                                    Stopwatch sw = new Stopwatch();
                                    sw.Start();
                                    // Busy-waits without sleeping until the command reports a
                                    // status other than 0, reports an error code, or 5 seconds
                                    // pass. When the loop body sees CommandStatus 1, it builds the
                                    // answer fragment from CommandAnswer. If 5 seconds pass with
                                    // status 0 and no error, answer stays empty, and the branch
                                    // still succeeds when no error code is set.
                                    do
                                    {
                                        if (Setting.TicketDude.CommandStatus == 1)
                                        {
                                            answer = ",\"CommandAnswer\":\"" + Setting.TicketDude.CommandAnswer + "\"";
                                        }
                                    }
                                    while (Setting.TicketDude.CommandStatus == 0
                                            && Setting.TicketDude.CommandErrorCode == 0
                                            && sw.Elapsed < TimeSpan.FromSeconds(5));
                                    sw.Stop();

                                    // The command error is captured before the follow-up script
                                    // runs. What is reported therefore comes from the ticket
                                    // command, not from that script.
                                    int errorCode = Setting.TicketDude.CommandErrorCode;
                                    string errorMessage = Setting.TicketDude.CommandErrorMessage;

                                    // After a command error, a further fixed script is executed on
                                    // the driver before the error is reported.
                                    if (Setting.TicketDude.CommandErrorCode != 0)
                                    {
                                        Setting.TicketDude.ExecuteScript("60");
                                    }
                                    // Success needs both LastErrorCode and CommandErrorCode at 0,
                                    // both read after any follow-up script.
                                    if (Setting.TicketDude.LastErrorCode == 0 && Setting.TicketDude.CommandErrorCode == 0)
                                    {
                                        p.writeSuccess("text/html", answer);
                                    }
                                    else
                                    {
                                        // A driver error with no command error is reported as
                                        // LastErrorCode:LastErrorMessage. Otherwise the captured
                                        // command error is used, in the form code:message.
                                        if (Setting.TicketDude.LastErrorCode != 0 && errorCode == 0)
                                        {
                                            Setting.Log("Error[" + Setting.TicketDude.LastErrorCode + "]:" + Setting.TicketDude.LastErrorMessage);
                                            throw new Exception(Setting.TicketDude.LastErrorCode + ":" + Setting.TicketDude.LastErrorMessage);
                                        }
                                        else
                                        {
                                            Setting.Log("Error[" + errorCode + "]:" + errorMessage);
                                            throw new Exception(errorCode + ":" + errorMessage);
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    throw new Exception(e.Message);
                                }
                                break;
                            default:
                                // Any other TicketType refuses the request with the same message
                                // as a missing ticket field.
                                throw new Exception("Datele trimise pentru printare bon nu sunt corecte!");
                        }
                    }
                    else
                    {
                        throw new Exception("Datele trimise pentru printare bon nu sunt corecte!");
                    }
                }
                else if (p.http_url == Setting.Preference.PostPrintLink)
                {
                    // Both the text field named by PrintPostText and the field named by PrintPost
                    // must be present. The PrintPost value is passed as the printer argument of
                    // PrintRawFile.
                    if (dictionary.ContainsKey(Setting.Preference.PrintPostText) && dictionary.ContainsKey(Setting.Preference.PrintPost))
                    {
                        // DateTime.Now.Ticks gives each request its own file name in the temp
                        // folder, of the form evvarex_<ticks>.txt.
                        string tempFile = Path.GetTempPath() + "evvarex_" + string.Format("{0}.txt", DateTime.Now.Ticks);
                        try
                        {
                            // File.WriteAllText without an encoding writes UTF-8 without a BOM.
                            // Codes 0 to 127 from formatHexValues therefore take one byte each,
                            // while codes 0x80 to 0xFF take two bytes each.
                            File.WriteAllText(tempFile, formatHexValues(dictionary[Setting.Preference.PrintPostText]));
                            
                            IPrinter printer = new Printer();
                            // RawPrint sends the temp file as raw data to the printer named in the
                            // request.
                            printer.PrintRawFile(dictionary[Setting.Preference.PrintPost], tempFile, false);
                            p.writeSuccess();
                        }
                        catch (Exception e)
                        {
                            throw new Exception(e.Message);
                        }
                        finally
                        {
                            // The temp file is deleted whether printing succeeded or failed.
                            File.Delete(tempFile);
                        }
                    }
                    else
                    {
                        throw new Exception("Datele trimise pentru printare nu sunt corecte!");
                    }
                }
                else if (p.http_url == Setting.Preference.PostKeyLink)
                {
                    // KeyType picks how the message in the PostKeyMessage field is carried out.
                    // The branches answer with writeSuccess or writeReturn, or throw.
                    switch (Setting.Preference.KeyType)
                    {
                        case "Salto":
                            if (dictionary.ContainsKey(Setting.Preference.PostKeyMessage))
                            {
                                try
                                {
                                    string ENQ = System.Convert.ToChar(5).ToString();
                                    string separator = System.Convert.ToChar(179).ToString();
                                    var keyCommand = dictionary[Setting.Preference.PostKeyMessage].Split('#');
                                    // Builds the frame from the '#'-separated message: STX (2),
                                    // the separator, the fields joined by the separator, the
                                    // separator, ETX (3) and CR (13). For example, "A#B" becomes
                                    // STX, 179, 'A', 179, 'B', 179, ETX, CR. ENQ (5) is sent alone
                                    // before the frame.
                                    string frame = System.Convert.ToChar(2).ToString() + separator;
                                    frame += string.Join(separator, keyCommand);
                                    frame += separator + System.Convert.ToChar(3).ToString() + System.Convert.ToChar(13).ToString();

                                    // Serial is tried first. KeyCommunicationSocket is consulted
                                    // only when the serial flag is off.
                                    if (Setting.Preference.KeyCommunicationSerial)
                                    {
                                        // An already open port is reused as is. When KeyPortListen
                                        // is on, the DataReceived listener stays attached during
                                        // this exchange.
                                        string openSerialKeyPortResult = OpenSerialKeyPort();
                                        if (openSerialKeyPortResult == "")
                                        {
                                            // The exchange writes ENQ, reads one reply, writes the
                                            // frame, then reads two replies. Replies go into the
                                            // same 1024-byte buffer and are not inspected. Each
                                            // Read waits up to ReadTimeout (10 s) and throws
                                            // TimeoutException if nothing arrives.
                                            byte[] buffer = new byte[1024];
                                            SerialKeyPort.Write(ENQ);
                                            SerialKeyPort.Read(buffer, 0, buffer.Length);
                                            SerialKeyPort.Write(frame);
                                            SerialKeyPort.Read(buffer, 0, buffer.Length);
                                            SerialKeyPort.Read(buffer, 0, buffer.Length);
                                        }
                                        else
                                        {
                                            throw new Exception(openSerialKeyPortResult);
                                        }
                                    }
                                    else if (Setting.Preference.KeyCommunicationSocket)
                                    {
                                        // PostKeyIp must be a literal IP address and PostKeyPort a
                                        // decimal number; IPAddress.Parse and int.Parse throw on
                                        // anything else.
                                        IPEndPoint remoteEP = new IPEndPoint(IPAddress.Parse(Setting.Preference.PostKeyIp), int.Parse(Setting.Preference.PostKeyPort));
                                        Socket server = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                                        // Receive calls below give up after 10 seconds with a
                                        // SocketException.
                                        server.ReceiveTimeout = 10000;
                                        try
                                        {
                                            server.Connect(remoteEP);
                                        }
                                        catch (SocketException e)
                                        {
                                            server.Close();
                                            throw new Exception(e.Message);
                                        }
                                        try
                                        {
                                            // Mirrors the serial exchange: ENQ, one reply, the
                                            // frame, then two replies, all read into one 1024-byte
                                            // buffer that is not inspected.
                                            byte[] msg;
                                            byte[] buffer = new byte[1024];
                                            Encoding encoding = Encoding.GetEncoding("iso-8859-1");
                                            msg = encoding.GetBytes(ENQ);
                                            server.Send(msg);
                                            server.Receive(buffer);
                                            msg = encoding.GetBytes(frame);
                                            server.Send(msg);
                                            server.Receive(buffer);
                                            server.Receive(buffer);
                                        }
                                        catch (SocketException e)
                                        {
                                            server.Close();
                                            throw new Exception(e.Message);
                                        }
                                        finally
                                        {
                                            // The socket is closed on every path out of the
                                            // exchange.
                                            server.Close();
                                        }
                                    }
                                    else
                                    {
                                        throw new Exception("Tipul de conexiune nu a fost setat!");
                                    }
                                    p.writeSuccess();
                                }
                                catch (Exception e)
                                {
                                    throw new Exception(e.Message);
                                }
                            }
                            else
                            {
                                throw new Exception("Parametrul POST pentru mesajul de cheie de camera nu a fost gasit!");
                            }
                            break;
                        case "Resel":
                            // This route needs the serial flag and the message field. It drives a
                            // card reader through the native functions declared at the end of the
                            // class. This code treats only a positive return from them as failure.
                            if (!Setting.Preference.KeyCommunicationSerial)
                            {
                                throw new Exception("Portul serial nu este configurat");
                            }
                            else if (!dictionary.ContainsKey(Setting.Preference.PostKeyMessage))
                            {
                                throw new Exception("Parametrul POST pentru mesajul de cheie de camera nu a fost gasit!");
                            }

                            Setting.Log("Start");

                            int port_ = -1;
                            int intReturn = 0;
                            UInt32 CardUID = 0;
                            
                            Byte KeyBuf = 0;
                            Byte[] KeyValue = new Byte[] { 255, 255, 255, 255, 255, 255 };
                            Byte[] Buf = new Byte[16];
                            Byte[] buff_t = new Byte[16] { 1, 1, 1, 1, 17, 6, 26, 17, 6, 29, 18, 30, 17, 0, 0, 0 };

                            // The port number is the first run of digits in KeyPortName: "COM3"
                            // gives 3, "COM12" gives 12, and an empty name gives -1. A name with
                            // no digits makes Int32.Parse throw before the try block is reached.
                            if (Setting.Preference.KeyPortName == "")
                            {
                                port_ = -1;
                            }
                            else
                            {
                                port_ = Int32.Parse(Regex.Match(Setting.Preference.KeyPortName, @"\d+").Value);
                            }

                            // Tracks whether OpenPort succeeded, so the catch below closes the
                            // port only when it was opened.
                            bool isOpenPort = false;

                            try
                            {
                                Setting.Log("OpenPort -> Portumber:" + port_.ToString() + " (" + Setting.Preference.KeyPortName + ")   BaudRate:"+ Setting.Preference.KeyBaudRate);
                                // OpenPort receives the port number and KeyBaudRate. A positive
                                // result aborts before isOpenPort is set, so no close is
                                // attempted.
                                intReturn = OpenPort(port_, Setting.Preference.KeyBaudRate);

                                Setting.Log("Result: " + intReturn.ToString());
                                if (intReturn > 0)
                                {
                                    throw new Exception("Portul serial nu a putut fi deschis!");
                                }
                                
                                isOpenPort = true;

                                Setting.Log("GetCardSN");
                                // CardUID receives the serial number of the card on the reader,
                                // and every WriteBlock call below passes it back.
                                intReturn = GetCardSN(ref CardUID);
                                if (intReturn > 0)
                                {
                                    throw new Exception("CardUID nu a putut fi citit!");
                                }

                                Setting.Log("TransKey");
                                // TransKey takes the sector byte by reference together with the
                                // six-byte key. KeyBuf keeps whatever value TransKey leaves in it
                                // and is used again before block 8.
                                intReturn = TransKey(ref KeyBuf, KeyValue);
                                if (intReturn > 0)
                                {
                                    throw new Exception("Sectorul nu a putut fi deschis!");
                                }

                                // The message field is itself a JSON object of string values, such
                                // as {"HotelCode":"1","FloorCode":"2","RoomCode":"1A",...}. A
                                // missing key among those read below throws KeyNotFoundException.
                                Dictionary<string, string> keyData = JsonConvert.DeserializeObject<Dictionary<string, string>>(dictionary[Setting.Preference.PostKeyMessage]);

                                byte[] groups = new byte[50];
                                int iGroup = 0, nrGroups = 0;

                                // AccessGroups lists groups separated by ';', and each group holds
                                // numbers separated by non-digits. "1,2;3" gives groups 1, 2 and
                                // 3, with nrGroups 3. Each number must fit in a byte, and the
                                // array has 50 slots.
                                if (keyData.ContainsKey("AccessGroups"))
                                {
                                    List<string> accessGroups = new List<string>(keyData["AccessGroups"].Split(';'));
                                    foreach (var accessGroup in accessGroups)
                                    {
                                        if (accessGroup != "")
                                        {
                                            var Numbers = Regex.Split(accessGroup, @"\D+");
                                            foreach (string number in Numbers)
                                            {
                                                groups[nrGroups] = byte.Parse(number);
                                                nrGroups++;
                                            }
                                        }
                                    }
                                }

                                // Block 4 carries the stay data. Index 1 is the hotel, 2 the floor
                                // and 3 the room. Indices 4 to 9 hold the start and end year,
                                // month and day, 10 to 13 the start and end hour and minute, and
                                // 14 and 15 the first two access groups. Indices 1 to 15 are all
                                // overwritten, so only index 0 keeps its value from the initial
                                // table.
                                Byte BlockAddr = 4;

                                buff_t[1] = byte.Parse(keyData["HotelCode"]);
                                buff_t[2] = byte.Parse(keyData["FloorCode"]);

                                byte roomCode;
                                // RoomCode alone is parsed as hexadecimal, so "1A" gives 26 and
                                // "99" gives 153. The other fields are decimal. Values that do not
                                // fit in a byte fail to parse.
                                if (byte.TryParse(keyData["RoomCode"], System.Globalization.NumberStyles.HexNumber, null, out roomCode))
                                {
                                    buff_t[3] = roomCode;
                                }
                                else
                                {
                                    throw new Exception(keyData["RoomCode"] + " - RoomCode nu este valid!");
                                }

                                buff_t[4] = byte.Parse(keyData["StartYear"]);
                                buff_t[5] = byte.Parse(keyData["StartMonth"]);
                                buff_t[6] = byte.Parse(keyData["StartDay"]);
                                buff_t[7] = byte.Parse(keyData["EndYear"]);
                                buff_t[8] = byte.Parse(keyData["EndMonth"]);
                                buff_t[9] = byte.Parse(keyData["EndDay"]);
                                buff_t[10] = byte.Parse(keyData["StartHour"]);
                                buff_t[11] = byte.Parse(keyData["StartMinute"]);
                                buff_t[12] = byte.Parse(keyData["EndHour"]);
                                buff_t[13] = byte.Parse(keyData["EndMinute"]);

                                // Without access groups, both slots get 255. Otherwise iGroup
                                // moves past the two groups used, so the later blocks continue
                                // from the third.
                                if (nrGroups > 0)
                                {
                                    buff_t[14] = groups[iGroup++];
                                    buff_t[15] = groups[iGroup++];
                                }
                                else
                                {
                                    buff_t[14] = byte.Parse("255");
                                    buff_t[15] = byte.Parse("255");
                                }

                                Setting.Log("WriteBlock");
                                intReturn = WriteBlock(BlockAddr, CardUID, 0, buff_t); //返回0写卡成功，否则失败
                                if (intReturn > 0)
                                {
                                    throw new Exception("Erore la scriere!");
                                }

                                // Writes blocks 5 and 6, then skips 7. On reaching 7, the address
                                // is bumped to 8, and KeyBuf is incremented and sent through
                                // TransKey again before the write. After block 8 the loop
                                // increment gives 9 and the loop ends. Blocks 4, 5, 6 and 8 are
                                // therefore written.
                                for (BlockAddr = 5; BlockAddr < 8; BlockAddr++)
                                {
                                    if (BlockAddr == 7)
                                    {
                                        BlockAddr++;

                                        KeyBuf += 1;
                                        intReturn = TransKey(ref KeyBuf, KeyValue);
                                        if (intReturn > 0)
                                        {
                                            throw new Exception("Sectorul nu a putut fi deschis!");
                                        }
                                    }

                                    // Each block takes the next 16 groups and pads with 255 once
                                    // the groups run out. With groups 1, 2, 3, block 5 gets 3
                                    // followed by fifteen 255s, and blocks 6 and 8 are all 255.
                                    // iGroup keeps counting past nrGroups, where it only selects
                                    // the padding.
                                    for (int iBuf = 0; iBuf < 16; iBuf++)
                                    {
                                        Buf[iBuf] = iGroup < nrGroups ? groups[iGroup] : byte.Parse("255");
                                        iGroup++;
                                    }

                                    intReturn = WriteBlock(BlockAddr, CardUID, 0, Buf);
                                    if (intReturn > 0)
                                    {
                                        throw new Exception("Erore la scriere!");
                                    }
                                }

                                Setting.Log("ClosePort");
                                // If the close fails, this throws, and the catch calls ClosePort
                                // again because isOpenPort is still true.
                                intReturn = ClosePort();
                                if (intReturn > 0)
                                {
                                    throw new Exception("Erore la inchiderea portului!");
                                }

                                p.writeSuccess();
                            }
                            catch (Exception e)
                            {
                                // The native port is closed on any failure after it opened. The
                                // close result is ignored here, so the original message is the one
                                // rethrown.
                                if (isOpenPort)
                                {
                                    ClosePort();
                                }
                                throw new Exception(e.Message);
                            }
                            break;
                        case "Calirom":
                            try
                            {
                                // This route requires both the serial and the socket flags. The
                                // posted message goes to the shared Setting.KeyCalirom object, and
                                // its Action then decides the steps.
                                if (!Setting.Preference.KeyCommunicationSerial)
                                {
                                    throw new Exception("Portul serial nu este configurat");
                                }
                                else if (!Setting.Preference.KeyCommunicationSocket)
                                {
                                    throw new Exception("Socket nu este configurat");
                                }
                                Setting.KeyCalirom.KeyPost = dictionary[Setting.Preference.PostKeyMessage];
                                // Writing keys and looking up a card both read the card number
                                // over serial first. The serial link is closed again before the
                                // TCP work starts.
                                if (Setting.KeyCalirom.Action == "writeKey" || Setting.KeyCalirom.Action == "getCardReservation")
                                {
                                    Setting.Log("Call StartListenSerial");
                                    Setting.KeyCalirom.StartListenSerial();
                                    Setting.Log("Call ReadCardNumber");
                                    Setting.KeyCalirom.ReadCardNumber();
                                    Setting.Log("Call StartCloseSerial");
                                    Setting.KeyCalirom.CloseSerial();
                                }

                                string dataJSON = "";

                                // The TCP connection is opened once for the whole action and
                                // closed on both the success and the failure path.
                                Setting.KeyCalirom.OpenTcp();
                                try
                                {
                                    switch (Setting.KeyCalirom.Action)
                                    {
                                        case "writeKey":
                                            Setting.Log("Start Set Key Data------------------------------------");

                                            // When consecutive rooms share a RoomNo, the earlier
                                            // room's reservation id is copied in before
                                            // SetKeyData, so they share it. After each call, the
                                            // room takes whatever ReservationId KeyCalirom then
                                            // holds. Rooms 101, 101, 102 thus give the first two
                                            // rooms one id and the third its own.
                                            for (int r = 0; r < Setting.KeyCalirom.Rooms.Length; r++)
                                            {
                                                if (r > 0 && Setting.KeyCalirom.Rooms[r-1].RoomNo == Setting.KeyCalirom.Rooms[r].RoomNo)
                                                {
                                                    Setting.KeyCalirom.Rooms[r].ReservationId = Setting.KeyCalirom.Rooms[r-1].ReservationId;
                                                }
                                                Setting.KeyCalirom.SetKeyData(r);

                                                Setting.KeyCalirom.Rooms[r].ReservationId = Setting.KeyCalirom.ReservationId;
                                            }
                                            // Rooms is serialized into RoomsData together with the
                                            // ids updated above.
                                            dataJSON += ", \"RoomsData\":" + JsonConvert.SerializeObject(Setting.KeyCalirom.Rooms);
                                        break;
                                        case "updateReservation":
                                            Setting.Log("UpdateReservation - Start Set Key Data");
                                            Setting.KeyCalirom.SetKeyData(0);
                                            dataJSON += ", \"reservationID\":\"" + Setting.KeyCalirom.ReservationId + "\"";
                                        break;
                                        case "checkoutReservation":
                                            Setting.Log("Checkout Reservation");
                                            Setting.KeyCalirom.CheckoutReservation();
                                            dataJSON += ", \"reservationID\":\"" + Setting.KeyCalirom.ReservationId + "\"";
                                        break;
                                        case "getCardReservation":
                                            Setting.Log("Get Card Reservation");
                                            // Rooms[0].CardNumber is converted to a long. A value
                                            // that cannot be converted makes Convert.ToInt64
                                            // throw, and TCP is closed by the catch.
                                            Setting.KeyCalirom.CardNumber = Convert.ToInt64(Setting.KeyCalirom.Rooms[0].CardNumber);
                                            Setting.KeyCalirom.SetCardReservation();
                                            dataJSON += ", \"roomNumber\":\"" + Setting.KeyCalirom.RoomNumber + "\"";
                                            dataJSON += ", \"cardId\":\"" + Setting.KeyCalirom.CardId + "\"";
                                            dataJSON += ", \"cardNumber\":\"" + Setting.KeyCalirom.CardNumber + "\"";
                                            dataJSON += ", \"reservationID\":\"" + Setting.KeyCalirom.ReservationId + "\"";
                                        break;
                                    }
                                    Setting.KeyCalirom.CloseTcp();
                                }
                                catch (Exception e)
                                {
                                    Setting.KeyCalirom.CloseTcp();
                                    throw new Exception(e.Message);
                                }

                                // ClientId is appended for every action that completes, including
                                // one not matched above, which then returns only this field.
                                dataJSON += ",\"ClientId\":\"" + Setting.KeyCalirom.ClientId + "\"";
                                p.writeSuccess("text/html", dataJSON);
                            }
                            catch (Exception e)
                            {
                                throw new Exception(e.Message);
                            }
                            break;
                        case "Calirom V2":
                            try
                            {
                                // Only the socket flag is checked here. All device work happens
                                // inside Execute, and ErrorCode decides the reply.
                                if (!Setting.Preference.KeyCommunicationSocket)
                                {
                                    throw new Exception("Socket nu este configurat");
                                }
                                Setting.KeyCaliromV2.KeyPost = dictionary[Setting.Preference.PostKeyMessage];
                                Setting.KeyCaliromV2.Execute();

                                string dataCaliromV2JSON = "";
                                if (Setting.KeyCaliromV2.ErrorCode != "")
                                {
                                    // A writeKey that failed after the keys were read still
                                    // returns its data, as an "error" reply with the message. Any
                                    // other failure becomes an exception.
                                    if (Setting.KeyCaliromV2.Action == "writeKey" && Setting.KeyCaliromV2.ReadKeysDone == true)
                                    {
                                        dataCaliromV2JSON += ",\"message\":\"" +  Setting.KeyCaliromV2.Error + "\"";
                                        dataCaliromV2JSON += Setting.KeyCaliromV2.GetDataJSON();
                                        p.writeReturn("error", "text/html", dataCaliromV2JSON);
                                    }
                                    else
                                    {
                                        throw new Exception(Setting.KeyCaliromV2.Error);
                                    }
                                }
                                else
                                {
                                    dataCaliromV2JSON += Setting.KeyCaliromV2.GetDataJSON();
                                    p.writeSuccess("text/html", dataCaliromV2JSON);
                                }
                            }
                            catch (Exception e)
                            {
                                throw new Exception(e.Message);
                            }
                            break;
                        case "Solon.RM":
                            try
                            {
                                Setting.KeySolon.KeyPost = dictionary[Setting.Preference.PostKeyMessage];
                                Setting.KeySolon.Execute();

                                // A non-empty ErrorMessage after Execute is returned as an "error"
                                // reply instead of being thrown. On success, only readCard adds a
                                // card_detail field.
                                string dataJSON = "";
                                if (Setting.KeySolon.ErrorMessage != "")
                                {
                                    dataJSON += ",\"message\":\"" + Setting.KeySolon.ErrorMessage + "\"";
                                    p.writeReturn("error", "text/html", dataJSON);
                                }
                                else
                                {
                                    switch (Setting.KeySolon.Action)
                                    {
                                        case "readCard":
                                            dataJSON += ",\"card_detail\":\"" + Setting.KeySolon.CardDetail + "\"";
                                            break;
                                    }
                                    p.writeSuccess("text/html", dataJSON);
                                }
                            }
                            catch (Exception e)
                            {
                                throw new Exception(e.Message);
                            }
                            break;
                        case "Adel":
                            try
                            {
                                // KeyAdel is created on demand. On both paths below, its socket is
                                // closed and it is set back to null, so each request starts with a
                                // new object.
                                if(Setting.KeyAdel == null)
                                {
                                    Setting.KeyAdel = new KeyAdel();
                                }
                                Setting.KeyAdel.KeyPost = dictionary[Setting.Preference.PostKeyMessage];
                                switch(Setting.KeyAdel.Action)
                                {
                                    case "writeKey":
                                    // An empty Action is treated as writeKey. An Action not listed
                                    // runs nothing, yet still reports success after the socket is
                                    // closed.
                                    case "":
                                        Setting.KeyAdel.WriteKey();
                                    break;
                                    case "readKey":
                                        Setting.KeyAdel.ReadKey();
                                    break;
                                    case "eraseKey":
                                        Setting.KeyAdel.EraseKey();
                                    break;
                                }
                                
                                Setting.KeyAdel.CloseSocket();
                                Setting.KeyAdel = null;
                                p.writeSuccess();
                            }
                            catch (Exception e)
                            {
                                // The null-conditional call covers a failure inside the
                                // constructor, where Setting.KeyAdel was never assigned.
                                Setting.KeyAdel?.CloseSocket();
                                Setting.KeyAdel = null;
                                throw new Exception(e.Message);
                            }
                            break;
                        case "Visioline":
                            try
                            {
                                string dataJSON = "";

                                // Same lifetime as the route above: a fresh object for each
                                // request, discarded afterwards on both paths.
                                if(Setting.KeyVisioline == null)
                                {
                                    Setting.KeyVisioline = new KeyVisioline();
                                }
                                Setting.KeyVisioline.KeyPost = dictionary[Setting.Preference.PostKeyMessage];
                                switch(Setting.KeyVisioline.Action)
                                {
                                    case "writeKey":
                                    case "":
                                        Setting.KeyVisioline.WriteKey();
                                    break;
                                    case "readKey":
                                        Setting.KeyVisioline.ReadKey();
                                    break;
                                }
                                
                                if(Setting.KeyVisioline.ErrorMessage != "")
                                {
                                    // The device reply ReceiveMessage is preferred over
                                    // ErrorMessage when it is not empty. Tabs, CR and LF are
                                    // removed so the text stays on one line inside the JSON
                                    // string.
                                    string ErrorMessage = (Setting.KeyVisioline.ReceiveMessage == "") ? Setting.KeyVisioline.ErrorMessage : Setting.KeyVisioline.ReceiveMessage;
                                    dataJSON += ",\"message\":\"" + Regex.Replace(ErrorMessage, @"\t|\n|\r", "") + "\"";
                                    p.writeReturn("error", "text/html", dataJSON);
                                }
                                else
                                {
                                    dataJSON += ",\"message\":\"" + Regex.Replace(Setting.KeyVisioline.ReceiveMessage, @"\t|\n|\r", "") + "\"";
                                    p.writeSuccess("text/html", dataJSON);
                                }

                                Setting.KeyVisioline = null;
                            }
                            catch (Exception e)
                            {
                                Setting.KeyVisioline = null;
                                throw new Exception(e.Message);
                            }
                            break;
                        case "Romdaf":
                            try
                            {
                                // Unlike the two routes above, this object is created once and
                                // kept in Setting across requests. InitializeUSB is still called
                                // on every request, before WriteData.
                                if(Setting.KeyRomdaf == null)
                                {
                                    Setting.Log("Create Romdaf Object");
                                    Setting.KeyRomdaf = new KeyRomdaf();
                                }
                                Setting.KeyRomdaf.KeyPost = dictionary[Setting.Preference.PostKeyMessage];
                                
                                Setting.KeyRomdaf.InitializeUSB();

                                Setting.KeyRomdaf.WriteData();

                                p.writeSuccess();
                            }
                            catch (Exception e)
                            {
                                throw new Exception(e.Message);
                            }
                            break;
                        case "Romdaf V2":
                            try
                            {
                                // Setting.KeyRomdafV2 is dereferenced directly. If it is null, the
                                // NullReferenceException becomes the request error through the
                                // catch below. The card number is read before the data is written.
                                Setting.KeyRomdafV2.KeyPost = dictionary[Setting.Preference.PostKeyMessage];
                                Setting.KeyRomdafV2.ReadCardNumber();
                                Setting.KeyRomdafV2.WriteData();
                                p.writeSuccess();
                            }
                            catch (Exception e)
                            {
                                throw new Exception(e.Message);
                            }
                            break;
                        default:
                            break;
                    }
                }
                else if (p.http_url == Setting.Preference.PostScanLink)
                {
                    switch (Setting.Preference.ScanType)
                    {
                        case "ARH":
                            try
                            {
                                // A new scanner object is created for each request and kept in
                                // Setting.ScanArh. Analyze runs before any field is read, and a
                                // non-empty ErrMessage aborts before anything is sent.
                                Setting.ScanArh = new ScanArh();
                                Setting.ScanArh.DeviceName = Setting.Preference.ScanArhDeviceName;
                                Setting.ScanArh.Analyze();

                                if (Setting.ScanArh.ErrMessage != "")
                                {
                                    throw new Exception(Setting.ScanArh.ErrMessage);
                                }

                                string dataScanJSON = "";
                                // Two JSON names differ from the property names: DateOfBirth comes
                                // from BirthDate and CountryShort from Country.
                                dataScanJSON += ", \"Type\":\"" + Setting.ScanArh.Type + "\"";
                                dataScanJSON += ", \"FirstName\":\"" + Setting.ScanArh.FirstName + "\"";
                                dataScanJSON += ", \"LastName\":\"" + Setting.ScanArh.LastName + "\"";
                                dataScanJSON += ", \"Sex\":\"" + Setting.ScanArh.Sex + "\"";
                                dataScanJSON += ", \"DateOfBirth\":\"" + Setting.ScanArh.BirthDate + "\"";
                                dataScanJSON += ", \"PersonalNumber\":\"" + Setting.ScanArh.PersonalNumber + "\"";
                                dataScanJSON += ", \"Nationality\":\"" + Setting.ScanArh.Nationality + "\"";
                                dataScanJSON += ", \"CountryShort\":\"" + Setting.ScanArh.Country + "\"";
                                dataScanJSON += ", \"DocumentNumber\":\"" + Setting.ScanArh.DocumentNumber + "\"";
                                dataScanJSON += ", \"ExpiryDate\":\"" + Setting.ScanArh.ExpiryDate + "\"";
                                dataScanJSON += ", \"ImageFace\":\"" + Setting.ScanArh.PhotoToBase64String + "\"";

                                p.writeSuccess("text/html", dataScanJSON);
                            }
                            catch (Exception e)
                            {
                                throw new Exception(e.Message);
                            }
                            break;
                    }
                }
                else
                {
                    throw new Exception("Actiunea trimisa este gresita!");
                }
            }
            catch (Exception e)
            {
                // The full exception text, including its stack trace, is written to the console.
                // That text becomes the message of the exception passed up to the caller of
                // handlePostRequest.
                Console.WriteLine("Exception: " + e.ToString());
                throw new Exception(e.ToString());
            }
        }



        // Lector externo
        [DllImport("resel\\MiCard.dll")]
        static extern int OpenPort(int port, int bauderate);

        /// <summary>
        /// Called at the end of a successful card write, and again from the catch when the port had
        /// been opened.
        /// </summary>
        [DllImport("resel\\MiCard.dll")]
        static extern int ClosePort();

        /// <summary>
        /// Fills CardUID through the reference with the card serial number, which WriteBlock then
        /// needs.
        /// </summary>
        [DllImport("resel\\MiCard.dll")]
        static extern int GetCardSN(ref UInt32 CardUID);

        /// <summary>
        /// Takes the sector number by reference plus a key array. The card-writing route passes the
        /// six-byte KeyValue.
        /// </summary>
        [DllImport("resel\\MiCard.dll")]
        static extern int TransKey(ref Byte sector, byte[] key);

        [DllImport("resel\\MiCard.dll")]
        static extern int ReadBlock(Byte block, UInt32 CardUID, int x, byte[] buff_t);

        /// <summary>
        /// Writes one 16-byte block. Its arguments are the block address, the card serial number,
        /// an int passed as 0 by both callers here, and the data buffer.
        /// </summary>
        [DllImport("resel\\MiCard.dll")]
        static extern int WriteBlock(Byte block, UInt32 CardUID, int x, byte[] buff_t);
    }
}
