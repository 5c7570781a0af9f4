/*
 * Holds drawing and editor display options, each with a default value, a public property and a
 * static change event. Every setter saves the current value, stores the new one and then raises
 * its event with the old and new values, so subscribers can compare them. The events are static,
 * so a handler hears changes from every instance without learning which one changed, and they fire
 * on every assignment even when the value is unchanged. List and OrderedDictionary properties
 * raise their event only when the whole object is replaced; changing their contents in place
 * raises nothing.
 */
using AlbeDor.Core;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace AlbeDor.Runtime
{
    public class UserSettings
    {
        /// <summary>
        /// Both insert-unit defaults start with the same label; they are plain strings, so any text
        /// a caller assigns is kept without being checked against a list.
        /// </summary>
        private string adcInsertUnitsDefaultSource = "不指定 — 无单位";
        private string adcInsertUnitsDefaultTarget = "不指定 — 无单位";
        private bool newAnnoToAssociable = true;

        /// <summary>
        /// Line width choices: three non-numeric entries followed by 24 millimetre values, with
        /// currentLineWidth's default 0.25mm among them. Setting CurrentLineWidth to a string
        /// outside this list is not rejected.
        /// </summary>
        private List<string> lineWidthItems = new List<string>()
        {"ByLayer","ByBlock","默认","0.00mm","0.05mm","0.09mm","0.13mm","0.15mm","0.18mm","0.20mm","0.25mm","0.30mm","0.35mm","0.40mm","0.50mm","0.53mm","0.60mm","0.70mm","0.80mm","0.90mm","1.00mm","1.06mm","1.20mm","1.40mm","1.58mm","2.00mm","2.11mm"};
        private string currentLineWidth = "0.25mm";

        private bool millimeterChecked = true;
        private bool inchesChecked = false;
        private bool displayLineWidth = false;
        /// <summary>
        /// Same 24 millimetre values as lineWidthItems minus its first three entries, so the
        /// default width offered is always numeric; it is a separate List, so editing one leaves
        /// the other unchanged.
        /// </summary>
        private List<string> defaultLineWidth = new List<string>()
        { "0.00mm", "0.05mm", "0.09mm", "0.13mm", "0.15mm", "0.18mm", "0.20mm", "0.25mm", "0.30mm", "0.35mm", "0.40mm", "0.50mm", "0.53mm", "0.60mm", "0.70mm", "0.80mm", "0.90mm", "1.00mm", "1.06mm", "1.20mm", "1.40mm", "1.58mm", "2.00mm", "2.11mm" };

        private string currentDefaultLineWidth = "0.25mm";

        /// <summary>
        /// Plain int with no range check; DisplayRatio stores zero or negative values as given.
        /// </summary>
        private int displayRatio = 5;

        /// <summary>
        /// Its default appears in bParameterColorItems; the grip color below draws from a separate
        /// list object holding the same ten entries.
        /// </summary>
        private string bParameterColor = "蓝";
        private List<string> bParameterColorItems = new List<string>()
        { "BYLAYER", "BYBLOCK", "红", "黄", "绿", "青", "蓝", "洋红", "白", "选择颜色" };

        private string bGripObjColor = "青";
        private List<string> bGripObjColorItems = new List<string>()
        { "BYLAYER", "BYBLOCK", "红", "黄", "绿", "青", "蓝", "洋红", "白", "选择颜色" };

        private string bPTextHorizontal = "水平";
        private string bParameterFont= "Simplex.shx";

        private List<string> bParameterFontItems = new List<string>()
        { "Simplex.shx", "宋体", "仿宋", "楷体", "黑体" };

        private string bFontStyle = "常规";
        private int bParametersize = 12;
        private int bGripSize = 5;
        private string bUnconstraint = "白";
        /// <summary>
        /// The four constraint color lists hold the same eight entries but are distinct List
        /// instances, and unlike the parameter and grip lists they leave out BYLAYER and BYBLOCK.
        /// Each default (白, 洋红, 蓝, 红) is a member of its list.
        /// </summary>
        private List<string> bUnconstraintItems = new List<string>()
        { "红", "黄", "绿", "青", "蓝", "洋红", "白", "选择颜色" };

        private string bCompleteConstraint = "洋红";
        private List<string> bCompleteConstraintItems = new List<string>()
        { "红", "黄", "绿", "青", "蓝", "洋红", "白", "选择颜色" };

        private string bPartialConstraint="蓝";
        private List<string> bPartialConstraintItems = new List<string>()
        { "红", "黄", "绿", "青", "蓝", "洋红", "白", "选择颜色" };

        private string bErrorConstraint="红";
        private List<string> bErrorConstraintItems = new List<string>()
        { "红", "黄", "绿", "青", "蓝", "洋红", "白", "选择颜色" };

        /// <summary>
        /// These toggles default to true; as with every property here, setting one to its current
        /// value still raises its event with both arguments equal.
        /// </summary>
        private bool bDependENCYHighLight = true;
        private bool bDisplayToken = true;

        private bool bActionBarMode = true;


        /// <summary>
        /// metricSystem starts true and britishSystem false by default initialization; their
        /// setters are independent, so both can end up true or both false.
        /// </summary>
        private bool metricSystem= true;

        private bool britishSystem;

        /// <summary>
        /// Seventeen scale ratios, reductions 1:1 to 1:100 then enlargements 2:1 to 100:1; the two
        /// OrderedDictionary maps below use these same strings as keys in the same order.
        /// </summary>
        private List<string> ratioList = new List<string>()
        { "1:1", "1:2", "1:4", "1:5", "1:8", "1:10", "1:16", "1:20", "1:30", "1:40", "1:50", "1:100", "2:1", "4:1", "8:1", "10:1", "100:1" };

        /// <summary>
        /// Stored as a plain string and not computed from the ratio maps below.
        /// </summary>
        private string drawingAndGraficUnit = "1  图纸单位 = 1  图形单位";
        /// <summary>
        /// Maps each ratio to its graphic-unit count as a string: N for 1:N and 1 for N:1. Read
        /// together with darwingUnitEdit the two values give the ratio's sides, e.g. 1:50 gives
        /// graphic 50 and drawing 1, and 4:1 gives graphic 1 and drawing 4.
        /// </summary>
        private OrderedDictionary graficUnitEdit = new OrderedDictionary()
        { {"1:1","1"},{ "1:2","2"},{ "1:4","4"}, { "1:5","5"}, { "1:8","8"}, { "1:10","10"}, { "1:16","16"},{ "1:20","20"}, { "1:30","30"}, { "1:40","40"}, { "1:50","50"},{"1:100","100"}, { "2:1","1"}, { "4:1","1" }, { "8:1","1" }, { "10:1","1"}, { "100:1","1"} };
        /// <summary>
        /// Mirror of graficUnitEdit: 1 for every 1:N ratio and N for N:1. Values are strings that a
        /// consumer must parse, and the OrderedDictionary key indexer returns null for a ratio that
        /// has no entry.
        /// </summary>
        private OrderedDictionary darwingUnitEdit = new OrderedDictionary()
        { {"1:1","1"},{ "1:2","1"},{ "1:4","1"}, { "1:5","1"}, { "1:8","1"}, { "1:10","1"}, { "1:16","1"},{ "1:20","1"}, { "1:30","1"}, { "1:40","1"}, { "1:50","1"},{"1:100","1"}, { "2:1","2"}, { "4:1","4" }, { "8:1","8" }, { "10:1","10"}, { "100:1","100"} };

        public string ADCInsertUnitsDefaultSource
        {
            get { return adcInsertUnitsDefaultSource; }
            // The old value goes into t1 before the assignment so the handler receives (old, new);
            // the ?. call skips raising when nothing is subscribed. A handler that throws makes
            // the setter throw after the new value is already stored.
            set { var t1 = adcInsertUnitsDefaultSource; adcInsertUnitsDefaultSource = value; ADCInsertUnitsDefaultSourceCE?.Invoke(t1, adcInsertUnitsDefaultSource); }
        }
        /// <summary>
        /// Static: handlers attach to the class rather than an instance and stay attached until
        /// removed.
        /// </summary>
        public static event Action<string, string> ADCInsertUnitsDefaultSourceCE;

        public string ADCInsertUnitsDefaultTarget
        {
            get { return adcInsertUnitsDefaultTarget; }
            set { var t1 = adcInsertUnitsDefaultTarget; adcInsertUnitsDefaultTarget = value;  ADCInsertUnitsDefaultTargetCE?.Invoke(t1, adcInsertUnitsDefaultTarget); }
        }
        public static event Action<string, string> ADCInsertUnitsDefaultTargetCE;
        
        public bool NewAnnoToAssociable 
        { 
            get { return newAnnoToAssociable; }
            set { var t1 = newAnnoToAssociable; newAnnoToAssociable = value; NewAnnoToAssociableCE?.Invoke(t1, newAnnoToAssociable); }
        }
        public static event Action<bool,bool > NewAnnoToAssociableCE;
        
        public List<string> LineWidthItems
        {
            get { return lineWidthItems; }
            // Passes the old and new List references; the event carries no detail of what changed,
            // and Add or Remove on the list returned by the getter never raises it.
            set { var t1 = lineWidthItems; lineWidthItems = value;  LineWidthItemsCE?.Invoke(t1, lineWidthItems); }
        }
        public static event Action<List<string>, List<string>> LineWidthItemsCE;

        public string CurrentLineWidth
        {
            get { return currentLineWidth; }
            set { var t1 = currentLineWidth; currentLineWidth = value; CurrentLineWidthCE?.Invoke(t1, currentLineWidth); }
        }
        public static event Action<string, string> CurrentLineWidthCE;

        public bool MillimeterChecked
        {
            get { return millimeterChecked; }
            set { var t1 = millimeterChecked; millimeterChecked = value;MillimeterCheckedCE?.Invoke(t1, millimeterChecked); }
        }
        /// <summary>
        /// Nothing here clears InchesChecked when MillimeterChecked is set or the reverse, so the
        /// two flags can both be true or both false.
        /// </summary>
        public bool InchesChecked
        {
            get { return inchesChecked; }
            set { var t1 = inchesChecked; inchesChecked = value; InchesCheckedCE?.Invoke(t1, inchesChecked); }
        }
        public static event Action<bool, bool> MillimeterCheckedCE;
        public static event Action<bool, bool> InchesCheckedCE;

        public bool DisplayLineWidth
        {
            get { return displayLineWidth; }
            set { var t1 = displayLineWidth; displayLineWidth = value; DisplayLineWidthCE?.Invoke(t1, displayLineWidth); }
        }
        public static event Action<bool, bool> DisplayLineWidthCE;

        /// <summary>
        /// Replacing this list does not check that CurrentDefaultLineWidth is still one of its
        /// entries.
        /// </summary>
        public List<string> DefaultLineWidth
        {
            get { return defaultLineWidth; }
            set { var t1 = defaultLineWidth; defaultLineWidth = value; DefaultLineWidthCE?.Invoke(t1, defaultLineWidth); }
        }
        public static event Action<List<string>, List<string>> DefaultLineWidthCE;

        public string CurrentDefaultLineWidth
        {
            get { return currentDefaultLineWidth; }
            set { var t1 = currentDefaultLineWidth; currentDefaultLineWidth = value; CurrentDefaultLineWidthCE?.Invoke(t1, currentDefaultLineWidth); }
        }
        public static event Action<string, string> CurrentDefaultLineWidthCE;


        public int DisplayRatio
        {
            get { return displayRatio; }
            set { var t1 = displayRatio; displayRatio = value; DisplayRatioCE?.Invoke(t1, displayRatio); }
        }
        public static event Action<int, int> DisplayRatioCE;


        public string BParameterColor
        {
            get { return bParameterColor; }
            // Raises ParameterColorCE, whose name lacks the property's B prefix; handlers for this
            // color must subscribe under that name.
            set { var t1 = bParameterColor; bParameterColor = value; ParameterColorCE?.Invoke(t1, bParameterColor); }
        }
        public static event Action<string, string> ParameterColorCE;

        public List<string> BParameterColorItems
        {
            get { return bParameterColorItems; }
            set { var t1 = bParameterColorItems; bParameterColorItems = value; BParameterColorItemsCE?.Invoke(t1, bParameterColorItems); }
        }
        public static event Action<List<string>, List<string>> BParameterColorItemsCE;

        public string BGripObjColor
        {
            get { return bGripObjColor; }
            set { var t1 = bGripObjColor; bGripObjColor = value; BGripObjColorCE?.Invoke(t1, bGripObjColor); }
        }
        public static event Action<string, string> BGripObjColorCE;

        public List<string> BGripObjColorItems
        {
            get { return bGripObjColorItems; }
            set { var t1 = bGripObjColorItems; bGripObjColorItems = value; BGripObjColorItemsCE?.Invoke(t1, bGripObjColorItems); }
        }
        public static event Action<List<string>, List<string>> BGripObjColorItemsCE;

        public string BPTextHorizontal
        {
            get { return bPTextHorizontal; }
            set { var t1 = bPTextHorizontal; bPTextHorizontal = value; BPTextHorizontalCE?.Invoke(t1, bPTextHorizontal); }
        }
        public static event Action<string, string> BPTextHorizontalCE;

        public string BParameterFont

       {
            get { return bParameterFont; }
            set { var t1 = bParameterFont; bParameterFont = value; BParameterFontCE?.Invoke(t1, bParameterFont); }
        }
        public static event Action<string, string> BParameterFontCE;

        public List<string> BParameterFontItems
        {
            get { return bParameterFontItems; }
            set { var t1 = bParameterFontItems; bParameterFontItems = value; BParameterFontItemsCE?.Invoke(t1, bParameterFontItems); }
        }
        public static event Action<List<string>, List<string>> BParameterFontItemsCE;


        public string BFontStyle
        {
            get { return bFontStyle; }
            set { var t1 = bFontStyle; bFontStyle = value; BFontStyleCE?.Invoke(t1, bFontStyle); }
        }
        public static event Action<string, string> BFontStyleCE;

        /// <summary>
        /// BParametersize and BGripSize are ints stored without bounds, so handlers may receive
        /// zero or negative values.
        /// </summary>
        public int BParametersize
        {
            get { return bParametersize; }
            set { var t1 = bParametersize; bParametersize = value; BParametersizeCE?.Invoke(t1, bParametersize); }
        }
        public static event Action<int, int> BParametersizeCE;

        public int BGripSize
        {
            get { return bGripSize; }
            set { var t1 = bGripSize; bGripSize = value; BGripSizeCE?.Invoke(t1, bGripSize); }
        }
        public static event Action<int, int> BGripSizeCE;

        public string BUnconstraint
        {
            get { return bUnconstraint; }
            set { var t1 = bUnconstraint; bUnconstraint = value; BUnconstraintCE?.Invoke(t1, bUnconstraint); }
        }
        public static event Action<string, string> BUnconstraintCE;

        public List<string> BUnconstraintItems
        {
            get { return bUnconstraintItems; }
            set { var t1 = bUnconstraintItems; bUnconstraintItems = value; BUnconstraintItemsCE?.Invoke(t1, bUnconstraintItems); }
        }
        public static event Action<List<string>, List<string>> BUnconstraintItemsCE;

        public string BCompleteConstraint
        {
            get { return bCompleteConstraint; }
            set { var t1 = bCompleteConstraint; bCompleteConstraint = value; BCompleteConstraintCE?.Invoke(t1, bCompleteConstraint); }
        }
        public static event Action<string, string> BCompleteConstraintCE;

        public List<string> BCompleteConstraintItems
        {
            get { return bCompleteConstraintItems; }
            set { var t1 = bCompleteConstraintItems; bCompleteConstraintItems = value; BCompleteConstraintItemsCE?.Invoke(t1, bCompleteConstraintItems); }
        }
        public static event Action<List<string>, List<string>> BCompleteConstraintItemsCE;

        public string BPartialConstraint
        {
            get { return bPartialConstraint; }
            set { var t1 = bPartialConstraint; bPartialConstraint = value; BPartialConstraintCE?.Invoke(t1, bPartialConstraint); }
        }
        public static event Action<string, string> BPartialConstraintCE;

        public List<string> BPartialConstraintItems
        {
            get { return bPartialConstraintItems; }
            set { var t1 = bPartialConstraintItems; bPartialConstraintItems = value; BPartialConstraintItemsCE?.Invoke(t1, bPartialConstraintItems); }
        }
        public static event Action<List<string>, List<string>> BPartialConstraintItemsCE;


        public string BErrorConstraint
        {
            get { return bErrorConstraint; }
            set { var t1 = bErrorConstraint; bErrorConstraint = value; BErrorConstraintCE?.Invoke(t1, bErrorConstraint); }
        }
        public static event Action<string, string> BErrorConstraintCE;

        public List<string> BErrorConstraintItems
        {
            get { return bErrorConstraintItems; }
            set { var t1 = bErrorConstraintItems; bErrorConstraintItems = value; BErrorConstraintItemsCE?.Invoke(t1, bErrorConstraintItems); }
        }
        public static event Action<List<string>, List<string>> BErrorConstraintItemsCE;

        public bool BDependENCYHighLight
        {
            get { return bDependENCYHighLight; }
            set { var t1 = bDependENCYHighLight; bDependENCYHighLight = value;  BDependENCYHighLightCE?.Invoke(t1, bDependENCYHighLight); }
        }
        public static event Action<bool, bool> BDependENCYHighLightCE;


        public bool BDisplayToken
        {
            get { return bDisplayToken; }
            set { var t1 = bDisplayToken; bDisplayToken = value; BDisplayTokenCE?.Invoke(t1, bDisplayToken); }
        }
        public static event Action<bool, bool> BDisplayTokenCE;

        public bool BActionBarMode
        {
            get { return bActionBarMode; }
            set { var t1 = bActionBarMode; bActionBarMode = value; BActionBarModeCE?.Invoke(t1, bActionBarMode); }
        }
        public static event Action<bool, bool> BActionBarModeCE;


        public bool MetricSystem
        {
            get { return metricSystem; }
            set { var t1 = metricSystem; metricSystem = value; MetricSystemCE?.Invoke(t1, metricSystem); }
        }
        public static event Action<bool, bool> MetricSystemCE;

        public bool BritishSystem
        {
            get { return britishSystem; }
            set { var t1 = britishSystem; britishSystem = value; BritishSystemCE?.Invoke(t1, britishSystem); }
        }
        public static event Action<bool, bool> BritishSystemCE;

        /// <summary>
        /// Replacing RatioList does not touch GraficUnitEdit or DrawingUnitEdit, so a ratio added
        /// here has no entry in those maps until they are replaced as well.
        /// </summary>
        public List<string> RatioList
        {
            get { return ratioList; }
            set { var t1 = ratioList; ratioList = value; RatioListCE?.Invoke(t1, ratioList); }
        }
        public static event Action<List<string>, List<string>> RatioListCE;

        public string DrawingAndGraficUnit
        {
            get { return drawingAndGraficUnit; }
            set { var t1 = drawingAndGraficUnit; drawingAndGraficUnit = value; DrawingAndGraficUnitCE?.Invoke(t1, drawingAndGraficUnit); }
        }
        public static event Action<string, string> DrawingAndGraficUnitCE;

        /// <summary>
        /// The getter returns the live OrderedDictionary, so edits made through it change the
        /// settings without raising GraficUnitEditCE.
        /// </summary>
        public OrderedDictionary GraficUnitEdit
        {
            get { return graficUnitEdit; }
            set { var t1 = graficUnitEdit; graficUnitEdit = value; GraficUnitEditCE?.Invoke(t1, graficUnitEdit); }
        }
        public static event Action<OrderedDictionary, OrderedDictionary> GraficUnitEditCE;

        /// <summary>
        /// Backed by darwingUnitEdit; its event passes the old and new dictionary objects, not the
        /// entries that differ.
        /// </summary>
        public OrderedDictionary DrawingUnitEdit
        {
            get { return darwingUnitEdit; }
            set { var t1 = darwingUnitEdit; darwingUnitEdit = value; DrawingUnitEditCE?.Invoke(t1, darwingUnitEdit); }
        }
        public static event Action<OrderedDictionary, OrderedDictionary> DrawingUnitEditCE;

    }
}
