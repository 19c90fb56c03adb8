// Stand-in for the Pr22 document-reader SDK: lights, page positions and images. An image keeps
// the bytes of the file it was read from, whatever format Save is asked for.
using Pr22.Processing;

namespace Pr22.Imaging
{
    public enum Light { White, Infra, All }

    public enum PagePosition { First, Current }

    public class RawImage
    {
        public enum FileFormat { Bmp, Jpeg }

        private readonly byte[] bytes;

        internal RawImage(byte[] bytes)
        {
            this.bytes = bytes;
        }

        public BinData Save(FileFormat format)
        {
            return new BinData(bytes);
        }
    }

    public class DocImage
    {
        private readonly RawImage image;

        internal DocImage(RawImage image)
        {
            this.image = image;
        }

        public RawImage GetImage()
        {
            return image;
        }
    }
}
