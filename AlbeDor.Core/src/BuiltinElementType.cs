/*
 * Builds the catalogue of built-in element kinds as public static ElementType fields. Each field
 * pairs a Guid, a Name string, a display string in DispalyName and, on every entry except Join,
 * the implementing element class in ClassType. Each Guid comes from a braced text literal read by
 * Guid.ParseExact in the "B" format and then passed through GuidExt.ToLcGuid. All of it runs in
 * the type's static initializer on first use, in textual order, and ends by building the All array
 * from fields declared above it. Several entries share a ClassType and a few share a Name, so Guid
 * is the value that separates them.
 */
using AlbeDor.Core.Elements;
using AlbeDor.Core.Elements.Basic;
using AlbeDor.Core.Elements.Dim;

using System;

namespace AlbeDor.Core
{
    /// <summary>
    /// Static holder with no methods. Its fields are public static but not readonly, so any code
    /// can assign a new ElementType to one. All has its slots filled once during initialization, so
    /// reassigning a field afterwards does not change what All holds. If any initializer throws,
    /// for example ParseExact rejecting a literal, the runtime reports it as a
    /// TypeInitializationException on first access, and the class stays unusable for the rest of
    /// the process.
    /// </summary>
    public static class BuiltinElementType
    {
        /// <summary>
        /// Pattern used by every entry. ParseExact with "B" accepts only the 38-character form of
        /// 32 hex digits grouped 8-4-4-4-12, with hyphens, inside braces. A literal of any other
        /// shape throws FormatException while the class is being initialized.
        /// </summary>
        public static ElementType Line = new ElementType {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{2C38B1ED-A011-44C6-A0ED-523A14136910}", "B")),
            Name = "LINE", DispalyName="直线", ClassType = typeof(LcLine) 
        };

        /// <summary>
        /// Line through SpLine keep their declaration order as the first seven slots of All, so
        /// index-based code sees the basic curves first.
        /// </summary>
        public static ElementType Circle = new ElementType {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{70DAC6C6-5866-4F7E-9AF8-5292AE6A6BF5}", "B")),
            Name = "CIRCLE",DispalyName="圆", ClassType = typeof(LcCircle) };

        /// <summary>
        /// Arc maps to its own class, LcArc. It is separate from LcArc3, which covers the
        /// three-dimensional arc with a different class and Guid.
        /// </summary>
        public static ElementType Arc = new ElementType {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{3C4C74E0-C1B8-44A6-AD39-6B9662273395}", "B")),
            Name = "ARC", DispalyName="圆弧",ClassType = typeof(LcArc) };

        /// <summary>
        /// Ray and XLine are distinct kinds with separate classes, LcRay and LcXLine. XLine is also
        /// unrelated to the three-dimensional LcXLine3 entry further down.
        /// </summary>
        public static ElementType Ray = new ElementType {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{FB2AD397-F061-4F2F-AF9D-9467EFC72E46}", "B")),
            Name = "RAY", DispalyName="射线",ClassType = typeof(LcRay) };

        /// <summary>
        /// Two-dimensional construction line. Its Name is the upper-case "XLINE", while the
        /// three-dimensional counterparts use "LcXLine3d".
        /// </summary>
        public static ElementType XLine = new ElementType {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{FCE8DE74-EE09-41C1-B147-E4119BFDB16A}", "B")), 
            Name = "XLINE",DispalyName="构造线",ClassType = typeof(LcXLine) };

        /// <summary>
        /// Ellipse maps to LcEllipse. The three-dimensional ellipse is the separate LcEllipse3
        /// entry with class LcEllipse3d.
        /// </summary>
        public static ElementType Ellipse = new ElementType {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{838D898E-D993-4965-A46C-91757970E351}", "B")),
            Name = "ELLIPSE",DispalyName="椭圆",ClassType =typeof(LcEllipse) };

        /// <summary>
        /// Name here is the mixed-case "SpLine", unlike the upper-case Names around it. Any
        /// case-sensitive comparison on Name has to use this exact spelling.
        /// </summary>
        public static ElementType SpLine = new ElementType {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{D20EA5E1-3957-11D2-A40B-0C5020524378}", "B")),
            Name = "SpLine",DispalyName="样条曲线",ClassType = typeof(LcSpline) };

        /// <summary>
        /// BlockRef is the two-dimensional block reference. BlockRef3 below is a distinct entry
        /// with its own class, LcBlockRef3.
        /// </summary>
        public static ElementType BlockRef = new ElementType {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{A7AABBE6-3247-4072-AC22-FB9BDF57FD6C}", "B")),
            Name = "BLOCKREF", DispalyName="块参照",ClassType = typeof(LcBlockRef) };

        /// <summary>
        /// Name uses mixed case ("ViewRef") rather than upper case, so matching on Name must
        /// respect that spelling.
        /// </summary>
        public static ElementType ViewRef = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{F76B9B7E-177E-4403-A3F2-B0D5A1755D9A}", "B")),
            Name = "ViewRef",
            DispalyName = "视图参照",
            ClassType =typeof(LcViewRef)
        };

        /// <summary>
        /// ViewElement follows ViewRef in All, keeping their declaration order.
        /// </summary>
        public static ElementType ViewElement = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{17E7B852-536A-4BFF-96CA-44DCC65992DA}", "B")),
            Name = "ViewElement",
            DispalyName = "视图元素",
            ClassType = typeof(LcViewElement)
        };

        /// <summary>
        /// In All, XrefRef is listed before ProfileRef, the reverse of their declaration order
        /// here. A position in All therefore does not follow source order.
        /// </summary>
        public static ElementType ProfileRef = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{550A03AD-D7D4-4DDD-B54A-00152398EC03}", "B")),
            Name = "PROFILEREF",
            DispalyName = "轮廓",
            ClassType = typeof(LcProfileRef)
        };

        /// <summary>
        /// XrefRef is placed just after ViewElement in All and before ProfileRef and Drawing.
        /// </summary>
        public static ElementType XrefRef = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{6CAE9C0E-9957-ABC6-9747-9985625EB7C8}", "B")),
            Name = "XREFREF",
            DispalyName = "外部参照",
            ClassType = typeof(LcXrefRef)
        };

        /// <summary>
        /// Two-dimensional group. Group3 is a separate entry backed by LcGroup3, and BlockGroup
        /// uses LcBlockGroup.
        /// </summary>
        public static ElementType Group = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{CB7D6837-1318-4BA5-8F13-053E66963230}", "B")),
            Name = "GROUP",
            DispalyName = "组",
            ClassType = typeof(LcGroup)
        };

        /// <summary>
        /// Unlike Group, BlockGroup is listed near the very end of All, after Composite. Its index
        /// is far from Group's.
        /// </summary>
        public static ElementType BlockGroup = new ElementType {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{CAC568AD-CF59-99D5-3BDA-638986384D15}", "B")),
            Name = "BlockGroup",
            DispalyName = "块组",
            ClassType = typeof(LcBlockGroup)
        };

        /// <summary>
        /// 属性定义
        /// </summary>
        public static ElementType AttributeDefinition = new ElementType()
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{6D89F338-E323-4EFD-AA17-4166555854A5}", "B")),
            Name = "AttributeDefinition",
            DispalyName = "属性定义",
            ClassType = typeof(LcAttributeDefinition)
        };

        /// <summary>
        /// AttributeRef sits in All directly after AttributeDefinition, with a different ClassType
        /// (LcAttributeRef) and Guid.
        /// </summary>
        public static ElementType AttributeRef = new ElementType()
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{D41CF555-30B1-4854-B3A2-A02EF2A35722}", "B")),
            Name = "AttributeRef",
            DispalyName = "属性定义",
            ClassType = typeof(LcAttributeRef)
        };

        /// <summary>
        /// 引线标注 
        /// </summary>
        public static ElementType MLeader = new ElementType {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{2A38B1ED-A011-44C6-A0ED-523A14237910}", "B")),
            Name = "MLeader", DispalyName="引线标注",ClassType = typeof(LcMLeader) };
            /// <summary>
            /// 组合元素
            /// </summary>
        public static ElementType Composite = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{A68EF9B9-89FF-CA36-3E06-A43084F897C7}", "B")),
            Name = "COMPOSITE",
            DispalyName = "组合元素",
            ClassType = typeof(LcComposite)
        };

        /// <summary>
        /// 多段线
        /// </summary>
        public static ElementType PloyLine = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{4EAD3C04-19DA-4E6D-9447-87FBEE7205DF}", "B")),
            Name = "POLYLINE",
            DispalyName = "多段线",
            ClassType = typeof(LcPolyLine)
        };
        /// <summary>
        /// 多边形
        /// </summary>
        public static ElementType Polygon = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{4EAD3C04-19DA-4E6D-9447-87FBEE9205DF}", "B")),
            Name = "POLYGON",
            DispalyName = "多边形",
            ClassType = typeof(LcPolyLine)
        };

        /// <summary>
        /// Solid maps to LcSolid and is unrelated to SUSolid, which uses LcSUSolid3d and a separate
        /// Guid.
        /// </summary>
        public static ElementType Solid = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{2B27BC2E-9FDF-4AB0-B5EC-3FA72197B1BD}", "B")),
            Name = "SOLID",
            DispalyName = "实线",
            ClassType = typeof(LcSolid)
        };

        /// <summary>
        /// Rectang shares ClassType LcPolyLine with PloyLine, Polygon and Rec2d. Of these four,
        /// only PloyLine is in All, so a first-match search of All by ClassType LcPolyLine returns
        /// PloyLine.
        /// </summary>
        public static ElementType Rectang = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{4EAD3C04-19DA-4E6D-9447-87FBEE9209DF}", "B")),
            Name = "RECTANG",
            DispalyName = "矩形",
            ClassType = typeof(LcPolyLine)
        };
        /// <summary>
        /// Rec2d's Name is mixed case ("Rec2d"). Among the four LcPolyLine-backed entries, Guid,
        /// Name and DispalyName differ, but ClassType does not, so the class alone cannot tell
        /// which of them an element was created as.
        /// </summary>
        public static ElementType Rec2d = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{974D95E1-9A33-4BC9-B3EE-169C6F090E36}", "B")),
            Name = "Rec2d",
            DispalyName = "四边形",
            ClassType = typeof(LcPolyLine)
        };

        /// <summary>
        /// 圆头线
        /// </summary>
        public static ElementType RoLine = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{6F9619FF-8B86-D011-B42D-00C04FC964FF}", "B")),
            Name = "ROLLINE",
            DispalyName = "圆头线",
            ClassType = typeof(LcRoLine)
        };

        /// <summary>
        /// 直径标注
        /// </summary>
        public static ElementType DimDiametric = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{D20EA4E1-3957-11D2-A40B-0C5020524153}", "B")),
            Name = "DDILiINE",
            DispalyName = "直径标注",
            ClassType = typeof(DimDiametric) };

        /// <summary>
        /// 区域覆盖
        /// </summary>
        public static ElementType WipeOut = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{D20EA4E1-3957-11D2-A40B-0C5020624254}", "B")),
            Name = "WipeOut",
            DispalyName = "区域覆盖",
            ClassType = typeof(LcWipeOut)
        };

        /// <summary>
        /// 指向索引
        /// </summary>
        public static ElementType DimPointIndex = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{D20EA5E1-3957-11D2-A40B-0C5020524328}", "B")),
            Name = "DimPointIndex",
            DispalyName = "指向索引",
            ClassType = typeof(DimPointIndex)
        };

        /// <summary>
        /// 剖切索引
        /// </summary>
        public static ElementType DimSectIndex = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{3BEE9DBD-8B22-3A6D-FC91-F225E7BE5CEE}", "B")),
            Name = "DimSectIndex",
            DispalyName = "剖切索引",
            ClassType = typeof(DimSectIndex)
        };

        /// <summary>
        /// 剖切符号
        /// </summary>
        public static ElementType DimSectIon = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{4A04B394-EEC5-6FB4-8CDB-20F4ABA8D0D6}", "B")),
            Name = "DimSectIon",
            DispalyName = "剖切符号",
            ClassType = typeof(DimSectIon)
        };

        /// <summary>
        /// 详图剖切
        /// </summary>
        public static ElementType DimDetailCutting = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{5604E581-347A-47CE-B70F-025A2E975867}", "B")),
            Name = "DimDetailCutting",
            DispalyName = "详图剖切",
            ClassType = typeof(DimDetailCutting)
        };

        /// <summary>
        /// 坐标标注
        /// </summary>
        public static ElementType DimOrdinate = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{D20EA5E1-3957-11D2-A40B-0C5020522590}", "B")),
            Name = "DIMORDINATE",
            DispalyName = "坐标标注",
            ClassType = typeof(DimOrdinate)
        };

        /// <summary>
        /// 文字
        /// </summary>
        public static ElementType Text = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{45B098C1-CA00-4901-B448-C89DC043A189}", "B")),
            Name = "Text",
            DispalyName = "文字",
            ClassType = typeof(LcText)
        };

        /// <summary>
        /// 索引图名
        /// </summary>
        public static ElementType DimTextIndex = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{E57E7C38-3371-4EEB-9178-B5012EA341B0}", "B")),
            Name = "TextIndex",
            DispalyName = "索引图名",
            ClassType = typeof(DimTextIndex)
        };


        /// <summary>
        /// 轴网标注
        /// </summary>
        public static ElementType DimAxis = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{22C26EA7-8BF6-42E2-B38E-06EEAFDCEB62}", "B")),
            Name = "DimAxis",
            DispalyName = "轴网标注",
            ClassType = typeof(DimAxis)
        };

        /// <summary>
        /// 折弯
        /// </summary>
        public static ElementType DimJogged = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{45B098C1-CA00-4901-B448-C89DC043A865}", "B")),
            Name = "DIMJOGGED",
            DispalyName = "折弯",
            ClassType = typeof(DimRadialLarge)
        };

        /// <summary>
        /// Point maps to LcPoint. BasePoint, MetrolBasePoint and BasePoint3d are separate kinds
        /// with their own classes.
        /// </summary>
        public static ElementType Point = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{38B075C1-CA00-4901-B448-C68DC234A183}", "B")),
            Name = "POINT",
            DispalyName = "点",
            ClassType = typeof(LcPoint)
        };

        /// <summary>
        /// BasePoint is the two-dimensional locating point with class LcBasePoint. The
        /// three-dimensional one is BasePoint3d with class LcBasePoint3d.
        /// </summary>
        public static ElementType BasePoint = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{66B098C1-CA00-4901-B448-C89DC043A183}", "B")),
            Name = "BASEPOINT",
            DispalyName = "定位点",
            ClassType = typeof(LcBasePoint)
        };
        
        /// <summary>
        /// 地铁站点定位
        /// </summary>
        public static ElementType MetrolBasePoint = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{8CA062E6-2403-47E1-8D9E-BA52C49D2459}", "B")),
            Name = "METROLBASEPOINT",
            DispalyName = "地铁站定位点",
            ClassType = typeof(LcMetroBasePoint)
        };

        /// <summary>
        /// DirectComponent is not listed in All, and neither is ComponentRef below it. Code that
        /// enumerates All never reaches these two, though each stays reachable through its field.
        /// </summary>
        public static ElementType DirectComponent = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{238CD690-0F68-4EBE-A7AB-D9901226C364}", "B")),
            Name = "DIRECTCOMPONENT",
            DispalyName = "直接组件",
            ClassType = typeof(DirectComponent)
        };

        /// <summary>
        /// 组件参照
        /// </summary>
        public static ElementType ComponentRef = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{D4475D15-179F-4B45-B3B1-2FC8E018C7DA}", "B")),
            Name = "COMPONENTREF",
            DispalyName = "组件参照",
            ClassType = typeof(LcComponentInstance)
        };

        /// <summary>
        /// DimRotated and DimAligned are adjacent in All and map to classes of the same names.
        /// </summary>
        public static ElementType DimRotated = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{149C5A9E-5653-48F0-A7DE-59102103C5A2}", "B")),
            Name = "DIMROTATED",
            DispalyName = "线性标注",
            ClassType = typeof(DimRotated)
        };
        
        /// <summary>
        /// DimAligned has its own Guid and class, distinct from the three-dimensional
        /// DimLengthObject3.
        /// </summary>
        public static ElementType DimAligned = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{69A9FB6D-3470-4BFD-8C34-842FE3F65753}", "B")),
            Name = "DIMALIGNED",
            DispalyName = "对齐标注",
            ClassType = typeof(DimAligned)
        };

        /// <summary>
        /// Point-by-point dimension. Its Name repeats the field name in upper case, as for most
        /// two-dimensional entries.
        /// </summary>
        public static ElementType DimPointByPoint = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{DA58D0FA-38D3-8F3C-8B41-561DA34BB6DE}", "B")),
            Name = "DIMPOINTBYPOINT",
            DispalyName = "逐点标注",
            ClassType = typeof(DimPointByPoint)
        };

        /// <summary>
        /// DimLeader is backed by its own class and is a different kind from QLeader and MLeader.
        /// </summary>
        public static ElementType DimLeader = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{DA21D9FA-22D3-8F1C-8B51-541DA98BB3DE}", "B")),
            Name = "DIMLEADER",
            DispalyName = "引出标注",
            ClassType = typeof(DimLeader)
        };

        /// <summary>
        /// Name is mixed case ("DimCompass"). In All it appears late, after DoorWindowTable, not
        /// among the other Dim entries.
        /// </summary>
        public static ElementType DimCompass = new ElementType() { 
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{21FB7C37-D80D-43DC-A82B-10D2A3DF4DA2}", "B")),
            Name = "DimCompass",
            DispalyName = "指北针",
            ClassType = typeof(DimCompass)
        };
        /// <summary>
        /// 箭头引注（连续标注）
        /// </summary>
        public static ElementType DimArrow = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{DA35D1FA-12D6-7F1C-1B27-871DA68BB3DE}", "B")),
            Name = "DIMARROW",
            DispalyName = "箭头引注",
            ClassType = typeof(DimArrow)
        };


        /// <summary>
        /// QLeader uses class LcQLeader. MLeader uses LcMLeader and is listed at the end of All, so
        /// the two leader kinds do not sit together.
        /// </summary>
        public static ElementType QLeader = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{2C38B1ED-A011-44C6-A0ED-523A14130571}", "B")),
            Name = "QLEADER",
            DispalyName = "引线",
            ClassType = typeof(LcQLeader)
        };

        /// <summary>
        /// DimRadial uses class DimRadial. DimJogged below maps to a different class,
        /// DimRadialLarge.
        /// </summary>
        public static ElementType DimRadial = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{2C38B1ED-A011-44C6-A0ED-523A14139281}", "B")),
            Name = "DIMRADIAL",
            DispalyName = "半径标注",
            ClassType = typeof(DimRadial)
        };


        /// <summary>
        /// 图框
        /// </summary>
        public static ElementType Drawing = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact(" {306237F7-076F-B036-84EE-DB231CF0101A}", "B")),
            Name = "DRAWING",
            DispalyName = "图框",
            ClassType = typeof(LcDrawing),
        };

        /// <summary>
        /// Two-dimensional arc-length dimension. DimArcLengthObject3 and LcArcLengthDimension3 are
        /// separate three-dimensional entries with other classes.
        /// </summary>
        public static ElementType DimArc = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{70012FDD-640F-C28D-14A4-E9ED5B4DDB28}", "B")),
            Name = "DimArc",
            DispalyName = "弧长标注",
            ClassType = typeof(DimArc)
        };
        /// <summary>
        /// DimAngular, DimPoint3Angular and DimLineAngular have Guid literals that differ only in
        /// the last group. Editing any one of them must keep all three distinct.
        /// </summary>
        public static ElementType DimAngular = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{ADA176AD-AAD6-A98C-341E-B57A3A24143B}", "B")),
            Name = "DimAngular",
            DispalyName = "角度标注",
            ClassType = typeof(DimAngular)
        };

        /// <summary>
        /// In All, DimPoint3Angular comes after DimLineAngular, not in declaration order.
        /// </summary>
        public static ElementType DimPoint3Angular = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{ADA176AD-AAD6-A98C-341E-B57A3A24157B}", "B")),
            Name = "DimPoint3Angular",
            DispalyName = "3点角度标注",
            ClassType = typeof(DimPoint3Angular)
        };

        /// <summary>
        /// DimLineAngular is listed in All between DimAngular and DimPoint3Angular.
        /// </summary>
        public static ElementType DimLineAngular = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{ADA176AD-AAD6-A98C-341E-B57A3A24126B}", "B")),
            Name = "DimLineAngular",
            DispalyName = "直线角度标注",
            ClassType = typeof(DimLineAngular)
        };
        /// <summary>
        /// 标高标注
        /// </summary>
        public static ElementType DimElevation = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{E9AD59E0-A70C-E9D7-D73B-48E82AD36E14}", "B")),
            Name = "DimElevation",
            DispalyName = "标高标注",
            ClassType = typeof(LcDimElevation)
        };

        /// <summary>
        /// 详图指示框
        /// </summary>
        public static ElementType DetailIndicatorBox = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{ADA251AD-AAD2-A98C-361E-B47A3A22141B}", "B")),
            Name = "DetailIndicatorBox",
            DispalyName = "详图指示框",
            ClassType = typeof(DetailIndicatorBox)
        };

        /// <summary>
        /// DetailViewFrame and LocalDetailViewFrame are adjacent in All, after LcRadialDimension3.
        /// </summary>
        public static ElementType DetailViewFrame = new ElementType()
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{6061A842-D3FB-4AD7-915D-0E24ACB75424}", "B")),
            Name = "DetailViewFrame",
            DispalyName = "详图框",
            ClassType = typeof(DetailViewFrame)
        };
        /// <summary>
        /// LocalDetailViewFrame has its own class and Guid. It does not share ClassType with
        /// DetailViewFrame.
        /// </summary>
        public static ElementType LocalDetailViewFrame = new ElementType()
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{ACF53896-4355-45AD-907D-BDC16C2779C8}", "B")),
            Name = "LocalDetailViewFrame",
            DispalyName = "局部详图框",
            ClassType = typeof(LocalDetailViewFrame)
        };

        /// <summary>
        /// 多行文本
        /// </summary>
        public static ElementType MText = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{D20EA5E1-3957-11D2-A40B-0C5020524678}", "B")),
            Name = "MText",
            DispalyName = "多行文本",
            ClassType = typeof(LcMText)
        };

        /// <summary>
        /// 表格
        /// </summary>
        public static ElementType Table = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{DE9E3E46-C25F-4273-B988-41C1CE2A0D4E}", "B")),
            Name = "Table",
            DispalyName = "表格",
            ClassType = typeof(LcTable)
        };

        /// <summary>
        /// DoorWindowTable uses LcDoorWindowTable, a class separate from Table's LcTable. It
        /// follows Table in All.
        /// </summary>
        public static ElementType DoorWindowTable = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{E8B8E209-4182-4006-BB57-EB2F7234F9DD}", "B")),
            Name = "DoorWindowTable",
            DispalyName = "门窗表",
            ClassType = typeof(LcDoorWindowTable)
        };
        /// <summary>
        /// 轴线
        /// </summary>
        public static ElementType AxisLine = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{2D35FD98-25FC-8F93-49C4-DAEEB3D7B528}", "B")),
            Name = "AxisLine",
            DispalyName = "轴线",
            ClassType = typeof(LcAxisLine)
        };
        /// <summary>
        /// Join is the only entry here that assigns no ClassType, so its ClassType is whatever
        /// ElementType leaves by default. It is still in All, so any code reading ClassType from
        /// All entries meets this case.
        /// </summary>
        public static ElementType Join = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{E73F3A18-2571-7F59-1AB4-08FDB3FBDE89}", "B")),
            Name = "Join", DispalyName="合并"
        };

        /// <summary>
        /// RasterImage sets all four properties on two lines. It is listed in All after Join.
        /// </summary>
        public static ElementType RasterImage = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{A0D6B655-2D40-42CE-BA74-5121A41CD851}", "B")),
            Name = "RasterImage", DispalyName = "光栅图像", ClassType = typeof(LcRasterImage)
        };
        /// <summary>
        /// Hatch maps to LcHatch. In All it comes before GeneralComponentInstance.
        /// </summary>
        public static ElementType Hatch = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{76CFADF7-1716-EDA6-A599-07310EA10220}", "B")),
            Name = "Hatch",
            DispalyName = "填充",
            ClassType = typeof(LcHatch)
        };

        /// <summary>
        /// 阵列
        /// </summary>
        public static ElementType Arrays = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{76CFADF7-1716-EDA6-A588-07410EA10830}", "B")),
            Name = "Arrays",
            DispalyName = "阵列",
            ClassType = typeof(LcArray)
        };
        /// <summary>
        /// 阵列矩形
        /// </summary>
        public static ElementType ArrayRect = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{CB7D6856-1318-4BA5-8F22-053E56967220}", "B")),
            Name = "ArrayRect",
            DispalyName = "阵列矩形",
            ClassType = typeof(LcArrayRect)
        };
        /// <summary>
        /// 阵列环形
        /// </summary>
        public static ElementType ArrayPolar = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{CB7D6856-1238-4BA5-8F87-053E34567220}", "B")),
            Name = "ArrayPolar",
            DispalyName = "阵列环形",
            ClassType = typeof(LcArrayPolar)
        };

        /// <summary>
        /// 截面轮廓
        /// </summary>
        public static ElementType Section = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{2C38B1ED-A011-44C6-A0ED-523A14131272}", "B")),
            Name = "Section",
            DispalyName="截面轮廓",
            ClassType = typeof(LcSection)
        };

        /// <summary>
        /// Field name, Name ("LayoutViewport") and ClassType (LcPViewport) differ here. A lookup by
        /// Name must use "LayoutViewport", not the class name.
        /// </summary>
        public static ElementType LayoutViewport = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{FF5C1C09-CC4E-435B-9C10-C7CFEC258B7D}", "B")),
            Name = "LayoutViewport",
            DispalyName = "布局视口",
            ClassType = typeof(LcPViewport)            
        };

        /// <summary>
        /// GeneralComponentInstance's Name and ClassType share the field's own identifier.
        /// </summary>
        public static ElementType GeneralComponentInstance = new ElementType()
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{1B3BFEE7-93F4-45F9-A7F4-B4619EF798CC}", "B")),
            Name = "GeneralComponentInstance",
            DispalyName = "常规模型",
            ClassType = typeof(GeneralComponentInstance)
        };




        /// <summary>
        /// From Extrude through Mass, each entry's Name equals the simple name of its ClassType,
        /// such as "LcExtrude3d" for LcExtrude3d. As a result, entries sharing a class also share a
        /// Name.
        /// </summary>
        public static ElementType Extrude = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{4B4446AD-48D4-44A4-BEC5-0A4130BEAE5C}", "B")),
            Name = "LcExtrude3d",
            DispalyName = "拉伸体",
            ClassType = typeof(LcExtrude3d)
        };

        /// <summary>
        /// SUSolid's Name and ClassType are both LcSUSolid3d. In All it is listed near the end, not
        /// beside Extrude.
        /// </summary>
        public static ElementType SUSolid = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{6D96E9DE-A7A2-F777-B8CA-F78CF176449A}", "B")),
            Name = "LcSUSolid3d", DispalyName = "SU实体",
            ClassType = typeof(LcSUSolid3d)
        };

        /// <summary>
        /// Extrude_Rvt is a separate kind from Extrude, with its own class LcRvtExtrude3d and Guid.
        /// </summary>
        public static ElementType Extrude_Rvt = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{AD7F008F-A6EF-4AD5-A8E9-6C72EA1AA642}", "B")),
            Name = "LcRvtExtrude3d",
            DispalyName = "拉伸体_Rvt",
            ClassType = typeof(LcRvtExtrude3d)
        };

        /// <summary>
        /// AlignmentConstraint, LockConstraint and GeometricConstraint are consecutive in All, each
        /// with its own constraint class.
        /// </summary>
        public static ElementType AlignmentConstraint = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{2FBC7A83-5C6D-4F4D-8D3F-01A3A4E5B6C7}", "B")),
            Name = "LcAlignmentConstraint",
            DispalyName = "对齐约束",
            ClassType = typeof(LcAlignmentConstraint)
        };

        /// <summary>
        /// LockConstraint maps to LcLockConstraint. Its Name is the class name.
        /// </summary>
        public static ElementType LockConstraint = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{6A0CCB4A-B1D1-4D32-9B55-66E8D92A13F5}", "B")),
            Name = "LcLockConstraint",
            DispalyName = "锁定约束",
            ClassType = typeof(LcLockConstraint)
        };

        /// <summary>
        /// GeometricConstraint maps to LcGeometricConstraint, and its Name is the class name.
        /// </summary>
        public static ElementType GeometricConstraint = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{E8B6D1C1-9F6A-4C8D-B61F-8836F6A4D2A1}", "B")),
            Name = "LcGeometricConstraint",
            DispalyName = "几何约束",
            ClassType = typeof(LcGeometricConstraint)
        };

        /// <summary>
        /// Loft, Revolve, Blend, SweptBlend and Mesh keep their declaration order in All.
        /// </summary>
        public static ElementType Loft = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{4F659381-A515-4A39-850F-E29697F664EF}", "B")),
            Name = "LcLoft3d",
            DispalyName = "放样体",
            ClassType = typeof(LcLoft3d)
        };

        /// <summary>
        /// Revolve is backed by LcRevolve3d, and its Name matches that class name.
        /// </summary>
        public static ElementType Revolve = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{EEEA5866-1E55-4796-89C0-85C7A3E21104}", "B")),
            Name = "LcRevolve3d",
            DispalyName = "旋转体",
            ClassType = typeof(LcRevolve3d)
        };

        /// <summary>
        /// Blend and SweptBlend are distinct kinds with separate classes, LcBlend3d and
        /// LcSweptBlend3d.
        /// </summary>
        public static ElementType Blend = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{2F1F9CCA-65A9-4D28-858A-9F745157D571}", "B")),
            Name = "LcBlend3d",
            DispalyName = "融合体",
            ClassType = typeof(LcBlend3d)
        };

        /// <summary>
        /// SweptBlend is listed in All between Blend and Mesh.
        /// </summary>
        public static ElementType SweptBlend = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{95681105-1175-4472-8B10-1DA03B988599}", "B")),
            Name = "LcSweptBlend3d",
            DispalyName = "融合放样",
            ClassType = typeof(LcSweptBlend3d)
        };

        /// <summary>
        /// Mesh uses LcMesh3d. Its Name is the class name, as for the other three-dimensional
        /// entries.
        /// </summary>
        public static ElementType Mesh = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{4FE67E8D-7C33-4C0D-936E-2C4993A5CA10}", "B")),
            Name = "LcMesh3d",
            DispalyName = "网格体",
            ClassType = typeof(LcMesh3d)
        };

        /// <summary>
        /// WorkPlane and SketchPlane are separate kinds with separate classes, LcWorkPlane3d and
        /// LcSketchPlane.
        /// </summary>
        public static ElementType WorkPlane = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{FC2ACBD4-C2BD-4305-9F03-C9F94728197C}", "B")),
            Name = "LcWorkPlane3d",
            DispalyName = "工作平面",
            ClassType = typeof(LcWorkPlane3d)
        };

        /// <summary>
        /// SketchPlane's Name is "LcSketchPlane" with no 3d suffix, matching its class name
        /// exactly.
        /// </summary>
        public static ElementType SketchPlane = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{7A1B2C3D-4E5F-6A7B-8C9D-0E1F2A3B4C5D}", "B")),
            Name = "LcSketchPlane",
            DispalyName = "草图平面",
            ClassType = typeof(LcSketchPlane)
        };

        /// <summary>
        /// BasePoint3d is separate from the two-dimensional BasePoint and from MetrolBasePoint.
        /// Each has its own class and Guid.
        /// </summary>
        public static ElementType BasePoint3d = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{695CF9FA-E5A6-4BE0-809E-FBC519C6ABEF}", "B")),
            Name = "LcBasePoint3d",
            DispalyName = "三维定位点",
            ClassType = typeof(LcBasePoint3d)
        };

        /// <summary>
        /// Profile3d (class LcProfile3d) is a different kind from the two-dimensional ProfileRef
        /// (class LcProfileRef).
        /// </summary>
        public static ElementType Profile3d = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{3E583C34-C251-4818-A67D-DEC330F60352}", "B")),
            Name = "LcProfile3d",
            DispalyName = "三维轮廓",
            ClassType = typeof(LcProfile3d)
        };

        /// <summary>
        /// PushPull is listed in All just before WipeOut.
        /// </summary>
        public static ElementType PushPull = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{2A9038E2-EDE0-48E7-96D7-72B8CB223C13}", "B")),
            Name = "LcPushPull3d",
            DispalyName = "推拉体",
            ClassType = typeof(LcPushPull3d)
        };
        /// <summary>
        /// Array3 is the three-dimensional array kind, distinct from the two-dimensional Arrays,
        /// ArrayRect and ArrayPolar, which use other classes.
        /// </summary>
        public static ElementType Array3 = new ElementType()
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{E0B6E255-9E04-4230-A446-7C648F6EC4E4}", "B")),
            Name = "LcArray3",
            DispalyName = "三维阵列",
            ClassType = typeof(LcArray3)
        };
        /// <summary>
        /// In All, RectangularArray3 and LinearArray3 follow BlockRef3 rather than Array3.
        /// </summary>
        public static ElementType RectangularArray3 = new ElementType()
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{43BD5996-12CE-40E6-8F83-3BE4C179182D}", "B")),
            Name = "LcRectangularArray3",
            DispalyName = "三维矩形阵列",
            ClassType = typeof(LcRectangularArray3)
        };
        /// <summary>
        /// LinearArray3 uses its own class, LcLinearArray3, not LcArray3.
        /// </summary>
        public static ElementType LinearArray3 = new ElementType()
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{916211F9-86B7-42A0-8848-4B14F406B54B}", "B")),
            Name = "LcLinearArray3",
            DispalyName = "三维线性阵列",
            ClassType = typeof(LcLinearArray3)
        };
        /// <summary>
        /// BlockRef3 is the three-dimensional block reference with class LcBlockRef3. Group3 below
        /// uses a different class.
        /// </summary>
        public static ElementType BlockRef3 = new ElementType()
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{A182314B-06D4-43CB-BBB4-20830AB7F9EE}", "B")),
            Name = "LcBlockRef3",
            DispalyName = "三维块参照",
            ClassType = typeof(LcBlockRef3)
        };
        /// <summary>
        /// Group3 is listed in All after LcReferLine3, not next to BlockRef3.
        /// </summary>
        public static ElementType Group3 = new ElementType()
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{A42E2EFF-18A3-460F-BCB1-FCE5CE2FBEFB}", "B")),
            Name = "LcGroup3",
            DispalyName = "三维块参照",
            ClassType = typeof(LcGroup3)
        };
        /// <summary>
        /// From here to DimLineArrayObject3, field names end in "Object3" while Name and ClassType
        /// drop "Object", as in LcDimension3. Lookups by Name must use the class-style spelling.
        /// </summary>
        public static ElementType DimObject3 = new ElementType()
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{291BC22D-EAD6-4054-915C-15DA0DBBBC62}", "B")),
            Name = "LcDimension3",
            DispalyName = "三维标注",
            ClassType = typeof(LcDimension3)
        };
        /// <summary>
        /// DimLengthObject3's Name is "LcDimLine3", the same as its class name.
        /// </summary>
        public static ElementType DimLengthObject3 = new ElementType()
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{5D19DADE-5CB5-4FDE-A8FC-334317D2B077}", "B")),
            Name = "LcDimLine3",
            DispalyName = "三维对齐标注",
            ClassType = typeof(LcDimLine3)
        };
        /// <summary>
        /// DimArcObject3 maps to LcDimArc3, a class separate from LcRadialDimension3's.
        /// </summary>
        public static ElementType DimArcObject3 = new ElementType()
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{ABBBAE83-53E1-4B7F-A484-E539590C24B6}", "B")),
            Name = "LcDimArc3",
            DispalyName = "三维半径标注",
            ClassType = typeof(LcDimArc3)
        };
        /// <summary>
        /// DimCircleObject3 uses LcDimCircle3. Its Guid is the only link to any stored data, since
        /// Name repeats the class name.
        /// </summary>
        public static ElementType DimCircleObject3 = new ElementType()
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{1F6306CD-3610-4666-8ABC-9F33912C2804}", "B")),
            Name = "LcDimCircle3",
            DispalyName = "三维直径标注",
            ClassType = typeof(LcDimCircle3)
        };
        /// <summary>
        /// DimAngleObject3 uses LcDimAngle3, separate from LcAngularDimension3 declared later.
        /// </summary>
        public static ElementType DimAngleObject3 = new ElementType()
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{05D45F85-9276-4422-A008-5F4B78DEEE68}", "B")),
            Name = "LcDimAngle3",
            DispalyName = "三维角度标注",
            ClassType = typeof(LcDimAngle3)
        };
        /// <summary>
        /// DimArcLengthObject3 uses LcDimArcLength3, a class distinct from LcArcLengthDimension3's.
        /// </summary>
        public static ElementType DimArcLengthObject3 = new ElementType()
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{B2C4EFA2-DAE1-4ACC-A749-90C02FBAFFFF}", "B")),
            Name = "LcDimArcLength3",
            DispalyName = "三维角度标注",
            ClassType = typeof(LcDimArcLength3)
        };
        /// <summary>
        /// DimLineArrayObject3 is the last of the "Object3" dimension entries in All.
        /// </summary>
        public static ElementType DimLineArrayObject3 = new ElementType()
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{03BD1667-B333-4956-8778-EBACE9E93CD6}", "B")),
            Name = "LcDimLineArray3",
            DispalyName = "三维线性连续标注",
            ClassType = typeof(LcDimLineArray3)
        };
        /// <summary>
        /// Both Name and ClassType here are shared with LcAuxiliaryLine3, so of the four properties
        /// only Guid and DispalyName differ between the two entries.
        /// </summary>
        public static ElementType LcXLine3 = new ElementType()
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{E08B9B8C-D28D-FA22-E685-DAE72ABEC831}", "B")),
            Name = "LcXLine3d",
            DispalyName = "三维构造线",
            ClassType = typeof(LcXLine3d)
        };

        /// <summary>
        /// Same Name and class as LcXLine3. An element's ClassType alone cannot reveal which of the
        /// two kinds it was created under.
        /// </summary>
        public static ElementType LcAuxiliaryLine3 = new ElementType()
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{671A8B0D-D9B2-FF02-7C3E-A573529B1981}", "B")),
            Name = "LcXLine3d",
            DispalyName = "三维辅助线",
            ClassType = typeof(LcXLine3d)
        };

        /// <summary>
        /// LcCurve3 shares Name "LcCurve3d" and class LcCurve3d with LcReferCurve3. Both are in
        /// All, and LcCurve3 comes first, so a first-match search by Name or ClassType returns
        /// LcCurve3.
        /// </summary>
        public static ElementType LcCurve3 = new ElementType()
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{3C670F8E-A000-482F-B5F1-5FCD7B04DC0D}", "B")),
            Name = "LcCurve3d",
            DispalyName = "三维模型线",
            ClassType = typeof(LcCurve3d)
        };
        /// <summary>
        /// LcLine3 shares Name "LcLine3d" and class LcLine3d with LcReferLine3. LcLine3 is earlier
        /// in All and wins any first-match search on those properties.
        /// </summary>
        public static ElementType LcLine3 = new ElementType()
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{65795F12-6AB2-40AF-8183-CF4943438555}", "B")),
            Name = "LcLine3d",
            DispalyName = "三维直线",
            ClassType = typeof(LcLine3d)
        };
        /// <summary>
        /// LcArc3 uses LcArc3d. It is unrelated to the two-dimensional Arc and its class LcArc.
        /// </summary>
        public static ElementType LcArc3 = new ElementType()
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{485899F3-8ABD-4176-8CFB-1D8BCC7C4062}", "B")),
            Name = "LcArc3d",
            DispalyName = "三维圆弧",
            ClassType = typeof(LcArc3d)
        };

        /// <summary>
        /// LcCircle3 uses LcCircle3d. It is unrelated to the two-dimensional Circle and its class
        /// LcCircle.
        /// </summary>
        public static ElementType LcCircle3 = new ElementType()
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{B3250709-2F6F-4CFD-9A17-7DC3289C24BA}", "B")),
            Name = "LcCircle3d",
            DispalyName = "三维圆",
            ClassType = typeof(LcCircle3d)
        };

        /// <summary>
        /// LcEllipse3 maps to LcEllipse3d, and its Guid and Name separate it from LcCircle3.
        /// </summary>
        public static ElementType LcEllipse3 = new ElementType()
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{AECA5A5D-DAB9-4388-B0BA-07849873AF60}", "B")),
            Name = "LcEllipse3d",
            DispalyName = "三维圆",
            ClassType = typeof(LcEllipse3d)
        };
        /// <summary>
        /// LcReferCurve3 can be told apart from LcCurve3 only by Guid and DispalyName, because Name
        /// and ClassType are the same.
        /// </summary>
        public static ElementType LcReferCurve3 = new ElementType()
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{86029A7C-ABED-4F40-8454-B07795F23FC4}", "B")),
            Name = "LcCurve3d",
            DispalyName = "三维参照线",
            ClassType = typeof(LcCurve3d)
        };
        /// <summary>
        /// LcReferLine3 can be told apart from LcLine3 only by Guid and DispalyName, because Name
        /// and ClassType are the same.
        /// </summary>
        public static ElementType LcReferLine3 = new ElementType()
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{B4B7762D-515C-49E6-96FA-274A2F4BFA98}", "B")),
            Name = "LcLine3d",
            DispalyName = "三维参照直线",
            ClassType = typeof(LcLine3d)
        };
        /// <summary>
        /// LinearSize3d and MeasuringLine3d follow Group3 in All, in declaration order.
        /// </summary>
        public static ElementType LinearSize3d = new ElementType()
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{BA03627B-226F-452C-8E0F-4A040B3F8B24}", "B")),
            Name = "LcLinearSize3d",
            DispalyName = "三维线性尺寸",
            ClassType = typeof(LcLinearSize3d)
        };

        /// <summary>
        /// MeasuringLine3d uses its own class, LcMeasuringLine3d, separate from LinearSize3d's.
        /// </summary>
        public static ElementType MeasuringLine3d = new ElementType()
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{20BB1C0A-18CC-45E2-8B7A-C8AF048ACDF0}", "B")),
            Name = "LcMeasuringLine3d",
            DispalyName = "三维测量线",
            ClassType = typeof(LcMeasuringLine3d)
        };

        /// <summary>
        /// Connecter and the three discipline connecters below each use a separate class. They keep
        /// declaration order in All.
        /// </summary>
        public static ElementType Connecter = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{B0B3536A-2CEE-43A0-B5A5-4349D2D4A38B}", "B")),
            Name = "LcConnecter",
            DispalyName = "连接器",

            ClassType = typeof(LcConnecter)
        };
        /// <summary>
        /// WaterConnecter maps to LcWaterConnecter, not to the general LcConnecter.
        /// </summary>
        public static ElementType WaterConnecter = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{D42DF925-E1FC-4DBD-B82B-99CF8FF71B8F}", "B")),
            Name = "LcWaterConnecter",
            DispalyName = "给排水连接器",
            ClassType = typeof(LcWaterConnecter)
        };
        

        /// <summary>
        /// HvacConnecter maps to LcHvacConnecter and follows WaterConnecter in All.
        /// </summary>
        public static ElementType HvacConnecter = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{79B419CC-AFF7-41AE-8827-C6A07BE3CF2F}", "B")),
            Name = "LcHvacConnecter",
            DispalyName = "暖通连接器",
            ClassType = typeof(LcHvacConnecter)
        };

        /// <summary>
        /// ElectricConnecter is the last connecter in All, followed by LayoutViewport.
        /// </summary>
        public static ElementType ElectricConnecter = new ElementType
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{763CE6A2-ED2E-41FA-983B-7776FBD152F8}", "B")),
            Name = "LcElectricConnecter",
            DispalyName = "电气连接器",            
            ClassType = typeof(LcElectricConnecter)
        };
        /// <summary>
        /// VoidElement maps to LcVoidElement, and its Name is the class name.
        /// </summary>
        public static ElementType VoidElement = new ElementType()
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{EB2B0E1A-A0EC-4841-993F-E62F12AD28CD}", "B")),
            Name = "LcVoidElement",
            DispalyName = "空元素",
            ClassType = typeof(LcVoidElement)
        };
        /// <summary>
        /// Mass is the last entry whose Name equals its class name. From DoorWindowDef on, Names
        /// again drop the Lc prefix where the class has one.
        /// </summary>
        public static ElementType Mass = new ElementType()
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{03F84E69-BC8F-403A-9F9E-126F85CEC342}", "B")),
            Name = "LcMass",
            DispalyName = "体量",
            ClassType = typeof(LcMass)
        };

        /// <summary>
        /// DoorWindowDef's Name is "DoorWindowDef", while its class is LcDoorWindowDef, so the two
        /// differ by the prefix.
        /// </summary>
        public static ElementType DoorWindowDef = new ElementType()
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{4D02EBE7-6C98-44AA-8B5F-DAAA13221545}", "B")),
            Name = "DoorWindowDef",
            DispalyName = "门窗大样",
            ClassType = typeof(LcDoorWindowDef)
        };

        /// <summary>
        /// The field, the Name and the ClassType all share the identifier LcViewProxyProject.
        /// </summary>
        public static ElementType LcViewProxyProject = new ElementType()
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{478FAF55-E399-4C63-8880-1F71A335B2FD}", "B")),
            Name = "LcViewProxyProject",
            DispalyName = "视图代理对象",
            ClassType = typeof(LcViewProxyProject)
        };

        /// <summary>
        /// LcGroupViewDef follows LcViewProxyProject in All, as declared.
        /// </summary>
        public static ElementType LcGroupViewDef = new ElementType()
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{81258D20-C8CE-4765-97E4-0441C6B7E254}", "B")),
            Name = "LcGroupViewDef",
            DispalyName = "视图代理",
            ClassType = typeof(LcGroupViewDef)
        };

        /// <summary>
        /// LcLinearDimension3 through LcRadialDimension3 appear in All in declaration order, just
        /// before DetailViewFrame.
        /// </summary>
        public static ElementType LcLinearDimension3 = new ElementType()
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{1A327F40-D412-55CF-3410-17B2A711AF7F}", "B")),
            Name = "LcLinearDimension3",
            DispalyName = "三维对齐尺寸标注",
            ClassType = typeof(LcLinearDimension3)
        };
        /// <summary>
        /// LcAlignmentDimension3 maps to its own class, separate from LcLinearDimension3's.
        /// </summary>
        public static ElementType LcAlignmentDimension3 = new ElementType()
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{B2C6D8E1-4F9A-4C3B-8E7D-1A2B3C4D5E6F}\r\n", "B")),
            Name = "LcAlignmentDimension3",
            DispalyName = "三维对齐尺寸标注",
            ClassType = typeof(LcAlignmentDimension3)
        };

        /// <summary>
        /// LcAngularDimension3 is a distinct kind from DimAngleObject3, with a different class and
        /// Guid.
        /// </summary>
        public static ElementType LcAngularDimension3 = new ElementType()
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{DB888E81-80FC-3DC7-BC86-65CCF484D332}\r\n", "B")),
            Name = "LcAngularDimension3",
            DispalyName = "三维角度尺寸标注",
            ClassType = typeof(LcAngularDimension3)
        };
        /// <summary>
        /// LcArcLengthDimension3 has a different class from DimArcLengthObject3.
        /// </summary>
        public static ElementType LcArcLengthDimension3 = new ElementType()
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{E3B7045D-5CF9-D72D-5A37-182C32670EF9}", "B")),
            Name = "LcArcLengthDimension3",
            DispalyName = "三维弧长尺寸标注",
            ClassType = typeof(LcArcLengthDimension3)
        };
        /// <summary>
        /// LcRadialDimension3 is the last of this dimension group listed in All.
        /// </summary>
        public static ElementType LcRadialDimension3 = new ElementType()
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{99991080-7D09-FC00-FABD-4AFD4425B69C}", "B")),
            Name = "LcRadialDimension3",
            DispalyName = "三维径向尺寸标注",
            ClassType = typeof(LcRadialDimension3)
        };
        /// <summary>
        /// LcSpotDimension3 is not listed in All, so code that walks All never reaches it, though
        /// the field itself can still be used.
        /// </summary>
        public static ElementType LcSpotDimension3 = new ElementType()
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{F953F8F6-01F5-4906-88EB-028B3E23F2D2}", "B")),
            Name = "LcSpotDimension3",
            DispalyName = "三维高程点标注标注",
            ClassType = typeof(LcSpotDimension3)
        };
        /// <summary>
        /// LcComProjection is in All, placed just before StrechReferenceEdge.
        /// </summary>
        public static ElementType LcComProjection = new ElementType()
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{11B4E2C7-B1B2-8113-BDC7-1736B2806EEF}", "B")),
            Name = "LcComProjection",
            DispalyName = "构件投影",
            ClassType = typeof(LcComProjection)
        };

        /// <summary>
        /// StrechReferenceEdge's Name string equals its class name, spelled exactly as the field. A
        /// Name lookup has to use that spelling.
        /// </summary>
        public static ElementType StrechReferenceEdge = new ElementType()
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{C4F18242-7E39-4188-8972-6ED6283BEE10}", "B")),
            Name = "StrechReferenceEdge",
            DispalyName = "拉伸参照线",
            ClassType = typeof(StrechReferenceEdge)
        };
        /// <summary>
        /// StretchDomain's Name is "StretchDomain", but its ClassType is StretchDomainCurve, so
        /// Name and class name differ here.
        /// </summary>
        public static ElementType StretchDomain = new ElementType()
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{8CD66789-1B1E-4385-8113-12AE2E8DF705}", "B")),
            Name = "StretchDomain",
            DispalyName = "拉伸作用域",
            ClassType = typeof(StretchDomainCurve)
        };
        /// <summary>
        /// Last field before All. StretchDomainGroup is listed in All right after StretchDomain.
        /// </summary>
        public static ElementType StretchDomainGroup = new ElementType()
        {
            Guid = GuidExt.ToLcGuid(Guid.ParseExact("{8E4F2A1C-3B5D-4E6F-9A7B-1C2D3E4F5A6B}", "B")),
            Name = "StretchDomainGroup",
            DispalyName = "延伸域组",
            ClassType = typeof(StretchDomainGroup)
        };



        /// <summary>
        /// Static field initializers run in textual order. This array must stay after every field
        /// it lists, because a field declared below it would still be null when the array is built.
        /// Entries declared above but left out of this list (for example Polygon, Rectang, Rec2d,
        /// LcXLine3, LcAuxiliaryLine3) are invisible to
        /// any code that enumerates All. Where Name or ClassType repeats, a first-match search
        /// returns the earlier position in this list.
        /// </summary>
        public static ElementType[] All = { Line, Circle, Arc, 
        Ray,  XLine, Ellipse, SpLine, 
             BlockRef,AttributeDefinition, AttributeRef,
            ViewRef, ViewElement, XrefRef, ProfileRef, Drawing, Group,
            PloyLine, Solid, Point, BasePoint, QLeader, DimRadial, 
           DimDiametric, DimOrdinate, DimRotated, 
            DimAligned, DimPointByPoint, DimLeader, DimArrow, DimArc, DimPointIndex, DimSectIndex, DimSectIon,
            DetailIndicatorBox, Text, DimTextIndex, DimAxis, MText, DimAngular,DimLineAngular,DimPoint3Angular,
            AxisLine, Join, RasterImage, Hatch, GeneralComponentInstance, Extrude,Extrude_Rvt,AlignmentConstraint,
        LockConstraint, GeometricConstraint, Loft, Revolve, Blend, SweptBlend, Mesh, WorkPlane, SketchPlane, BasePoint3d,
        Profile3d, PushPull, WipeOut, Arrays, ArrayRect, ArrayPolar, Array3, BlockRef3,
        RectangularArray3,LinearArray3, DimObject3,DimLengthObject3, DimArcObject3,DimCircleObject3, DimAngleObject3,
        DimArcLengthObject3, DimLineArrayObject3,
        LcCurve3, LcLine3, LcArc3,LcCircle3, LcEllipse3, LcReferCurve3, LcReferLine3, Group3, LinearSize3d, MeasuringLine3d,
        Connecter, WaterConnecter, HvacConnecter,ElectricConnecter,  LayoutViewport,
          VoidElement, Mass,DimDetailCutting,DoorWindowDef,LcViewProxyProject,LcGroupViewDef,DimElevation,
          Table,DoorWindowTable,DimCompass, MetrolBasePoint, LcLinearDimension3, LcAlignmentDimension3,
              LcAngularDimension3,LcArcLengthDimension3,LcRadialDimension3, DetailViewFrame,LocalDetailViewFrame,
            LcComProjection, StrechReferenceEdge, StretchDomain, StretchDomainGroup,SUSolid, Composite, BlockGroup, MLeader, DimJogged
        };
    }
}
