// Stand-in for the Pr22 document-reader SDK: e-card (chip) reading. A stand-in device has one
// card reader and never a card on it; certificates loaded are only kept.
using System.Collections.Generic;
using Pr22.Exceptions;
using Pr22.Processing;
using Pr22.Task;

namespace Pr22.ECardHandling
{
    public enum AuthProcess { BAC, BAP, PACE }

    public enum FileId { All }

    public class File
    {
        public int Id;
    }

    public class ECardReader
    {
        public List<string> GetCards()
        {
            return new List<string>();
        }

        public ECard ConnectCard(int index)
        {
            throw new General("No card in the reader");
        }

        public TaskControl StartRead(ECard card, ECardTask task)
        {
            throw new General("No card in the reader");
        }
    }

    public class ECard
    {
        private ECard() { }

        public void Disconnect() { }

        public void Authenticate(AuthProcess process, BinData data, int type)
        {
            throw new General("No card in the reader");
        }

        public BinData GetFile(File file)
        {
            throw new General("No card in the reader");
        }
    }

    public class CertificateManager
    {
        private readonly List<BinData> certificates = new List<BinData>();

        public void Load(BinData certificate)
        {
            certificates.Add(certificate);
        }

        /// <summary>
        /// The private key is dropped here, unlike the SDK, which keeps it with the certificate.
        /// </summary>
        public void Load(BinData certificate, BinData privateKey)
        {
            certificates.Add(certificate);
        }
    }
}
