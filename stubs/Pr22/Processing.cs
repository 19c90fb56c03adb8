// Stand-in for the Pr22 document-reader SDK: pages, binary data and analysis results. A page is
// what the stand-in device read from its folder: the MRZ text and the face image's bytes.
using System.Collections.Generic;
using System.Text;
using Pr22.Exceptions;
using Pr22.Imaging;

namespace Pr22.Processing
{
    public enum FieldSource { All, Mrz, Viz, ECard }

    public enum FieldId
    {
        All, Type, IssueCountry, DocumentNumber, Nationality, BirthDate, Sex, ExpiryDate,
        Surname, Givenname, PersonalNumber, Face, Signature, CAN, CompositeMrz, MRZName, MRZFirstname
    }

    public class BinData
    {
        private byte[] bytes = new byte[0];

        public BinData() { }

        internal BinData(byte[] bytes)
        {
            this.bytes = bytes;
        }

        public BinData Load(string path)
        {
            bytes = System.IO.File.ReadAllBytes(path);
            return this;
        }

        public BinData Save(string path)
        {
            System.IO.File.WriteAllBytes(path, bytes);
            return this;
        }

        public BinData SetString(string value)
        {
            bytes = Encoding.UTF8.GetBytes(value);
            return this;
        }

        internal string GetString()
        {
            return Encoding.UTF8.GetString(bytes);
        }

        public byte[] ToByteArray()
        {
            return bytes;
        }
    }

    public class Page
    {
        internal readonly int Number;
        internal readonly string Mrz;
        internal readonly byte[] Face;

        internal Page(int number, string mrz, byte[] face)
        {
            Number = number;
            Mrz = mrz;
            Face = face;
        }

        /// <summary>The stand-in keeps no image of the page under any light.</summary>
        public DocImage Select(Light light)
        {
            throw new EntryNotFound("No image of page " + Number + " with light " + light);
        }
    }

    public class FieldReference
    {
        public readonly FieldSource Source;
        public readonly FieldId Id;

        public FieldReference(FieldSource source, FieldId id)
        {
            Source = source;
            Id = id;
        }

        /// <summary>All in the source or id of this reference matches any.</summary>
        internal bool Matches(FieldReference other)
        {
            return (Source == FieldSource.All || Source == other.Source) && (Id == FieldId.All || Id == other.Id);
        }

        public override bool Equals(object obj)
        {
            FieldReference other = obj as FieldReference;
            return other != null && other.Source == Source && other.Id == Id;
        }

        public override int GetHashCode()
        {
            return (int)Source * 100 + (int)Id;
        }

        public override string ToString()
        {
            return Source.ToString() + Id.ToString();
        }
    }

    public class FieldCompare
    {
        public FieldReference field1;
        public FieldReference field2;
    }

    /// <summary>
    /// A value read from the document: raw as it stands in the MRZ, formatted without the '<'
    /// filler, standardized (dates as yyyy-MM-dd); or an image. A missing one throws EntryNotFound.
    /// </summary>
    public class Field
    {
        internal readonly FieldReference Reference;
        private readonly string raw;
        private readonly string formatted;
        private readonly string standardized;
        private readonly byte[] image;

        internal Field(FieldReference reference, string raw, string formatted, string standardized, byte[] image)
        {
            Reference = reference;
            this.raw = raw;
            this.formatted = formatted;
            this.standardized = standardized;
            this.image = image;
        }

        public string GetRawStringValue()
        {
            return Value(raw);
        }

        public string GetFormattedStringValue()
        {
            return Value(formatted);
        }

        public string GetStandardizedStringValue()
        {
            return Value(standardized);
        }

        public string GetBestStringValue()
        {
            return Value(standardized ?? formatted);
        }

        /// <summary>0: read without error.</summary>
        public int GetStatus()
        {
            return 0;
        }

        public RawImage GetImage()
        {
            if (image == null)
                throw new EntryNotFound("No image in field " + Reference);
            return new RawImage(image);
        }

        private string Value(string value)
        {
            if (value == null)
                throw new EntryNotFound("No value in field " + Reference);
            return value;
        }
    }

    public class Document
    {
        private readonly List<Field> fields;

        internal Document(List<Field> fields)
        {
            this.fields = fields;
        }

        public List<FieldReference> GetFields()
        {
            return GetFields(new FieldReference(FieldSource.All, FieldId.All));
        }

        public List<FieldReference> GetFields(FieldReference filter)
        {
            List<FieldReference> list = new List<FieldReference>();
            foreach (Field field in fields)
                if (filter.Matches(field.Reference))
                    list.Add(field.Reference);
            return list;
        }

        public Field GetField(FieldReference reference)
        {
            foreach (Field field in fields)
                if (field.Reference.Equals(reference))
                    return field;
            throw new EntryNotFound("No field " + reference);
        }

        public Field GetField(FieldSource source, FieldId id)
        {
            return GetField(new FieldReference(source, id));
        }

        /// <summary>Pairs the fields with the same id read from different sources.</summary>
        public List<FieldCompare> GetFieldCompareList()
        {
            List<FieldCompare> list = new List<FieldCompare>();
            for (int i = 0; i < fields.Count; i++)
                for (int j = i + 1; j < fields.Count; j++)
                    if (fields[i].Reference.Id == fields[j].Reference.Id)
                        list.Add(new FieldCompare { field1 = fields[i].Reference, field2 = fields[j].Reference });
            return list;
        }

        public static Document operator +(Document a, Document b)
        {
            List<Field> all = new List<Field>();
            if (a != null)
                all.AddRange(a.fields);
            if (b != null)
                all.AddRange(b.fields);
            return new Document(all);
        }
    }
}
