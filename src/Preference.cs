/*
 * Holds the application's settings for ticket output, printing, key, scan and API integrations as
 * one binary-serializable object. A new instance gets its defaults from the constructor. A saved
 * instance is written with SaveToStream and read back with LoadFromStream, which fills fields
 * straight from the stream rather than running the constructor. LoadFromStream passes every type
 * name in the stream through a private binder that accepts only a fixed list of types. Almost
 * every property is a plain read/write pass-through to its field. ComputerName and ComputerMac
 * instead compute a value from the machine when nothing is stored.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Net.NetworkInformation;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;

namespace evleVex
{
    /// <summary>
    /// Every instance field below, including the public IsSecure field, is written by SaveToStream.
    /// Renaming or retyping a field therefore breaks the link between previously saved values and
    /// that field.
    /// </summary>
    [Serializable]
    public class Preference
    {
        /// <summary>
        /// Set by the constructor and exposed by no property, so after construction it changes only
        /// through a serialization round-trip.
        /// </summary>
        private Guid _Id;
        private bool _StartWithWindows;
        private string notStarted;
        private string _ComputerName;
        private string _ComputerMac;
        private int _Port;
        private string _OriginTrialToken;

        /// <summary>
        /// Feature switches. The constructor turns ticket and print on and key and scan off.
        /// </summary>
        private bool useTicket;
        private bool useKey;
        private bool usePrint;
        private bool useScan;

        private string _LogFilePath;

        private string ticketLink;
        private string ticketPost;
        private string ticketType;
        private string ticketFilePath;
        private string ticketFolderPath;
        private string ticketAnswerFolderPath;
        private string ticketDudeType;

        private string customType;
        private string customComPortName;
        private int customBaudRate;
        private Parity customParity;
        private int customDataBits;
        private StopBits customStopBits;
        private Handshake customHandshake;

        

        /// <summary>
        /// Ticket serial settings are kept as raw numbers rather than the Parity, StopBits and
        /// Handshake enums used by the custom and key groups. The constructor does not set them, so
        /// a new instance has them all at zero.
        /// </summary>
        private int ticketComPort;
        private int ticketBaudRate;
        private byte ticketDataBits;
        private byte ticketStopBits;
        private byte ticketParity;
        private byte ticketHandshake;

        /// <summary>
        /// Not set by the constructor, so a new instance has a null address and port 0.
        /// </summary>
        private string ticketIP;
        private int ticketIPPort;

        private bool ticketStart;

        private string ticketNrAmef;
        private string ticketNrAmefPost;

        private string _PostPrintLink;
        private string _PostPrint;
        private string _PostText;

        private string _PostKeyLink;
        private string _KeyFilePath;
        private string _KeySoftwarePath;

        private string _ScanType;

        private string _PostKeyIp;
        private string _PostKeyPort;

        private string _VisiolineIP;
        private string _VisiolinePort;

        private string _SolonIP;
        private string _SolonPort;
        private string _SolonAuthCode;

        /// <summary>
        /// The constructor sets SetTimeout to false with both timeouts at 1; no unit is fixed by
        /// this class.
        /// </summary>
        private bool _SetTimeout;
        private int _SendTimeout;
        private int _ReceiveTimeout;

        private string _PostKeyMessage;

        private string _PostScanLink;
        private string _PostScanLicense;
        private string _PostScanImageFolder;
        private string _PostScanImageName;
        private string _PostScanMessage;
        private string _ScanDeviceName;
        private string _ScanArhDeviceName;
        private string _ScanArhCertPath;

        /// <summary>
        /// Key integration settings. KeyCommunicationType, KeyCommunicationSocket and
        /// KeyCommunicationSerial are separate fields, and nothing here keeps them in step.
        /// </summary>
        private string _KeyType;
        private int _KeyCommunicationType;
        private bool _KeyCommunicationSocket;
        private bool _KeyCommunicationSerial;

        private bool _KeyPortListen;
        private string _KeyPortName;
        private int _KeyBaudRate;
        private Parity _KeyParity;
        private int _KeyDataBits;
        private StopBits _KeyStopBits;
        private Handshake _KetHandshake;

        private string _APIVersion;
        private string _APIReceptionIP;
        private string _APITimeOut;

        private string _AdelSource;
        private string _AdelTarget;

        /// <summary>
        /// Only port and startWithWindows come from the caller; everything else gets a fixed
        /// default. Fields not assigned here (for example ticketDudeType, _ComputerName,
        /// _OriginTrialToken, the Solon and Visioline values) start as null, 0 or false. This
        /// constructor does not run when an instance is loaded with LoadFromStream.
        /// </summary>
        public Preference(Guid id, bool startWithWindows, int port)
        {
            _Id = id;
            _StartWithWindows = startWithWindows;
            useTicket = true;
            usePrint = true;
            useKey = false;
            useScan = false;

            // Default ticket and print endpoints are relative paths such as "/bon" and "/print",
            // paired with the form field names used for posting.
            ticketPost = "bon";
            ticketLink = "/bon";

            // Default ticket output folder and ticket type. ticketFilePath and
            // ticketAnswerFolderPath are left null.
            ticketFolderPath = @"C:\FiscalNet";
            ticketType = "FiscalNet";

            // TicketNrAmef starts empty, while its post field name gets a default.
            ticketNrAmef = "";
            ticketNrAmefPost = "(nr_amef)";

            // Custom serial defaults: empty port name, 19200 baud, 7 data bits, odd parity,
            // XOnXOff handshake.
            customType = "";
            customComPortName = "";
            customDataBits = 7;
            customParity = Parity.Odd;
            customHandshake = Handshake.XOnXOff;
            customStopBits = StopBits.None;
            customBaudRate = 19200;

            _Port = port;
            _PostText = "billText";
            _PostPrint = "printerName";
            // An empty log path is the default; callers decide what empty means.
            _LogFilePath = "";
            _PostKeyMessage = "message";
            _PostPrintLink = "/print";

            //KEY
            _PostKeyLink = "/salto/index.php";
            _ScanType = "ARH";

            _PostScanLink = "/scan/index.php";
            _PostScanLicense = "";
            _PostScanImageFolder = "c:/EvvarexImageTemp";
            _PostScanImageName = "scannedImage.jpg";
            _PostScanMessage = "message";

            //SALTO
            _KeyType = "Salto";
            // KeyCommunicationSocket and KeyCommunicationSerial are not set here and start false,
            // regardless of this number.
            _KeyCommunicationType = 1;

            // Key endpoint defaults to the local loopback address, with the port stored as the
            // string "6666".
            _PostKeyIp = "127.0.0.1";
            _PostKeyPort = "6666";

            _KeyPortListen = false;
            // Key serial defaults: COM3 at 9600 baud, 8 data bits, no parity, one stop bit,
            // XOnXOff handshake. KeyPortListen is off.
            _KeyPortName = "COM3";
            _KeyBaudRate = 9600;
            _KeyParity = Parity.None;
            _KeyDataBits = 8;
            _KeyStopBits = StopBits.One;
            _KetHandshake = Handshake.XOnXOff;

            _KeySoftwarePath = @"D:\Electronic Lock Management";

            // Assigned through properties, which only store the value, so this is the same as
            // setting the fields.
            SetTimeout = false;
            SendTimeout = 1;
            ReceiveTimeout = 1;

            // The API timeout is stored as the string "10", not as a number.
            _APITimeOut = "10";

            // IsSecure is a public field, not a property, and it is serialized with the rest.
            IsSecure = true;
        }

        /// <summary>
        /// Reads one Preference from the stream's current position with BinaryFormatter. Field
        /// values come from the stream as written, and constructor defaults are not applied.
        /// </summary>
        public static Preference LoadFromStream(Stream stream)
        {
            BinaryFormatter f = new BinaryFormatter();
            // The binder must be set before Deserialize so that every type name in the stream is
            // checked against PreferenceBinder's list.
            f.Binder = new PreferenceBinder();
            // If the root object in the stream is another allowed type, such as a bare Guid, the
            // cast throws InvalidCastException. Disallowed types make the binder throw
            // SerializationException first.
            return (Preference)f.Deserialize(stream);
        }

        /// <summary>
        /// Writes this instance with BinaryFormatter at the stream's current position. No binder is
        /// used when writing, so type names carry the current assembly name, which the loading
        /// binder ignores.
        /// </summary>
        public void SaveToStream(Stream stream)
        {
            BinaryFormatter f = new BinaryFormatter();
            f.Serialize(stream, this);
        }

        /// <summary>
        /// Restricts deserialization to the types that Preference's fields need. Any other type
        /// name aborts the load.
        /// </summary>
        private sealed class PreferenceBinder : SerializationBinder
        {
            /// <summary>
            /// A field added to Preference with an enum or class type that is not listed here makes
            /// LoadFromStream throw, so this list must be extended together with such a field.
            /// </summary>
            private static readonly Type[] AllowedTypes =
            {
                typeof(Preference), typeof(Guid), typeof(Parity), typeof(StopBits), typeof(Handshake)
            };

            /// <summary>
            /// Matches on the full type name only and ignores assemblyName, so data written by
            /// another build of the same types still loads. For example, "evleVex.Preference"
            /// resolves however the assembly is named. Renaming the namespace or class breaks the
            /// match.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                // Linear search over the short allow-list. The first entry whose full name matches
                // exactly (case-sensitive) wins.
                foreach (Type type in AllowedTypes)
                {
                    if (type.FullName == typeName)
                        return type;
                }
                // Rejecting unknown names stops the whole Deserialize call, so a partially read
                // Preference is never returned.
                throw new SerializationException("Unexpected type in preference data: " + typeName);
            }
        }

        public string NotStarted
        {
            get { return notStarted; }
            set { notStarted = value; }
        }

        public bool StartWithWindows
        {
            get
            {
                return _StartWithWindows;
            }
            set
            {
                _StartWithWindows = value;
            }
        }

        public bool UseTicket
        {
            get { return useTicket; }
            set { useTicket = value; }
        }

        public bool UseKey
        {
            get { return useKey; }
            set { useKey = value; }
        }
        
        public bool UsePrint
        {
            get { return usePrint; }
            set { usePrint = value; }
        }

        public bool UseScan
        {
            get { return useScan; }
            set { useScan = value; }
        }

        public string TicketPost
        {
            get { return ticketPost; }
            set { ticketPost = value; }
        }

        public string TicketLink
        {
            get { return ticketLink; }
            set { ticketLink = value; }
        }
        public string TicketType
        {
            get { return ticketType; }
            set { ticketType = value; }
        }
        public string TicketDudeType
        {
            get { return ticketDudeType; }
            set { ticketDudeType = value; }
        }

        public string TicketFilePath
        {
            get { return ticketFilePath; }
            set { ticketFilePath = value; }
        }

        public string TicketFolderPath
        {
            get { return ticketFolderPath; }
            set { ticketFolderPath = value; }
        }

        public string TicketAnswerFolderPath
        {
            get { return ticketAnswerFolderPath; }
            set { ticketAnswerFolderPath= value; }
        }        

        public int TicketComPort
        {
            get { return ticketComPort; }
            set { ticketComPort = value; }
        }

        /// <summary>
        /// Reads and writes ticketBaudRate.
        /// </summary>
        public int TicketBaundRate
        {
            get { return ticketBaudRate; }
            set { ticketBaudRate = value; }
        }

        public byte TicketDataBits
        {
            get { return ticketDataBits; }
            set { ticketDataBits = value; }
        }

        public byte TicketStopBits
        {
            get { return ticketStopBits; }
            set { ticketStopBits = value; }
        }

        public byte TicketParity
        {
            get { return ticketParity; }
            set { ticketParity = value; }
        }

        public byte TicketHandshake
        {
            get { return ticketHandshake; }
            set { ticketHandshake = value; }
        }

        public string CustomType
        {
            get { return customType; }
            set { customType = value; }
        }

        public string CustomComPortName
        {
            get { return customComPortName; }
            set { customComPortName = value; }
        }

        public int CustomBaudRate
        {
            get { return customBaudRate; }
            set { customBaudRate = value; }
        }

        public Parity CustomParity
        {
            get { return customParity; }
            set { customParity = value; }
        }

        public int CustomDataBits
        {
            get { return customDataBits; }
            set { customDataBits = value; }
        }

        public StopBits CustomStopBits
        {
            get { return customStopBits; }
            set { customStopBits = value; }
        }

        public Handshake CustomHandshake
        {
            get { return customHandshake; }
            set { customHandshake = value; }
        }

        public string TicketIP
        {
            get { return ticketIP; }
            set { ticketIP = value; }
        }

        public string TicketNrAmef
        {
            get { return ticketNrAmef; }
            set { ticketNrAmef = value; }
        }

        public string TicketNrAmefPost
        {
            get { return ticketNrAmefPost; }
            set { ticketNrAmefPost = value; }
        }

        public int TicketIPPort
        {
            get { return ticketIPPort; }
            set { ticketIPPort = value; }
        }

        public bool TicketStart
        {
            get { return ticketStart; }
            set { ticketStart = value; }
        }
        public string PrintPost
        {
            get { return _PostPrint; }
            set { _PostPrint = value; }
        }

        public string PrintPostText
        {
            get { return _PostText; }
            set { _PostText = value; }
        }
        public string PostKeyIp
        {
            get { return _PostKeyIp; }
            set { _PostKeyIp = value; }
        }
        public string PostKeyPort
        {
            get { return _PostKeyPort; }
            set { _PostKeyPort = value; }
        }

        public string VisiolineIP
        {
            get { return _VisiolineIP; }
            set { _VisiolineIP = value; }
        }
        public string VisiolinePort
        {
            get { return _VisiolinePort; }
            set { _VisiolinePort = value; }
        }

        public string SolonIP
        {
            get { return _SolonIP; }
            set { _SolonIP = value; }
        }
        public string SolonPort
        {
            get { return _SolonPort; }
            set { _SolonPort = value; }
        }
        public string SolonAuthCode
        {
            get { return _SolonAuthCode; }
            set { _SolonAuthCode = value; }
        }
        /// <summary>
        /// A stored flag only. Setting it does not change SendTimeout or ReceiveTimeout.
        /// </summary>
        public bool SetTimeout
        {
            get { return _SetTimeout; }
            set { _SetTimeout = value; }
        }
        public int SendTimeout
        {
            get { return _SendTimeout; }
            set { _SendTimeout = value; }
        }
        public int ReceiveTimeout
        {
            get { return _ReceiveTimeout; }
            set { _ReceiveTimeout = value; }
        }

        public string APIVersion
        {
            get { return _APIVersion; }
            set{ _APIVersion = value; }
        }

        public string APIReceptionIP
        {
            get { return _APIReceptionIP; }
            set { _APIReceptionIP = value; }
        }

        /// <summary>
        /// Kept as a string, so users of this value must parse it.
        /// </summary>
        public string APITimeOut
        {
            get { return _APITimeOut; }
            set { _APITimeOut = value; }
        }

        public string PostKeyMessage
        {
            get { return _PostKeyMessage; }
            set { _PostKeyMessage = value; }
        }

        /// <summary>
        /// Initially the port passed to the constructor.
        /// </summary>
        public int Port
        {
            get { return _Port; }
            set { _Port = value; }
        }

        /// <summary>
        /// Returns the physical address of the first Ethernet interface that is up, in the order
        /// GetAllNetworkInterfaces reports them. Wireless and loopback interfaces have other
        /// interface types and are skipped. The result is empty when no interface qualifies.
        /// </summary>
        private string GetMac()
        {
            string mac = string.Empty;
            NetworkInterface[] netArray = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface net in netArray)
            {
                if (net.NetworkInterfaceType == NetworkInterfaceType.Ethernet && net.OperationalStatus == OperationalStatus.Up)
                {
                    // PhysicalAddress.ToString gives hex digits with no separators, for example
                    // "001122AABBCC". Because mac is empty until now, += acts as plain assignment.
                    mac += net.GetPhysicalAddress().ToString();
                    // Stops at the first match, so a machine with two active Ethernet adapters
                    // yields only one address.
                    break;
                }
            }
            return mac;
        }

        /// <summary>
        /// A stored non-empty name wins. A null or empty one falls back to the live machine name on
        /// every read. Setting "" or null restores the fallback, and the fallback value itself is
        /// never stored or serialized.
        /// </summary>
        public string ComputerName
        {
            get
            {
                if (!String.IsNullOrEmpty(_ComputerName))
                    return _ComputerName;
                return Environment.MachineName;
            }
            set
            {
                _ComputerName = value;
            }
        }

        /// <summary>
        /// Same pattern as ComputerName: an empty or null stored value makes each read call GetMac.
        /// The result can change between reads if adapters go up or down, and an empty string is
        /// returned when none qualify.
        /// </summary>
        public string ComputerMac
        {
            get
            {
                if (!String.IsNullOrEmpty(_ComputerMac))
                    return _ComputerMac;
                return GetMac();
            }
            set
            {
                _ComputerMac = value;
            }
        }

        /// <summary>
        /// Has no default and no fallback, so it is null until set.
        /// </summary>
        public string OriginTrialToken
        {
            get
            {
                return _OriginTrialToken;
            }
            set
            {
                _OriginTrialToken = value;
            }
        }

        public string KeyFilePath
        {
            get { return _KeyFilePath; }
            set { _KeyFilePath = value; }
        }

        public string KeySoftwarePath
        {
            get { return _KeySoftwarePath; }
            set { _KeySoftwarePath = value; }
        }

        public string LogFilePath
        {
            get { return _LogFilePath; }
            set { _LogFilePath = value; }
        }

        public string PostPrintLink
        {
            get { return _PostPrintLink; }
            set { _PostPrintLink = value; }
        }

        public string PostKeyLink
        {
            get { return _PostKeyLink; }
            set { _PostKeyLink = value; }
        }

        public string ScanType
        {
            get { return _ScanType; }
            set { _ScanType = value; }
        }

        public string PostScanLink
        {
            get { return _PostScanLink; }
            set { _PostScanLink = value; }
        }

        public string PostScanLicense
        {
            get { return _PostScanLicense; }
            set { _PostScanLicense = value; }
        }

        public string PostScanImageFolder
        {
            get { return _PostScanImageFolder; }
            set { _PostScanImageFolder = value; }
        }

        public string PostScanImageName
        {
            get { return _PostScanImageName; }
            set { _PostScanImageName = value; }
        }

        public string PostScanMessage
        {
            get { return _PostScanMessage; }
            set { _PostScanMessage = value; }
        }

        public string ScanDeviceName
        {
            get { return _ScanDeviceName; }
            set { _ScanDeviceName = value; }
        }

        public string ScanArhDeviceName
        {
            get { return _ScanArhDeviceName; }
            set { _ScanArhDeviceName = value; }
        }

        public string ScanArhCertPath
        {
            get { return _ScanArhCertPath; }
            set { _ScanArhCertPath = value; }
        }

        public string KeyPortName
        {
            get { return _KeyPortName; }
            set { _KeyPortName = value; }
        }

        public int KeyBaudRate
        {
            get { return _KeyBaudRate; }
            set { _KeyBaudRate = value; }
        }

        public Parity KeyParity
        {
            get { return _KeyParity; }
            set { _KeyParity = value; }
        }

        public int KeyDataBits
        {
            get { return _KeyDataBits; }
            set { _KeyDataBits = value; }
        }

        public StopBits KeyStopBits
        {
            get { return _KeyStopBits; }
            set { _KeyStopBits = value; }
        }

        /// <summary>
        /// Reads and writes _KetHandshake, which the constructor defaults to XOnXOff.
        /// </summary>
        public Handshake KeyHandshake
        {
            get { return _KetHandshake; }
            set { _KetHandshake = value; }
        }

        /// <summary>
        /// Defaults to 1 in the constructor. Changing it does not update KeyCommunicationSocket or
        /// KeyCommunicationSerial.
        /// </summary>
        public int KeyCommunicationType
        {
            get { return _KeyCommunicationType; }
            set { _KeyCommunicationType = value; }
        }

        public bool KeyCommunicationSocket
        {
            get { return _KeyCommunicationSocket; }
            set { _KeyCommunicationSocket = value; }
        }

        public bool KeyCommunicationSerial
        {
            get { return _KeyCommunicationSerial; }
            set { _KeyCommunicationSerial = value; }
        }

        public string KeyType
        {
            get { return _KeyType; }
            set { _KeyType = value; }
        }

        public bool KeyPortListen
        {
            get { return _KeyPortListen; }
            set { _KeyPortListen = value; }
        }

        public string AdelSource
        {
            get { return _AdelSource; }
            set { _AdelSource = value; }
        }

        public string AdelTarget
        {
            get { return _AdelTarget; }
            set { _AdelTarget = value; }
        }

        /// <summary>
        /// Defaults to true for new instances. A loaded instance takes whatever value was saved.
        /// </summary>
        public bool IsSecure;
    }
}
