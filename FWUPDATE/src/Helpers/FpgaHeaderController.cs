/*
 * The header that FpgaBinHeaderWriter puts at the start of an FPGA binary of the update bundle:
 *   bytes 0-3   "EVOF"
 *   bytes 4-7   length of the bitstream that follows the header (uint32, little endian)
 *   bytes 8-13  FPGA version: major, minor, build (uint16 each, little endian)
 *   bytes 14-15 reserved
 * GetFpgaData reads it back; a file without this header gives false.
 */
using System;
using System.IO;
using System.Text;

namespace FpgaBinHeaderWriter
{
    internal class FpgaHeaderController
    {
        private const string Magic = "EVOF";
        private const int HeaderLength = 16;

        private readonly string m_path;

        public FpgaHeaderController(string path)
        {
            m_path = path;
        }

        public bool GetFpgaData(out uint dataLength, out Version fpgaVersion)
        {
            dataLength = 0;
            fpgaVersion = null;
            try
            {
                var header = new byte[HeaderLength];
                using (var stream = File.OpenRead(m_path))
                {
                    if (stream.Read(header, 0, HeaderLength) != HeaderLength)
                    {
                        return false;
                    }
                }

                if (Encoding.ASCII.GetString(header, 0, 4) != Magic)
                {
                    return false;
                }

                dataLength = BitConverter.ToUInt32(header, 4);
                fpgaVersion = new Version(BitConverter.ToUInt16(header, 8), BitConverter.ToUInt16(header, 10), BitConverter.ToUInt16(header, 12));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
