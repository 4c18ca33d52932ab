namespace IxsaRa.GLoD
{
    /// <summary>
    /// Reads the pixel size of an encoded PNG or JPEG image from its header, without decoding it.
    /// </summary>
    public static class ImageDimensions
    {
        /// <summary>
        /// Returns (0, 0) when the data is neither a PNG nor a JPEG with a frame header.
        /// </summary>
        public static (int width, int height) GetImageDimensions(byte[] data)
        {
            if (data == null || data.Length < 4)
                return (0, 0);

            // PNG: 8-byte signature, then the IHDR chunk whose first fields are big-endian width and height.
            if (data.Length >= 24 && data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47)
            {
                return (ReadBigEndian32(data, 16), ReadBigEndian32(data, 20));
            }

            // JPEG: walk the segments up to a start-of-frame marker, which holds height then width.
            if (data[0] == 0xFF && data[1] == 0xD8)
            {
                int pos = 2;
                while (pos + 9 < data.Length)
                {
                    if (data[pos] != 0xFF)
                        return (0, 0);
                    byte marker = data[pos + 1];
                    if (marker == 0xFF)
                    {
                        pos++; // fill byte
                        continue;
                    }
                    int segmentLength = (data[pos + 2] << 8) | data[pos + 3];
                    bool startOfFrame = marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
                    if (startOfFrame)
                    {
                        int height = (data[pos + 5] << 8) | data[pos + 6];
                        int width = (data[pos + 7] << 8) | data[pos + 8];
                        return (width, height);
                    }
                    pos += 2 + segmentLength;
                }
            }

            return (0, 0);
        }

        static int ReadBigEndian32(byte[] data, int offset)
        {
            return (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
        }
    }
}
