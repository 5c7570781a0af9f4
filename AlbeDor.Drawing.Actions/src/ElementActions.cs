/*
 * ElementActions is a static registry with one shared ElementAction slot per element kind. The
 * registration routine of each action fills its slot; DimTextIndexAction.Initilize, for example,
 * stores a parameterless instance here and also adds the same instance to
 * LcDocument.ElementActions under its BuiltinElementType. EnumExtensions turns enum values into
 * their DescriptionAttribute text and back. It can also filter values by the CategoryAttribute
 * declared in this file, which takes precedence over the System.ComponentModel attribute of the
 * same name inside this namespace.
 */
using AlbeDor.Drawing;
using AlbeDor.Runtime;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace AlbeDor.Drawing.Actions
{
    /// <summary>
    /// Every slot has a public setter, so whichever registration runs last for a kind decides which
    /// instance callers get.
    /// </summary>
    public static class ElementActions
    {
        /// <summary>
        /// Each slot stays null until its action's registration has run, so a read before startup
        /// registration gets null.
        /// </summary>
        public static ElementAction LcPoint
        {
            get;set;
        }

        public static ElementAction Line
        {
            get; set;
        }

        public static ElementAction Ellipse
        {
            get; set;
        }
        public static ElementAction Ray
        {
            get; set;
        }

        public static ElementAction XLine
        {
            get; set;
        }

        public static ElementAction Circle
        {
            get; set;
        }

        public static ElementAction Solid
        {
            get; set;
        }

        public static ElementAction WipeOut
        {
            get; set;
        }

        public static ElementAction Group
        {
            get; set;
        }

        public static ElementAction Table
        {
            get; set;
        }

        public static ElementAction DoorWindowTable
        {
            get; set;
        }

        public static ElementAction BlockGroup
        {
            get; set;
        }

        public static ElementAction Composite
        {
            get; set;
        }

        public static ElementAction BlockRef
        {
            get; set;
        }
        public static ElementAction ViewRef
        {
            get; set;
        }

        public static ElementAction XrefRef
        {
            get; set;
        }

        public static ElementAction PolyLine
        {
            get; set;
        }

        public static ElementAction Rectang
        {
            get; set;
        }

        public static ElementAction Polygon
        {
            get; set;
        }

        public static ElementAction SpLine
        {
            get; set;
        }

        public static ElementAction Arc
        {
            get; set;
        }

        public static ElementAction RoLine
        {
            get; set;
        }

        public static ElementAction DimDiametric
        {
            get; set;
        }
        public static ElementAction DimArcLenght
        {
            get; set;
        }

        public static ElementAction DimOrdinate
        {
            get; set;
        }

        

        public static ElementAction DimJogged
        {
            get; set;
        }


        public static ElementAction LcText
        {
            get; set;
        }

        /// <summary>
        /// Filled by DimTextIndexAction.Initilize with an instance built without a document, so the
        /// "_FY_LABEL" style is not checked at that point.
        /// </summary>
        public static ElementAction DimTextIndex
        {
            get; set;
        }

        public static ElementAction DimAxis
        {
            get; set;
        }
        public static ElementAction MLeader
        {
            get; set;
        }

        public static ElementAction AttributeDefinition { get; set; }

        public static ElementAction MText { get; set; }

        public static ElementAction ComponentRef { get; set; }

        public static ElementAction DirectComponent { get; set; }


        public static ElementAction DimRotated { get; set; }
        public static ElementAction DimAligned { get; set; }

        public static ElementAction DimPointByPoint { get; set; }

        public static ElementAction DimPointIndex { get; set; }

        public static ElementAction DimSectIndex { get; set; }

        public static ElementAction DimSectIon { get; set; }

        public static ElementAction DimLeader { get; set; }

        public static ElementAction DimCompass { get; set; }

        public static ElementAction DimArrow { get; set; }

        public static ElementAction DetailIndicatorBox { get; set; }

        public static ElementAction QLeader { get; set; }

        public static ElementAction DimRadial { get; set; }

        public static ElementAction DimArc { get; set; }

        public static ElementAction DimAngular { get; set; }

        public static ElementAction Section { get; set; }

        public static ElementAction Join { get; set; }

        public static ElementAction AxisGrid { get; set; }

        public static ElementAction AxisLine { get; set; }

        public static ElementAction Stretch { get; set; }

        public static ElementAction RasterImage { get; set; }

        public static ElementAction Hatch { get; set; }

        public static ElementAction LayoutViewport { get; set; }

        public static ElementAction GeneralComponentInstance { get; set; }

        public static ElementAction Arrays { get; set; }

        public static ElementAction ArrayRect { get; set; }

        public static ElementAction ArrayPolar { get; set; }

        public static ElementAction Rec2d { get; set; }

        public static ElementAction VoidElementAction { get; set; }
        public static ElementAction MassAction { get; set; }



        
        public static ElementAction LcViewElement { get; set; }

        public static ElementAction DetailViewFrameAction { get; set; }
        public static ElementAction LocalDetailViewFrameAction { get; set; }

        public static ElementAction DoorWindowDef { get; set; }

        public static ElementAction DimElevationAction { get; set; }

        public static ElementAction ProfileDef { get; set; }

        public static ElementAction ViewProxy { get; set; }

        public static ElementAction GroupViewAction { get; set; }


        public static ElementAction StrechReferenceEdge { get; set; }

        public static ElementAction StretchDomain { get; set; }

        public static ElementAction StretchDomainGroup { get; set; }
    }

    //枚举扩展类
    public static class EnumExtensions
    {
        /// <summary>
        /// Returns the first DescriptionAttribute text of the value, or null when the value has no
        /// matching named field (such as a combined flag value) or no description.
        /// </summary>
        public static string GetDescription(this System.Enum value)
        {
            //获取枚举字段
            FieldInfo _my = value.GetType().GetField(value.ToString());

            // GetField also returns null for an undefined numeric value, since ToString then gives
            // digits such as "99" and no field has that name.
            if (_my == null)
            {
                return null;
            }

            //获取描述的属性
            DescriptionAttribute[] _attributes = _my.GetCustomAttributes(typeof(DescriptionAttribute), false) as DescriptionAttribute[];

            //按照存储值返回描述
            if (_attributes is null)
            {
                // A field with no DescriptionAttribute yields an empty array rather than null, and
                // that case is handled by FirstOrDefault returning null below.
                return null;
            }

            return _attributes.FirstOrDefault()?.Description;
        }

        /// <summary>
        /// Builds a value-to-description map. With a category filter, values without a
        /// CategoryAttribute are always kept and tagged values are kept when their category
        /// contains categoryName as a substring; the default "" keeps every value.
        /// </summary>
        public static Dictionary<TEnum, string> GetAllDescriptions<TEnum>(string categoryName="") where TEnum : System.Enum
        {
            // The result is never null; when no value passes the filter, it is simply empty.
            Dictionary<TEnum, string> dict = new Dictionary<TEnum, string>();
            // Enum.GetValues yields values in ascending order of their underlying number, not in
            // declaration order.
            var enumNames = Enum.GetValues(typeof(TEnum)).Cast<TEnum>();
            foreach (var enumName in enumNames)
            {
                // The typeof here resolves to the CategoryAttribute of this namespace, so fields
                // tagged with System.ComponentModel's CategoryAttribute count as untagged and pass
                // every filter.
                var categories = enumName.GetType()
                    .GetField(enumName.ToString())
                    .GetCustomAttributes(typeof(CategoryAttribute), false) as CategoryAttribute[];
                // AllowMultiple is false on CategoryAttribute, so at most one category exists; a
                // category constructed with null is treated like a missing tag.
                var category = categories is null || categories.Length==0? null:categories[0].Category;
                // The test is an ordinal, case-sensitive substring test. With categoryName "Door",
                // a field tagged "DoorWindow" is kept and one tagged "door" is dropped.
                if (category is null || category.Contains(categoryName))
                {
                    // GetDescription looks the field up again by name, so an aliased value reports
                    // the description of whichever name ToString picks.
                    string desc = enumName.GetDescription();
                    // Values without a description are left out, so the map may have fewer entries
                    // than the enum.
                    if (!string.IsNullOrEmpty(desc))
                    {
                        // Each enum value is visited once by GetValues, but enums with aliased
                        // values produce duplicate keys and make Add throw.
                        dict.Add(enumName, desc);
                    }
                }
            }

            return dict;
        }

        /// <summary>
        /// Matches by substring containment, not equality, so the first declared value whose
        /// description contains the text wins; an empty string matches the first described value.
        /// </summary>
        public static TEnum GetEnumValueFromDescription<TEnum>(string description) where TEnum : System.Enum
        {
            // The values are walked in ascending numeric order. With 1 described "Single door" and
            // 2 described "Double door", searching "door" returns 1, and searching "Door" matches
            // neither, so the fallback is taken.
            var arr = Enum.GetValues(typeof(TEnum)).Cast<TEnum>();
            foreach (var item in arr)
            {
                var attributes = item.GetType()
                    .GetField(item.ToString())
                    .GetCustomAttributes(typeof(DescriptionAttribute), false) as DescriptionAttribute[];
                // Only the first DescriptionAttribute is compared. A null description makes
                // string.Contains throw ArgumentNullException.
                if (attributes != null && attributes.Length !=0 && attributes[0].Description.Contains(description))
                {
                    return item;
                }
            }

            // With no match the last declared enum value is returned instead of failing, so
            // callers cannot tell a fallback from a real match.
            return Enum.GetValues(typeof(TEnum)).Cast<TEnum>().LastOrDefault();
        }
    }

    /// <summary>
    /// A field-level category tag read by GetAllDescriptions to filter enum values.
    /// </summary>
    [AttributeUsageAttribute(AttributeTargets.Field, Inherited = false, AllowMultiple = false)]
    public class CategoryAttribute : Attribute
    {
        /// <summary>
        /// The category is read-only and is set once by the constructor.
        /// </summary>
        public string Category { get; }

        public CategoryAttribute(string category)
        {
            // The value is stored as given, so a null or empty category is kept as is. An empty
            // category only matches the default filter "", because Contains on an empty string is
            // false for any non-empty search.
            Category = category;
        }
    }
}
