/*
 * Describes a view definition stored as a block, with a view type name, scale, valid major codes,
 * projection face indices and an update flag. ConvertToLcViewDef maps a view-type name to a new
 * instance of the matching subclass. ToDictionary and FromDictionary handle these fields after the
 * base block data. NeedUpdate goes through the SetProps and SetProp property path, so setting it
 * marks the object changed.
 */
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Core
{
	public class LcViewDef : LcBlock
	{
        /// <summary>
        /// 视图比例, 1:ViewScale
        /// </summary>
        public int ViewScale;
        /// <summary>
        /// ToDictionary writes this value, but FromDictionary here does not read it back;
        /// subclasses can override it.
        /// </summary>
        public virtual string BlockType { get { return "LcViewDef"; } }
        /// <summary>
        /// 视图类型名称，用于区分视图类型
        /// 立面图、剖面图、平面详图、RCP视图、剖面详图、立面详图、节点详图、
        /// 监测视图、侧边节点视图、造价视图
        /// </summary>
        public string ViewTypeName { get; protected set; }
        /// <summary>
        /// 有效专业代码
        /// </summary>
        public List<string> ValidMajorCodes = new List<string>();

        /// <summary>
        /// 投射视口，通过剖视方向的构件面索引
        /// </summary>
        public List<int> ProjectionFaceIndex = new List<int>();

        /// <summary>
        /// 给缩略图缓存用的HashCode
        /// </summary>
        public int HashCode = -1;

        public static LcViewDef ConvertToLcViewDef(string viewType)
		{
            // Returns a new, empty instance for a recognised name and null for any other value,
            // including null.
            switch (viewType)
            {
                case "剖面图":
                    return new LcSectionViewDef();
                case "剖面详图":
                    return new LcDetailViewDef();
                case "立面图":
                    return new LcElevationViewDef();
                case "平面详图":
                    return new LcPlaneDetailViewDef();
                case "结构视图代理":
                    return new LcSViewProxyDef();
                case "平面投影详图":
                    return new LcPlaneProjectDetailViewDef();
                case "全局俯视图":
                    return new LcGlobalTopViewDef();
                default:
                    return null;
            }
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            ViewTypeName = props.GetString(nameof(ViewTypeName));
            // The lists are replaced by whatever GetList returns. HashCode is not stored, so it
            // keeps its current value after loading.
            ValidMajorCodes = props.GetList<string>(nameof(ValidMajorCodes));
            ProjectionFaceIndex = props.GetList<int>(nameof(ProjectionFaceIndex));
            ViewScale = props.GetInt(nameof(ViewScale));
        }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            PropertyObjectExt.Add(dict, nameof(BlockType), BlockType);
            PropertyObjectExt.Add(dict, nameof(ViewTypeName), ViewTypeName);
            PropertyObjectExt.Add(dict, nameof(ValidMajorCodes), ValidMajorCodes);
            PropertyObjectExt.Add(dict, nameof(ProjectionFaceIndex), ProjectionFaceIndex);
            PropertyObjectExt.Add(dict, nameof(ViewScale), ViewScale);
            return dict;
        }

        /// <summary>
        /// Id used to route NeedUpdate through SetProps, SetProp and GetProp.
        /// </summary>
        const int PN_NeedUpdate = 10301;

        bool needUpdate = true;
        public bool NeedUpdate
        {
            get
            {
                return needUpdate;
            }
            set
            {
                SetProps((PN_NeedUpdate, value));
            }
        }

		public virtual int GetViewParamHashCode()
		{
            // Returns -1, the same value HashCode starts with.
            return -1;
		}

		protected override bool SetProp(int propId, object propVal)
		{
			if (base.SetProp(propId, propVal))
			{
				//已被父类处理，需要返回true
				return true;
			}
			// 响应属性过滤器改值
			if (propId == PN_NeedUpdate)
			{
				needUpdate = (bool)propVal;
				// The dirty type is set to Change on every assignment, even when the value is
				// unchanged.
				DirtyType = DirtyType.Change;
			}
			else
			{
				return false;
			}
			return true;
		}

		protected override object GetProp(int propId)
		{
			var propObj = base.GetProp(propId);
			//已被父类处理
			if (propObj != null) { return propObj; }
            if (propId == PN_NeedUpdate)
            {
                // Returned boxed, so it is never null and the lookup does not fall through to the
                // final null.
                return needUpdate;
			}

            return null;
		}

	}

}
