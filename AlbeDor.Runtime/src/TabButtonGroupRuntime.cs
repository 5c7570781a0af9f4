using System.Collections.Generic;

namespace AlbeDor.Runtime
{
    //Typesetting may be used in toolbar Panel, so independent buildup.
    public class TabButtonGroupRuntime 
    {
        /// <summary>
        /// The model this runtime was built from; RemoveButtonGroup matches on it by reference.
        /// </summary>
        public TabButtonGroup ButtonGroup { get; set; }
        //buttons and dropdownlist controller.
        public List<TabButtonControl> ButtonControls { get; set; }   
        //typeset layout.
        public ITableLayout TableLayout { get; set; }
    }
}
