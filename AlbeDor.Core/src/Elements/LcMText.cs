/*
 * Holds a multi-line text element whose styled characters exist in two forms: a coded string,
 * Contents, and lines of LcMTextFragment objects. ExplainToFragment parses Contents into
 * fragments, starting from the TextStyle defaults. ExplainToString turns the fragments back into
 * Contents. Serialisation rebuilds whichever form is missing. Setting Location goes through
 * SetProps into SetProp, which shifts both corners, every line location and every fragment by the
 * same difference. Bounds and selection are built on the box spanned by Firstpoint and Endpoint,
 * and picking also uses the fragment boxes.
 */
using AlbeDor.Core.Enums;
using AlbeDor.Core.Text;
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using ThreeJs4Net;

namespace AlbeDor.Core.Elements
{
    public class LcMText : LcTextElement
    {
        /// <summary>
        /// Backing field for Location. It stays null after the parameterless constructor. Copy and
        /// FromDictionary write it directly, so no corners move and no change events fire there.
        /// </summary>
        Vector2 location = null;
        /// <summary>
        /// Property id that SetProps routes to the Location case of SetProp and that GetProp
        /// answers.
        /// </summary>
        public const int PN_Location = 10180;

        public Vector2 Location
        {
            get
            {

                return location;
            }
            set
            {
                // Goes through SetProps so that SetProp raises the change events and carries the
                // corners, lines and fragments along to the new location.
                SetProps((PN_Location, value));
            }
        }

        /// <summary>
        /// Corner that, together with Endpoint, spans the box used by GetBoundingBox, IncludedByBox
        /// and the constructor's width and height.
        /// </summary>
        public Vector2 Firstpoint;

        /// <summary>
        /// RemoveLineAt moves this corner along Y when the text becomes shorter than its box.
        /// </summary>
        public Vector2 Endpoint;

        public double Rotation { get; set; }

        public double BoxWidth { get; set; }

        public double BoxHeight { get; set; }

        public Box2 Box2D;

        /// <summary>
        /// Running height of the lines. RemoveLineAt subtracts the removed line's spacing from it
        /// and shrinks BoxHeight down to it.
        /// </summary>
        public double Height { get; set; }

        /// <summary>
        /// Base character height. It is the starting height of each parsed fragment, the value a
        /// closing brace restores, and the unit for the \H ratios ExplainToString writes.
        /// </summary>
        public double TextHeight { get; set; }

        /// <summary>
        /// Supplies the default font file, bold, italic, oblique angle and width factor for
        /// parsing, and for deciding which codes ExplainToString must write. Both methods need it
        /// non-null.
        /// </summary>
        public LcTextStyle TextStyle { get; set; }

        /// <summary>
        /// Name FromDictionary uses to look up TextStyle in Document.TextStyles.
        /// </summary>
        public string TextStyleName { get; set; }

        public Alignment TextAlignment { get; set; }

        public Direction TextDirection { get; set; }

        /// <summary>
        /// Lines of fragments. ExplainToFragment appends one line per call and puts every parsed
        /// fragment into it, line breaks included.
        /// </summary>
        public List<LcMTextLine> MTextLines { get; set; } = new List<LcMTextLine>();

        public string Mtext { get; set; }

        public string Typeface;

        /// <summary>
        /// Coded text read by ExplainToFragment. Braces scope style changes, and backslash codes
        /// set font, height, width, oblique angle, tracking, lines and breaks.
        /// </summary>
        public string Contents { get; set; }

        public List<LcMTextFragment> MtextChars { get; set; } = new List<LcMTextFragment>();

        public List<LcMTextIndent> Paragraphs { get; set; } = new List<LcMTextIndent>();
        /// <summary>
        /// 是否显示边框
        /// </summary>
        public bool ShowBorders { get; set; }

        public Alignment TextHorzMode { get; set; }

        public LineSpacingStyle LineSpacingStyle { get; set; } = LineSpacingStyle.AtLeast;

        /// <summary>
        /// Copied onto each line by AddLine and InsertLine, so changing it later does not alter
        /// lines already added.
        /// </summary>
        public double LineSpacingFactor { get; set; } = 1;

        /// <summary>
        /// Raised by one for each character fragment ExplainToFragment creates; codes and line
        /// breaks are not counted. Each parse adds to the existing value.
        /// </summary>
        public int CharCount { get; set; } = 0;

        bool isChange { get; set; } = false;
        /// <summary>
        /// Setting this also sets IsReExplain to the same value, so the two flags differ only when
        /// IsReExplain is written on its own.
        /// </summary>
        public bool IsChange
        {
            get
            {
                return isChange;
            }
            set
            {
                isChange = value;
                this.IsReExplain = value;
            }
        }

        public bool IsReExplain { get; set; } = false;
        /// <summary>
        /// Leaves location null and both corners at the origin.
        /// </summary>
        public LcMText()
        {
            Type = BuiltinElementType.MText;
            Firstpoint = new Vector2(0, 0);
            Endpoint = new Vector2(0, 0);
        }
        /// <summary>
        /// Starts location at the first corner, so later Location changes have an old value to
        /// measure their shift from. Width and height come from the box around both corners.
        /// </summary>
        public LcMText(Vector2 firstPoint, Vector2 endPoint):this()
        {
            this.Firstpoint = firstPoint.Clone();
            this.Endpoint = endPoint.Clone();
            location = Firstpoint.Clone();
            var box2 = new Box2(null, null).SetFromPoints(firstPoint, endPoint);
            this.BoxHeight = box2.Height;
            this.BoxWidth = box2.Width;
        }
        /// <summary>
        /// Builds a plain new instance and fills it through Copy; no Document object creation or
        /// Initilize is involved.
        /// </summary>
        public override LcElement Clone()
        {
            var lcMText = new LcMText();
            lcMText.Copy(this);
            return lcMText;
        }

        /// <summary>
        /// Copies the element state, location, corners, box, heights, style, contents, alignment,
        /// spacing and the lines with their fragments, each with its own locations, so moving the
        /// copy leaves the source in place. The cast throws if src is not an LcMText.
        /// </summary>
        public override void Copy(LcElement src)
        {
            base.Copy(src);
            var lcMText = (LcMText)src;
            // The field is written directly, so no events fire and this element's corners are not
            // shifted before being overwritten below. A null location stays null.
            location = lcMText.Location?.Clone();
            Firstpoint = lcMText.Firstpoint.Clone();
            Endpoint = lcMText.Endpoint.Clone();
            Rotation = lcMText.Rotation;
            BoxWidth = lcMText.BoxWidth;
            BoxHeight = lcMText.BoxHeight;
            Height = lcMText.Height;
            TextHeight = lcMText.TextHeight;
            TextStyle = lcMText.TextStyle;
            TextStyleName = lcMText.TextStyleName;
            Contents = lcMText.Contents;
            Mtext = lcMText.Mtext;
            TextAlignment = lcMText.TextAlignment;
            TextDirection = lcMText.TextDirection;
            LineSpacingStyle = lcMText.LineSpacingStyle;
            LineSpacingFactor = lcMText.LineSpacingFactor;
            ShowBorders = lcMText.ShowBorders;
            CharCount = lcMText.CharCount;
            // Assigning through IsChange also carries the flag into IsReExplain.
            IsChange = lcMText.IsChange;
            MTextLines = lcMText.MTextLines.Select(line =>
            {
                var copy = (LcMTextLine)line.Clone();
                copy.LineLocation = line.LineLocation?.Clone();
                copy.TextLists = line.TextLists.Select(fragment => (LcMTextFragment)fragment.Clone()).ToList();
                return copy;
            }).ToList();
        }

        /// <summary>
        /// The sum passes through the Location setter, so SetProp moves the corners, lines and
        /// fragments by (dx, dy). With no location yet, the offset itself becomes the location and
        /// nothing else moves: Translate(3, 4) leaves location at (3, 4) with the corners
        /// unchanged.
        /// </summary>
        public override void Translate(double dx, double dy)
        {
            if (location != null)
            {
                this.Location += new Vector2(dx, dy);
            }
            else
            {
                this.Location = new Vector2(dx, dy);
            }

            this.ResetBoundingBox();
            
        }

        public override Box2 GetBoundingBox()
        {
            // The box of the two corners only; Rotation is not applied.
            return new Box2(null, null).SetFromPoints(this.Firstpoint, this.Endpoint);
        }

        public override Box2 GetBoundingBox(Matrix3 matrix)
        {
            // Only Firstpoint and Endpoint are transformed, so under a rotation the result is the
            // box of those two points, not of all four corners of the text box.
            return new Box2(null, null).SetFromPoints(matrix.MultiplyPoint(this.Firstpoint), matrix.MultiplyPoint(this.Endpoint));

        }

        public override bool IntersectWithBox(Polygon2d testPoly, List<RefChildElement> intersectChildren = null)
        {
            // Quick reject: if this box and the polygon's box do not overlap, there is no hit.
            Box2 box = this.BoundingBox;
            if (!box.IntersectsBox(testPoly.BoundingBox))
            {
                return false;
            }

            foreach (var lcMTextLine in MTextLines)
            {
                foreach (var lcMTexttFrag in lcMTextLine.TextLists)
                {
                    // A character counts as a hit when its box overlaps the polygon's bounding
                    // box; the polygon's own outline is not tested at this step.
                    if (testPoly.BoundingBox.IntersectsBox(lcMTexttFrag.BoundingBox))
                        return true;
                }
            }

            // With borders shown, the frame also counts: an edge of the box is a hit if it crosses
            // the polygon or lies inside it. Without borders, a pick that misses every character
            // misses the text.
            if (ShowBorders)
            {
                Vector2 leftBottom = box.LeftBottom;
                Vector2 leftTop = box.LeftTop;
                Vector2 rightTop = box.RightTop;
                Vector2 rightBottom = box.RightBottom;
                return Intersect2d.IsPolygonWithLine(testPoly.Points, leftBottom, rightBottom) || Polygon2d.ContainLine(testPoly.Points, leftBottom, rightBottom) || Intersect2d.IsPolygonWithLine(testPoly.Points, rightBottom, rightTop) || Polygon2d.ContainLine(testPoly.Points, rightBottom, rightTop) || Intersect2d.IsPolygonWithLine(testPoly.Points, rightTop, leftTop) || Polygon2d.ContainLine(testPoly.Points, rightTop, leftTop) || Intersect2d.IsPolygonWithLine(testPoly.Points, leftTop, leftBottom) || Polygon2d.ContainLine(testPoly.Points, leftTop, leftBottom);
            }

            return false;
        }

        public override bool IncludedByBox(Polygon2d testPoly, List<RefChildElement> includedChildren = null)
        {
            Box2 box = this.BoundingBox;
            if (!box.IntersectsBox(testPoly.BoundingBox))
            {
                return false;
            }
            // Inclusion is judged on the segment from Firstpoint to Endpoint, the box's diagonal,
            // rather than on the characters.
            return Polygon2d.ContainLine(testPoly.Points, this.Firstpoint, this.Endpoint);
        }

        /// <summary>
        /// When Contents is null, ExplainToString is called first so that Contents can be saved.
        /// The style name is taken from TextStyle, the style the text is drawn with. The keys must
        /// match those read in FromDictionary.
        /// </summary>
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            if (this.Contents == null)
            {
                this.ExplainToString();
            }
            dict.Add("TextStyleName", TextStyle.StyleName);
            dict.Add("TextHeight", TextHeight);
            dict.Add("Mtext", Mtext);
            dict.Add("Contents", Contents);
            dict.Add("LineSpacingFactor", LineSpacingFactor);
            dict.Add("LineSpacingStyle", (int)LineSpacingStyle);
            dict.Add("Rotation", Rotation);
            dict.Add("Location", Location);
            dict.Add("BoxWidth", BoxWidth);
            dict.Add("BoxHeight", BoxHeight);
            dict.Add("Firstpoint", Firstpoint);
            dict.Add("Endpoint", Endpoint);
            // Enums are stored as ints and cast back in FromDictionary, so the numeric values of
            // the Alignment and Direction members must stay stable.
            dict.Add("TextAlignment", (int)TextAlignment);
            dict.Add("TextDirection", (int)TextDirection);
            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);

            TextStyleName = props.GetString("TextStyleName");
            // Needs Document to be set and the name to be present in TextStyles, because
            // ExplainToFragment below reads this style.
            TextStyle = Document.TextStyles[TextStyleName];
            TextHeight = props.GetDouble("TextHeight");
            Mtext = props.GetString("Mtext");
            Contents = props.GetString("Contents");
            LineSpacingFactor = props.GetDouble("LineSpacingFactor");
            LineSpacingStyle = (LineSpacingStyle)props.GetInt("LineSpacingStyle");
            Rotation = props.GetDouble("Rotation");
            // Written to the field so the loaded corners that follow are not shifted and no change
            // events fire.
            location = props.GetVector2("Location");
            BoxWidth = props.GetDouble("BoxWidth");
            BoxHeight = props.GetDouble("BoxHeight");
            Firstpoint = props.GetVector2("Firstpoint");
            Endpoint = props.GetVector2("Endpoint");
            TextAlignment = (Alignment)props.GetInt("TextAlignment");
            TextDirection = (Direction)props.GetInt("TextDirection");
            // Rebuilds the fragments from the loaded Contents, appending one new line to
            // MTextLines. Contents must be non-null at this point.
            this.ExplainToFragment();
        }
        /// <summary>
        /// The line's height starts at 0, and it takes the text's spacing factor and box width as
        /// they are when it is added.
        /// </summary>
        public void AddLine(LcMTextLine lcMTextLine)
        {
            lcMTextLine.Height = 0;
            lcMTextLine.LineSpacingFactor = this.LineSpacingFactor;

            lcMTextLine.Width = this.BoxWidth;
            this.MTextLines.Add(lcMTextLine);
        }

        /// <summary>
        /// Same setup as AddLine. List.Insert throws ArgumentOutOfRangeException when index is
        /// negative or greater than the count.
        /// </summary>
        public void InsertLine(int index,LcMTextLine lcMTextLine)
        {
            lcMTextLine.Height = 0;
            lcMTextLine.LineSpacingFactor = this.LineSpacingFactor;

            lcMTextLine.Width = this.BoxWidth;
            this.MTextLines.Insert(index,lcMTextLine);
        }

        /// <summary>
        /// Shifts each later line by the removed line's spacing and lowers Height by it. If Height
        /// falls below BoxHeight, the box shrinks to Height by moving Endpoint along Y. Example:
        /// BoxHeight 10, Height 12 and spacing 4 give Height 8, offsetY 2, BoxHeight 8 and
        /// Endpoint.Y raised by 2. An out-of-range index throws on the first read, before anything
        /// changes.
        /// </summary>
        public void RemoveLineAt(int index)
        {
            var lineSpacing = this.MTextLines[index].LineSpacing;
            for (int i = index+1; i < this.MTextLines.Count; i++)
            {
                // Only each later line's LineLocation moves; the locations of its fragments are
                // not changed here.
                this.MTextLines[i].LineLocation.Y += lineSpacing;
            }
            Height -= lineSpacing;
            if (Height < BoxHeight)
            {
                var offsetY = BoxHeight - Height;
                this.BoxHeight = Height;
                Endpoint.Add(new Vector2(0,offsetY));
                ResetBoundingBox();
            }
            
            // Removal comes last because the spacing read and the loop above rely on the line
            // still being at its old index.
            this.MTextLines.RemoveAt(index);
         
        }


        /// <summary>
        /// Parses Contents character by character into fragments of one new line, using the style's
        /// values as defaults. A '{' is only counted and a backslash starts a code. Any other
        /// character outside a code becomes a fragment carrying the declared style. Needs TextStyle
        /// and Contents non-null. A '}' with no open brace makes Stack.Pop throw
        /// InvalidOperationException.
        /// </summary>
        public void ExplainToFragment()
        {
            var newMTextLine = new LcMTextLine();
            AddLine(newMTextLine);

            string fontName = TextStyle.FontFileName;
            bool bold = TextStyle.Bold;
            bool italic = TextStyle.Italic;
            double obliqueAngle = TextStyle.ObliqueAngle;
            double widthFactor = TextStyle.WidthFactor;

            // Declared state applied to each new fragment. Codes change single values, and a '}'
            // puts the others back to the defaults.
            string fontDeclaredName = fontName;
            bool boldDeclare = false;
            bool italicDeclare = false;
            bool underlineDeclare = false;
            bool overlineDeclare = false;
            bool strikethroughDeclare = false;
            double currObliqueAngle = obliqueAngle;
            double trackingFactor = 1;
            double currWidthFactor = widthFactor;
            double heightRatio = 1;
            double textHeightDeclare = TextHeight;

            FontManager.GetAllFont();
            // fragSet holds the backslash and letter of the code being read, or '|' and a
            // sub-field letter. consumeSet gathers that code's value characters. bracketSet holds
            // only the open braces.
            var fragSet = new Queue<Char>();
            var consumeSet = new Queue<Char>();
            var bracketSet = new Stack<char>();
            for (int i = 0; i < Contents.Length; i++)
            {
                char c = Contents[i];
                if (c.Equals('{'))
                {
                    bracketSet.Push(c);
                    continue;
                }
                if (c.Equals('}'))
                {
                    // Every '}' restores the defaults, even inside nested braces, so an inner
                    // group's closing also ends the changes made by the outer group.
                    bracketSet.Pop();
                    fontDeclaredName = fontName;
                    boldDeclare = bold;
                    italicDeclare = italic;
                    underlineDeclare = false;
                    overlineDeclare = false;
                    strikethroughDeclare = false;
                    currObliqueAngle = obliqueAngle;
                    currWidthFactor = widthFactor;
                    textHeightDeclare = TextHeight;
                    heightRatio = 1;
                    continue;
                }


                // The letter after the backslash is read at once, so a backslash as the last
                // character makes Contents[++i] throw.
                if (c.Equals('\\'))
                {
                    fragSet.Enqueue(c);
                    c = Contents[++i];
                    fragSet.Enqueue(c);

                    // L, O and K turn underline, overline and strikethrough on, and their
                    // lowercase forms turn them off. These codes take no value, so fragSet is
                    // cleared.
                    switch (fragSet.Last())
                    {
                        case 'L':
                            underlineDeclare = true;
                            fragSet.Clear();
                            break;

                        case 'l':
                            underlineDeclare = false;
                            fragSet.Clear();
                            break;

                        case 'O':
                            overlineDeclare = true;
                            fragSet.Clear();
                            break;

                        case 'o':
                            overlineDeclare = false;
                            fragSet.Clear();
                            break;

                        case 'K':
                            strikethroughDeclare = true;
                            fragSet.Clear();
                            break;

                        case 'k':
                            strikethroughDeclare = false;
                            fragSet.Clear();
                            break;

                        case 'P':
                            // A paragraph break becomes a fragment with text \P and LineBreak set,
                            // kept in the same line. ExplainToString writes its text back as the
                            // same code.
                            var lcMTextFrag = new LcMTextFragment("\\P");
                            lcMTextFrag.LineBreak = true;

                            lcMTextFrag.FontName = fontDeclaredName;
                            lcMTextFrag.Height = textHeightDeclare;
                            lcMTextFrag.Bold = boldDeclare;
                            lcMTextFrag.Italic = italicDeclare;
                            lcMTextFrag.StrikeThrough = strikethroughDeclare;
                            lcMTextFrag.UnderLined = underlineDeclare;
                            lcMTextFrag.OverLined = overlineDeclare;
                            lcMTextFrag.ObliqueAngle = currObliqueAngle;
                            lcMTextFrag.WidthFactor = currWidthFactor;
                            lcMTextFrag.TrackingFactor = trackingFactor;
                            lcMTextFrag.Rotation = Rotation;
                            
                            newMTextLine.TextLists.Add(lcMTextFrag);
                            fragSet.Clear();
                            break;

                        // Other letters keep fragSet filled and continue the outer loop. The
                        // characters that follow are gathered as the code's value until a '|' or
                        // ';'.
                        default:
                            continue;
                    }
                    continue;
                }

                if (fragSet.Count > 0)
                {
                    // '|' ends a font sub-field and starts the next. Example: \fArial|b1|i0|p0;
                    // sets the font name at the first '|', turns bold on at the second and italic
                    // off at the third; the ';' then ends the ignored p field.
                    if (c.Equals('|'))
                    {
                        String consumer = "";
                        while (consumeSet.Count > 0)
                        {
                            consumer += consumeSet.Dequeue();
                        }
                        switch (fragSet.Last())
                        {
                            case 'f':
                                // One fixed font name is replaced by another; any other value is
                                // used as the font name as it stands.
                                if (consumer.Equals("SimSun"))
                                {
                                    fontDeclaredName = "宋体";
                                }
                                else
                                {
                                    fontDeclaredName = consumer;
                                }
                                break;
                            case 'b':
                                // Any value other than "0" turns the flag on, including an empty
                                // one.
                                boldDeclare = (!consumer.Equals("0"));
                                break;
                            case 'i':
                                italicDeclare = (!consumer.Equals("0"));
                                break;
                            case 'c':

                                break;
                            case 'd':

                                break;
                            case 'e':
                                break;
                            default:
                                break;
                        }
                        consumer = "";
                        fragSet.Clear();
                        fragSet.Enqueue(c);
                        // The letter after '|' is read at once, so that fragSet.Last() names the
                        // next sub-field.
                        c = Contents[++i];
                        fragSet.Enqueue(c);
                    }
                    else if (c.Equals(';'))
                    {
                        // ';' ends a code and applies its value. Numbers go through Double.Parse,
                        // so a value that is not a number throws FormatException.
                        String consumer = "";
                        while (consumeSet.Count > 0)
                        {
                            consumer += consumeSet.Dequeue();
                        }
                        switch (fragSet.Last())
                        {
                            case 'Q':
                                currObliqueAngle = Double.Parse(consumer);
                                break;
                            case 'T':
                                trackingFactor = Double.Parse(consumer);
                                break;
                            case 'W':
                                currWidthFactor = Double.Parse(consumer);
                                break;
                            case 'H':
                                // The last character, the 'x' that ExplainToString writes after
                                // the ratio, is cut off before parsing. The ratio scales the
                                // currently declared height: TextHeight 2.5 with \H1.5x; gives
                                // round(3.75, 2) = 3.75, and a second \H2x; before any '}' would
                                // give 7.5.
                                consumer = consumer.Substring(0, consumer.Length - 1);
                                heightRatio = Double.Parse(consumer);
                                textHeightDeclare = Math.Round(textHeightDeclare * heightRatio, 2);

                                break;
                            // The p value is read and ignored; letters with no case here also end
                            // with no effect.
                            case 'p':
                                break;

                        }
                        consumer = "";
                        fragSet.Clear();
                    }
                    else
                    {
                        // Characters inside a code are gathered until the '|' or ';' that ends it.
                        consumeSet.Enqueue(c);
                    }
                }
                else
                {
                    // A plain character becomes its own fragment with the declared style and the
                    // element's Rotation.
                    var lcMFrag = new LcMTextFragment(c.ToString());
                    lcMFrag.Initilize(Document);

                    lcMFrag.FontName = fontDeclaredName;
                    lcMFrag.Height = textHeightDeclare;
                    lcMFrag.Bold = boldDeclare;
                    lcMFrag.Italic = italicDeclare;
                    lcMFrag.StrikeThrough = strikethroughDeclare;
                    lcMFrag.UnderLined = underlineDeclare;
                    lcMFrag.OverLined = overlineDeclare;
                    lcMFrag.ObliqueAngle = currObliqueAngle;
                    lcMFrag.WidthFactor = currWidthFactor;
                    lcMFrag.TrackingFactor = trackingFactor;
                    lcMFrag.Rotation = Rotation;
                    newMTextLine.TextLists.Add(lcMFrag);
                    CharCount++;
                }
            }

            // Marks the text as changed, which also sets IsReExplain.
            IsChange = true;
        }
        /// <summary>
        /// Rebuilds Contents from the fragments of all lines, as the inverse of ExplainToFragment.
        /// Runs of fragments with one style are written as they are when that style is the one
        /// the parser holds at that point, or else inside braces with a code for each property
        /// that differs: font, bold and italic together as one \f code, height as a ratio of
        /// TextHeight, width factor, oblique angle and the three lines. Tracking is not reset by
        /// "}", so it is written whenever it changes. A text whose TextHeight was never set (as
        /// MTEXT leaves it) takes the style's size, as the MTEXT sample text does, so heights can
        /// be written as ratios of it.
        /// </summary>
        public void ExplainToString()
        {
            if (TextHeight == 0)
            {
                TextHeight = TextStyle.TextSize == 0 ? TextStyle.AutoTextSize : TextStyle.TextSize;
            }
            // Before the first "}" the parser has bold and italic off; after it, the style's.
            bool baseBold = false;
            bool baseItalic = false;
            double trackingFactor = 1;
            // Line breaks are fragments whose text is \P, so flattening all lines and appending
            // the texts writes them back as break codes.
            var fragments = MTextLines.SelectMany(line => line.TextLists).ToList();
            var contents = new StringBuilder();
            // i advances only in the copy loop below, so each pass takes one run of equally styled
            // fragments. Example: plain a and b followed by underlined c give ab as it is, then
            // {\Lc}.
            for (int i = 0; i < fragments.Count;)
            {
                var frag = fragments[i];
                int end = i + 1;
                while (end < fragments.Count && fragments[end].FontName == frag.FontName && fragments[end].Bold == frag.Bold
                    && fragments[end].Italic == frag.Italic && fragments[end].Height == frag.Height
                    && fragments[end].WidthFactor == frag.WidthFactor && fragments[end].ObliqueAngle == frag.ObliqueAngle
                    && fragments[end].TrackingFactor == frag.TrackingFactor && fragments[end].UnderLined == frag.UnderLined
                    && fragments[end].OverLined == frag.OverLined && fragments[end].StrikeThrough == frag.StrikeThrough)
                {
                    end++;
                }
                // Example: a run at tracking 1.2 followed by one at 1 writes \T1.2; before the
                // first run and \T1; before the second. The "R" format lets Double.Parse read back
                // the same value.
                if (frag.TrackingFactor != trackingFactor)
                {
                    contents.Append("\\T").Append(frag.TrackingFactor.ToString("R")).Append(';');
                    trackingFactor = frag.TrackingFactor;
                }
                bool fontDiffers = frag.FontName != TextStyle.FontFileName || frag.Bold != baseBold || frag.Italic != baseItalic;
                bool scoped = fontDiffers || frag.Height != TextHeight || frag.WidthFactor != TextStyle.WidthFactor
                    || frag.ObliqueAngle != TextStyle.ObliqueAngle || frag.UnderLined || frag.OverLined || frag.StrikeThrough;
                if (scoped)
                {
                    contents.Append('{');
                    // The parser reads a font sub-field only when "|" ends it, so a closing "p"
                    // field (which it skips) follows the italic one.
                    if (fontDiffers)
                        contents.Append("\\f").Append(frag.FontName).Append("|b").Append(frag.Bold ? '1' : '0')
                            .Append("|i").Append(frag.Italic ? '1' : '0').Append("|p0;");
                    // The parser holds TextHeight here, because earlier scoped runs each closed
                    // with '}'. Example: TextHeight 2.5 and height 3.75 give \H1.5x;, which is
                    // read back as round(2.5 × 1.5, 2) = 3.75. Heights that need more than two
                    // decimals are rounded on the way back.
                    if (frag.Height != TextHeight)
                        contents.Append("\\H").Append((frag.Height / TextHeight).ToString("R")).Append("x;");
                    if (frag.WidthFactor != TextStyle.WidthFactor)
                        contents.Append("\\W").Append(frag.WidthFactor.ToString("R")).Append(';');
                    if (frag.ObliqueAngle != TextStyle.ObliqueAngle)
                        contents.Append("\\Q").Append(frag.ObliqueAngle.ToString("R")).Append(';');
                    if (frag.UnderLined)
                        contents.Append("\\L");
                    if (frag.OverLined)
                        contents.Append("\\O");
                    if (frag.StrikeThrough)
                        contents.Append("\\K");
                }
                // Appends the run's texts and leaves i at end for the next pass.
                for (; i < end; i++)
                {
                    contents.Append(fragments[i].Text);
                }
                if (scoped)
                {
                    contents.Append('}');
                    baseBold = TextStyle.Bold;
                    baseItalic = TextStyle.Italic;
                }
            }
            // Replaces Contents entirely; an element with no fragments gets an empty string.
            Contents = contents.ToString();
        }
        /// <summary>
        /// Answers PN_Location only when the base has no value for the id; other ids pass the base
        /// result through.
        /// </summary>
        protected override object GetProp(int propId)
        {
            var val = base.GetProp(propId);
            if (val == null)
            {
                if (propId == PN_Location)
                    return Location;
                else
                    return val;
            }
            else
                return val;
            
        }

        protected override bool SetProp(int propId, object propVal)
        {
            // Ids the base handles stop here, so the Location case below runs only for ids the
            // base does not take.
            if (base.SetProp(propId, propVal))
                return true;

            if (propId == PN_Location)
            {
                // The before event gets the current and requested values. The field is then
                // written with as, so a value that is not a Vector2 stores null.
                OnPropertyChangedBefore("Location", Location, propVal);
                Vector2 locationBefore = Location;
                location = propVal as Vector2;
                // The corners, lines and fragments (and so the fragment boxes a pick tests) move
                // with the location, by the same difference. A first Location (the old one null)
                // moves nothing.
                Vector2 diff = locationBefore == null ? new Vector2(0, 0) : Location - locationBefore;
                // Example: Location moving from (10, 10) to (15, 12) gives diff (5, 2), which
                // moves Firstpoint (0, 0) to (5, 2) and each line and fragment by the same amount.
                Firstpoint.Add(diff);
                Endpoint.Add(diff);
                foreach (var mTextLine in MTextLines)
                {
                    mTextLine.LineLocation.Add(diff);
                    foreach (var fragment in mTextLine.TextLists)
                    {
                        fragment.Location.Add(diff);
                        fragment.ResetBoundingBox();
                    }
                }
                // The after event gets the old and the new Location.
                OnPropertyChangedAfter("Location", locationBefore, Location);
            }
            this.ResetBoundingBox();
            return true;
        }
    }
}
