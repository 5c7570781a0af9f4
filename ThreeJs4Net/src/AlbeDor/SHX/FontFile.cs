/*
 * Holds state shared by the font parsers: raw bytes per code, a shape cache keyed the same way,
 * and header values that a subclass's Init fills. The dictionaries exist from construction so Init
 * can write into them; Dispose nulls both, so later reads through them throw.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace AlbeDor.SHX
{
    public abstract class FontFile : IDisposable
    {
        protected string _info;
        protected ShowMode _showMode;
        protected byte _above;
        protected byte _below;
        internal Dictionary<uint, byte[]> _datas;
        internal Dictionary<uint, TextShape> _graphicData;

        public abstract FontType Type { get; }
        internal FontFile()
        {
            _datas = new Dictionary<uint, byte[]>();
            _graphicData = new Dictionary<uint, TextShape>();
        }

        internal abstract void Init(BinaryReader reader);

        public string Info => _info;
        public ShowMode ShowMode => _showMode;
        public byte Above => _above;
        public byte Below => _below;

        public void Dispose()
        {
            _datas = null;
            _graphicData = null;
        }
    }
}
