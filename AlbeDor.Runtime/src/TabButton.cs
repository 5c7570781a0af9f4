/*
 * Describes one ribbon or toolbar button, including its command, handler, nested drop-downs and
 * size. GetWidth derives its pixel width.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace AlbeDor.Runtime
{
    public class TabButton
    {
        public string Name { get; set; }
        public string Text { get; set; }
        public Image Icon { get; set; } 
        public bool IsCommand { get; set; }      
        public string CommandName { get; set; }
        public string Tooltip { get; set; }    
        public bool IsFreqUsed { get; set; }
        public int Width { get; set; }
        public bool IsSmallSize { get; set;} //  default is large size.        
        public EventHandler Handler { get; set; }        
        public List<TabButton> DropDowns { get; set; } = new List<TabButton>();
        //only dropDown, no button click.
        public bool OnlyDropDown { get; set; } 
        public object Tag {get; set;}

        /// <summary>
        /// A nonzero Width wins. Otherwise a small-size button gets 64 + 20 = 84 and a default one
        /// gets 64.
        /// </summary>
        public int GetWidth()
        {
            if (Width != 0)
                return Width;
            if (IsSmallSize)
                return 64 + 20;
            return 64;
        }
      
    }
}
