/*
 * One tab stop: a position, its alignment kind and a user-defined flag. A new stop sits at 0, is
 * left-aligned and is marked user-defined.
 */
using AlbeDor.Core;
using AlbeDor.Core.Enums;

namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// 制表位
    /// </summary>
    public class LcTabulation
    {

        public double Tab { get; set; }

        public TabuLationTypes TabType
        {
            get;
            set;
        }

        public bool UserDefined { get; set; }

        public LcTabulation()
        {
            Tab = 0;
            TabType = TabuLationTypes.TabLeft;
            UserDefined = true;
        }
    }
}
