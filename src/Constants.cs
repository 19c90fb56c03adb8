/*
 * Holds compile-time string and byte constants grouped by prefix: key types, Romdaf types, ticket
 * types, custom types and one scan type. Because they are const, each value is copied into any
 * code that uses it at compile time, so changing one means rebuilding that code.
 */
namespace evleVex
{
    class Constants
    {
        /// <summary>
        /// Key type names contain spaces, dots and hyphens, so any string comparison against them
        /// must match exactly, including case.
        /// </summary>
        public const string KEY_TYPE_SALTO = "Salto";
        public const string KEY_TYPE_RESEL = "Resel";
        public const string KEY_TYPE_CALIROM = "Calirom";
        public const string KEY_TYPE_CALIROM_V2 = "Calirom V2";
        public const string KEY_TYPE_ROMDAF = "Romdaf";
        public const string KEY_TYPE_ROMDAF_V2 = "Romdaf V2";
        public const string KEY_TYPE_ADEL = "Adel";
        public const string KEY_TYPE_VINGCARD_VISIO = "Vingcard - Visio";
        public const string KEY_TYPE_SOLON = "Solon.RM";
        public const string KEY_TYPE_VISIOLINE = "Visioline";

        /// <summary>
        /// The two Romdaf values are bytes 0 and 1; no other Romdaf value is defined here.
        /// </summary>
        public const byte ROMDAF_TYPE_USB = 0;
        public const byte ROMDAF_TYPE_PROUSB = 1;

        public const string TICKET_TYPE_FILE = "Fisier";
        public const string TICKET_TYPE_FISCALNET = "FiscalNet";
        public const string TICKET_TYPE_DUDE = "DUDE";
        public const string TICKET_TYPE_DUDE_RS232 = "DUDE-RS232";
        public const string TICKET_TYPE_DUDE_TCPIP = "DUDE-TCPIP";
        public const string TICKET_TYPE_CUSTOM = "CUSTOM";

        /// <summary>
        /// Each custom type repeats the CUSTOM ticket name followed by a transport suffix.
        /// </summary>
        public const string CUSTOM_TYPE_COM = "CUSTOM-COM";
        public const string CUSTOM_TYPE_TCPIP = "CUSTOM-TCPIP";
        public const string CUSTOM_TYPE_USB = "CUSTOM-USB";

        public const string SCAN_TYPE_ARH = "ARH";
    }
}
