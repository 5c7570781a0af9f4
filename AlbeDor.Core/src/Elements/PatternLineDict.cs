/*
 * Converts a hatch pattern line to and from a string-keyed property dictionary. It copies the
 * angle, base point, offset and dash list out of a HatchPatternLine and writes them under fixed
 * keys in ToDictionary. FromDictionary reads the same keys back, and ToPatternLine builds a new
 * HatchPatternLine from the stored values.
 */
using AlbeDor.Core;
using AlbeDor.MathLib.Hatch;
using System.Collections.Generic;

namespace AlbeDor.Core.Elements
{
    internal class PatternLineDict: IConvertDictionary
    {
        private double LineAngle;

        private double BasePoint_X;

        private double BasePoint_Y;

        private double PatternOffset_X;
        
        private double PatternOffset_Y;

        private List<double> Dashes = new List<double>();



        public PatternLineDict(HatchPatternLine src)
        {
            LineAngle = src.LineAngle;
            BasePoint_X = src.BasePoint_X;
            BasePoint_Y = src.BasePoint_Y;
            PatternOffset_X = src.PatternOffset_X;
            PatternOffset_Y = src.PatternOffset_Y;
            // A new list is made, so later edits to the source's dash list do not reach this
            // object.
            Dashes = new List<double>(src.Dashes);

        }

        public PatternLineDict( Dictionary<string,PropertyObject> props)
        {
            FromDictionary(props);


        }

        public HatchPatternLine ToPatternLine()
        {
            return new HatchPatternLine(LineAngle,BasePoint_X,BasePoint_Y,PatternOffset_X,PatternOffset_Y,Dashes);
        }

        public Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            // Keys are added with Add, so a passed-in dictionary that already holds any of these
            // keys makes it throw ArgumentException.
            dict = dict ?? new Dictionary<string, PropertyObject>();
            dict.Add("LineAngle", LineAngle);
            dict.Add("BasePoint_X", BasePoint_X);
            dict.Add("BasePoint_Y", BasePoint_Y);
            dict.Add("PatternOffset_X", PatternOffset_X);
            dict.Add("PatternOffset_Y", PatternOffset_Y);
            dict.Add("Dashes", Dashes);

            return dict;
        }

        public void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            // These key names must match the ones ToDictionary writes for saved values to be read
            // back.
            LineAngle=props.GetDouble("LineAngle");
            BasePoint_X = props.GetDouble("BasePoint_X");
            BasePoint_Y = props.GetDouble("BasePoint_Y");
            PatternOffset_X = props.GetDouble("PatternOffset_X");
            PatternOffset_Y = props.GetDouble("PatternOffset_Y");
            Dashes = props.GetDoubleArray<List<double>>("Dashes");
        }
    }
}
