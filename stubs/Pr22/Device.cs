// Stand-in for the Pr22 document-reader SDK: the reader device, its scanner and its engine.
// A device is a folder under the devices folder (environment variable PR22_DEVICES, default
// <temp>/pr22). The document on its glass is the file mrz.txt in that folder, holding the
// machine-readable zone (TD3 passport: 2 lines of 44; TD1 card: 3 lines of 30), and optionally
// face.jpg beside it, the holder's photo.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Pr22.ECardHandling;
using File = System.IO.File;
using Pr22.Events;
using Pr22.Exceptions;
using Pr22.Imaging;
using Pr22.Processing;
using Pr22.Task;

namespace Pr22
{
    public enum ErrorCodes { ENOERR = 0 }

    public class DocumentReaderDevice : IDisposable
    {
        public event EventHandler<ConnectionEventArgs> Connection;
        public event EventHandler<UpdateEventArgs> DeviceUpdate;
        public event EventHandler<PageEventArgs> ScanStarted;
        public event EventHandler<ImageEventArgs> ImageScanned;
        public event EventHandler<PageEventArgs> ScanFinished;
        public event EventHandler<PageEventArgs> DocFrameFound;
        // Chip reading: the stand-in has no card, so these are never raised.
        public event EventHandler<AuthEventArgs> AuthBegin;
        public event EventHandler<AuthEventArgs> AuthFinished;
        public event EventHandler<AuthEventArgs> AuthWaitForInput;
        public event EventHandler<FileEventArgs> ReadBegin;
        public event EventHandler<FileEventArgs> ReadFinished;

        internal string Folder;

        public DocumentReaderDevice()
        {
            Scanner = new DocScanner(this);
            Engine = new Engine();
            GlobalCertificateManager = new CertificateManager();
            Readers = new List<ECardReader> { new ECardReader() };
        }

        public string DeviceName { get; private set; }
        public DocScanner Scanner { get; private set; }
        public Engine Engine { get; private set; }
        public CertificateManager GlobalCertificateManager { get; private set; }
        public List<ECardReader> Readers { get; private set; }

        private static string DevicesFolder()
        {
            string folder = Environment.GetEnvironmentVariable("PR22_DEVICES");
            if (string.IsNullOrEmpty(folder))
                folder = Path.Combine(Path.GetTempPath(), "pr22");
            return folder;
        }

        public static List<string> GetDeviceList()
        {
            List<string> list = new List<string>();
            if (Directory.Exists(DevicesFolder()))
                foreach (string folder in Directory.GetDirectories(DevicesFolder()))
                    list.Add(Path.GetFileName(folder));
            list.Sort();
            return list;
        }

        public void UseDevice(string name)
        {
            if (string.IsNullOrEmpty(name) || !GetDeviceList().Contains(name))
                throw new General("Device not found: " + name);
            Folder = Path.Combine(DevicesFolder(), name);
            DeviceName = name;
        }

        public void Close()
        {
            Folder = null;
            DeviceName = null;
        }

        public void Dispose()
        {
            Close();
        }

        internal void Raise(EventHandler<PageEventArgs> handler, int page)
        {
            if (handler != null)
                handler(this, new PageEventArgs { Page = page, Status = ErrorCodes.ENOERR });
        }

        internal void OnScanStarted(int page) { Raise(ScanStarted, page); }
        internal void OnDocFrameFound(int page) { Raise(DocFrameFound, page); }
        internal void OnScanFinished(int page) { Raise(ScanFinished, page); }
    }

    public class ScannerInfo
    {
        /// <summary>Every light but All, which names them together.</summary>
        public List<Light> GetLights()
        {
            List<Light> lights = new List<Light>();
            foreach (Light light in Enum.GetValues(typeof(Light)))
                if (light != Light.All)
                    lights.Add(light);
            return lights;
        }
    }

    public class DocScanner
    {
        private readonly DocumentReaderDevice device;
        private readonly List<Page> pages = new List<Page>();

        internal DocScanner(DocumentReaderDevice device)
        {
            this.device = device;
        }

        public ScannerInfo Info
        {
            get { return new ScannerInfo(); }
        }

        /// <summary>First starts a new document at page 0; Current reads the page in place again.</summary>
        public Page Scan(DocScannerTask task, PagePosition position)
        {
            if (device.Folder == null)
                throw new General("No device in use");
            if (position == PagePosition.First)
                pages.Clear();
            int number = Math.Max(pages.Count - 1, 0);
            device.OnScanStarted(number);
            string mrzFile = Path.Combine(device.Folder, "mrz.txt");
            if (!File.Exists(mrzFile))
                throw new General("No document on device " + device.DeviceName);
            device.OnDocFrameFound(number);
            string faceFile = Path.Combine(device.Folder, "face.jpg");
            Page page = new Page(number, File.ReadAllText(mrzFile), File.Exists(faceFile) ? File.ReadAllBytes(faceFile) : null);
            if (number < pages.Count)
                pages[number] = page;
            else
                pages.Add(page);
            device.OnScanFinished(number);
            return page;
        }

        public Page GetPage(int number)
        {
            if (number < 0 || number >= pages.Count)
                throw new EntryNotFound("No page " + number);
            return pages[number];
        }

        /// <summary>
        /// Scans before returning and hands back a finished task, whereas the SDK starts the scan
        /// in the background and reports it through events.
        /// </summary>
        public TaskControl StartScanning(DocScannerTask task, PagePosition position)
        {
            Scan(task, position);
            return new TaskControl();
        }

        public TaskControl StartTask(FreerunTask task)
        {
            if (device.Folder == null)
                throw new General("No device in use");
            return new TaskControl();
        }
    }

    /// <summary>Reads the MRZ fields from the page's text, and the face as VizFace.</summary>
    public class Engine
    {
        public Document Analyze(Page page, EngineTask task)
        {
            List<Field> found = ReadMrz(page.Mrz, FieldSource.Mrz);
            if (page.Face != null)
                found.Add(new Field(new FieldReference(FieldSource.Viz, FieldId.Face), null, null, null, page.Face));
            List<Field> fields = new List<Field>();
            foreach (Field field in found)
                foreach (FieldReference wanted in task.Fields)
                    if (wanted.Matches(field.Reference))
                    {
                        fields.Add(field);
                        break;
                    }
            return new Document(fields);
        }

        /// <summary>Data read from a chip: its text is taken as an MRZ.</summary>
        public Document Analyze(BinData data)
        {
            return new Document(ReadMrz(data.GetString(), FieldSource.ECard));
        }

        private static List<Field> ReadMrz(string text, FieldSource source)
        {
            List<string> lines = new List<string>();
            foreach (string line in text.Split('\n'))
                if (line.Trim() != "")
                    lines.Add(line.Trim());
            List<Field> fields = new List<Field>();
            if (lines.Count == 2 && lines[0].Length == 44 && lines[1].Length == 44)
            {
                Add(fields, source, FieldId.Type, lines[0].Substring(0, 2), null);
                Add(fields, source, FieldId.IssueCountry, lines[0].Substring(2, 3), null);
                AddNames(fields, source, lines[0].Substring(5));
                Add(fields, source, FieldId.DocumentNumber, lines[1].Substring(0, 9), null);
                Add(fields, source, FieldId.Nationality, lines[1].Substring(10, 3), null);
                Add(fields, source, FieldId.BirthDate, lines[1].Substring(13, 6), true);
                Add(fields, source, FieldId.Sex, lines[1].Substring(20, 1), null);
                Add(fields, source, FieldId.ExpiryDate, lines[1].Substring(21, 6), false);
                Add(fields, source, FieldId.PersonalNumber, lines[1].Substring(28, 14), null);
            }
            else if (lines.Count == 3 && lines[0].Length == 30 && lines[1].Length == 30 && lines[2].Length == 30)
            {
                Add(fields, source, FieldId.Type, lines[0].Substring(0, 2), null);
                Add(fields, source, FieldId.IssueCountry, lines[0].Substring(2, 3), null);
                Add(fields, source, FieldId.DocumentNumber, lines[0].Substring(5, 9), null);
                Add(fields, source, FieldId.PersonalNumber, lines[0].Substring(15, 15), null);
                Add(fields, source, FieldId.BirthDate, lines[1].Substring(0, 6), true);
                Add(fields, source, FieldId.Sex, lines[1].Substring(7, 1), null);
                Add(fields, source, FieldId.ExpiryDate, lines[1].Substring(8, 6), false);
                Add(fields, source, FieldId.Nationality, lines[1].Substring(15, 3), null);
                AddNames(fields, source, lines[2]);
            }
            return fields;
        }

        /// <summary>SURNAME&lt;&lt;GIVEN&lt;NAMES</summary>
        private static void AddNames(List<Field> fields, FieldSource source, string zone)
        {
            int split = zone.IndexOf("<<");
            Add(fields, source, FieldId.Surname, split < 0 ? zone : zone.Substring(0, split), null);
            Add(fields, source, FieldId.Givenname, split < 0 ? "" : zone.Substring(split + 2), null);
        }

        /// <summary>
        /// birth null: not a date. A date YYMMDD is standardized as yyyy-MM-dd: a birth year after
        /// this year's two digits is in the 1900s, all others in the 2000s; an unreadable date has
        /// no standardized value.
        /// </summary>
        private static void Add(List<Field> fields, FieldSource source, FieldId id, string raw, bool? birth)
        {
            string formatted = raw.Replace('<', ' ').Trim();
            string standardized = formatted;
            if (birth != null)
            {
                DateTime date;
                int yy;
                string century = birth.Value && int.TryParse(raw.Substring(0, 2), out yy) && yy > DateTime.Now.Year % 100 ? "19" : "20";
                standardized = DateTime.TryParseExact(century + raw, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date)
                    ? date.ToString("yyyy-MM-dd") : null;
            }
            fields.Add(new Field(new FieldReference(source, id), raw, formatted, standardized, null));
        }
    }
}
