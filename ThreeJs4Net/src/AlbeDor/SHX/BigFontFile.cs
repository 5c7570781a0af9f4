/*
 * Parses a big-font file from the reader's current position: after three counts and a block of
 * four-byte range pairs, it reads eight-byte index entries, then seeks to each entry's offset and
 * stores that many bytes in _datas under the entry's code. The entry with code zero holds a
 * zero-terminated info string followed by header bytes that set above, below and show mode, and
 * that mark the extended layout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace AlbeDor.SHX
{
    public class BigFontFile : FontFile
    {
        bool _isExtend;

        public Encoding FontEncoding { get; set; } = Encoding.Default;

        public bool IsExtend => _isExtend;
        public override FontType Type => FontType.Bigfont;

        internal override void Init(BinaryReader reader)
        {   
            var andanAndExtExt = BitConverter.ToInt16(reader.ReadBytes(2), 0);
            var codeCount = BitConverter.ToInt16(reader.ReadBytes(2), 0);//unknown
            var rangeCount = BitConverter.ToInt16(reader.ReadBytes(2), 0);
            // The range pairs are read only to move the stream past them.
            for (int i = 0; i < rangeCount; i++)
            {
                var startCode = reader.ReadBytes(2);
                var endCode = reader.ReadBytes(2);
            }

            var indexItems = new List<BigFontIndexItem>();
            for (int i = 0; i < codeCount; i++)
            {
                var indexBuff = reader.ReadBytes(8);
                BigFontIndexItem indexItem = new BigFontIndexItem();
                // The two code bytes are swapped, so bytes 0x81 0x40 give code 0x8140; length and
                // offset use BitConverter's byte order.
                indexItem.Code = BitConverter.ToUInt16(new byte[] { indexBuff[1], indexBuff[0] }, 0);
                indexItem.Length = BitConverter.ToUInt16(indexBuff, 2);
                indexItem.Offset = BitConverter.ToUInt32(indexBuff, 4);
                if (indexItem.Code == 0 && indexItem.Length == 0 && indexItem.Offset == 0)
                {
                    continue;
                }
                indexItems.Add(indexItem);
            }
            foreach (var item in indexItems)
            {
                // Absolute seeks make entry order irrelevant; a repeated code keeps the data read
                // last.
                reader.BaseStream.Position = item.Offset;
                _datas[item.Code] = reader.ReadBytes(item.Length);
            }
            if (!_datas.TryGetValue(0x0000, out var headerData))
            {
                return;
            }
            var readIdx = Array.IndexOf(headerData, (byte)0x00);
            if (readIdx < 0)
                readIdx = headerData.Length;
            // readIdx++ steps past the terminator after it has served as the string length.
            _info = FontEncoding.GetString(headerData, 0, readIdx++);

            if (headerData.Length - readIdx == 4)
            {
                _above = headerData[readIdx++];
                if (_above == 0)
                    _above = 0x5d;
                _below = headerData[readIdx++];
                _showMode = (ShowMode)headerData[readIdx++];
            }
            else if (headerData.Length - readIdx > 4)
            { 
                // With more than four trailing bytes the extended order skips one byte and reads
                // mode before below; fewer than four leave the header values unset.
                _above = headerData[readIdx++];
                readIdx++;// position[8]
                _showMode = (ShowMode)headerData[readIdx++];
                _below = headerData[readIdx++];
                _isExtend = true;
            }
        }
    }
}
