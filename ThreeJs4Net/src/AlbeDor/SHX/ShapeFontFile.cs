/*
 * Parses a shape font from the reader's current position: four header bytes, a count, then that
 * many (code, length) pairs of two bytes each, followed by the data blocks stored back to back in
 * index order. Each block's leading zero-terminated ASCII text is recorded in ShapeNameCodes, and
 * block zero supplies the info string and header values.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace AlbeDor.SHX
{
    public class ShapeFontFile : FontFile
    {
        public Dictionary<string, uint> ShapeNameCodes = new Dictionary<string, uint>();

        public override FontType Type => FontType.Shapes;
        internal override void Init(BinaryReader reader)
        {
            var unknown1 = reader.ReadBytes(2);
            var idxEncoding = reader.ReadBytes(2);
            var codeCount = BitConverter.ToInt16(reader.ReadBytes(2), 0);
            var indexItems = new List<ShapeIndexItem>();
            for (int i = 0; i < codeCount; i++)
            {
                indexItems.Add(new ShapeIndexItem
                {
                    Code = BitConverter.ToUInt16(reader.ReadBytes(2), 0),
                    Length = BitConverter.ToUInt16(reader.ReadBytes(2), 0)
                });
            }
            for (int i = 0;i < indexItems.Count; i++)
            {
                var item = indexItems[i];
                // There is no seeking: blocks are read in index order, so the data must follow the
                // index in that same order.
                var data = reader.ReadBytes(item.Length);
                _datas[item.Code] = data;

                var nameIdx = Array.IndexOf(data, (byte)0x00);
                if (nameIdx < 0)
                    nameIdx = data.Length;
                var name = System.Text.Encoding.ASCII.GetString(data, 0, nameIdx);
                if (!string.IsNullOrEmpty(name))
                {
                    // A repeated name keeps the code read last.
                    ShapeNameCodes[name] = item.Code;
                }
            }

            if (_datas.ContainsKey(0x0000))
            {
                var headerData = _datas[0x0000];
                var readIdx = Array.IndexOf(headerData, (byte)0x00);
                if (readIdx < 0)
                    readIdx = headerData.Length;
                _info = System.Text.Encoding.ASCII.GetString(headerData, 0, readIdx);
                // The pre-increments skip the terminator: a header of "ab", a zero and three bytes
                // has length 6 and readIdx 2, so bytes 3, 4 and 5 are read.
                if (headerData.Length - readIdx > 3)
                {
                    _above = headerData[++readIdx];
                    _below = headerData[++readIdx];
                    _showMode = (ShowMode)headerData[++readIdx];
                }
            }
        }
    }
}
