using System;
using System.IO;
using System.Text;

namespace Talrelor.Deployment
{
    /// <summary>
    /// The header at the start of a .sft firmware (flash) file, which tells which instrument
    /// module and which firmware version the file holds. The header is 24 bytes:
    ///   offset 0,  4 bytes: PersonalityID, a little-endian 32-bit integer (the module type);
    ///   offset 4,  4 bytes: ProductID, a little-endian 32-bit integer (the instrument model);
    ///   offset 8, 16 bytes: Version, ASCII text such as "1.20.5", padded with NUL bytes or spaces.
    /// Two files with equal PersonalityID and ProductID are versions of the same firmware. A file
    /// shorter than the header throws EndOfStreamException.
    /// </summary>
    public class FlashHeader
    {
        private const int VersionLength = 16;

        public FlashHeader(string fileName)
        {
            using (BinaryReader reader = new BinaryReader(File.OpenRead(fileName)))
            {
                this.PersonalityID = reader.ReadInt32();
                this.ProductID = reader.ReadInt32();

                byte[] version = reader.ReadBytes(VersionLength);

                if (version.Length < VersionLength)
                {
                    throw new EndOfStreamException();
                }

                this.Version = Encoding.ASCII.GetString(version).Trim('\0', ' ');
            }
        }

        public int PersonalityID { get; private set; }

        public int ProductID { get; private set; }

        public string Version { get; private set; }
    }
}
