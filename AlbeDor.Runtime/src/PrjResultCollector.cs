/*
 * Groups the polygons of a projection result tree into merge buckets. GenerateCollectors keeps the
 * merge configs whose hatch scales include the view's scale. It walks the result and all nested
 * SubResults, making one collector per result; every collector shares the same center, rule set
 * and config list. CollcectProjectionRseult then visits every projection context and records all
 * polygons. It sets aside those the rule set drops or forbids from merging, and files the rest
 * under a string key per merge config. Polygons with equal keys in one config's dictionary form
 * one merge group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ThreeJs4Net;
using AlbeDor.MathLib;
using AlbeDor.Core;

namespace AlbeDor.Runtime
{
    public class PrjResultCollector
    {
        /// <summary>
        /// Scale factors for rounding normal components, first to steps of 1/RAD_NORMAL1 and then
        /// to steps of 1/RAD_NORMAL2, so nearly parallel faces get the same key.
        /// </summary>
        public const int RAD_NORMAL1 = 1000;
        public const int RAD_NORMAL2 = 100;
        public const int RAD_CONSTANT = 10;

        private ProjectionResult _result;
        private Vector3 _center;

        public ListEx<Polygon> BeforeMergePolys { get; private set; }
        /// <summary>
        /// The outer key is a merge config and the inner key is the group string built in
        /// CollcectProjectionRseult; each inner list is one merge group.
        /// </summary>
        public Dictionary<MergeConfig, Dictionary<string, List<Polygon>>> MergeConfigGroupPolys { get; private set; }
        /// <summary>
        /// 当前视口禁止合并的形体
        /// </summary>
        public List<Polygon> NoMergePolys { get; private set; }

        /// <summary>
        /// 各视图构件的规则运算
        /// </summary>
        private ViewCreatorBLSet _viewCreatorBLSet { get; set; }
        private List<MergeConfig> _mergeConfigs;

        /// <summary>
        /// Collectors are only created here; each one still needs CollcectProjectionRseult before
        /// its groups hold anything.
        /// </summary>
        public static List<PrjResultCollector> GenerateCollectors(ProjectionResult rootResult, Vector3 center, ViewCreatorBLSet viewCreatorBLSet)
        {
            var config = ProjectionConfig.GetProjectionConfig();

            var viewCtx = rootResult.ViewCtx;

            var viewType = viewCtx.ViewType;
            var hatchscale = viewCtx.HatchScale;

            var viewConfigs = config.ViewConfigs;
            //平面投影详图 ~ 剖面详图
            if (viewType == "剖面详图") viewType = "剖面图";
            // Detail view types are mapped onto the base type whose config they reuse, so the
            // lookup below uses the mapped name.
            if (viewType == "平面投影详图" || viewType == "全局俯视图") viewType = "平面详图";
            //根据HatchScale包含的MergeConfig,将所有投影集合按照meshMaterial.name进行分组
            //按照hatchscale过滤mergeconfig
            var mergeConfigs = viewConfigs[viewType].MergeConfigs.FindAll(mg => mg.HatchScales.Contains(hatchscale));
            if (mergeConfigs.Count == 0)
            {
                throw new ArgumentNullException("hatchscale",string.Format("Appsetting没有对应{0}比例的视图配置",hatchscale));
            }
            var stack = new Stack<ProjectionResult>();
            List<PrjResultCollector> collectors = new List<PrjResultCollector>();
            stack.Push(rootResult);

            int count = 0;
            // The explicit stack walks the tree depth-first. Children are pushed in order, so the
            // last SubResult is popped first: for a root with children A and B, the order is root,
            // B and its subtree, then A.
            while (stack.Count > 0)
            {
                var result = stack.Pop();
                collectors.Add(new PrjResultCollector(result,center,viewCreatorBLSet,mergeConfigs));

                count++;
                for (int i = 0; i < result.SubResults.Count; i++)
                {
                    stack.Push(result.SubResults[i]);
                }
            }
            return collectors;
        }

        public PrjResultCollector(ProjectionResult result,Vector3 center, ViewCreatorBLSet viewCreatorBLSet, List<MergeConfig> mergeConfigs) 
        { 
            _result = result;
            _center = center;
            _viewCreatorBLSet = viewCreatorBLSet;
            MergeConfigGroupPolys = new Dictionary<MergeConfig, Dictionary<string, List<Polygon>>>();
            NoMergePolys = new List<Polygon>();
            _mergeConfigs = mergeConfigs;
        }

        /// <summary>
        /// 将所有视图结果，按照规则进行合并，最后输出的是各个要素块
        /// </summary>
        public void CollcectProjectionRseult()
        {
            // Rounded normal components can be -0, which equals 0 in a double comparison; mapping
            // it to "0" keeps -0 and 0 in the same group key.
            string ToStringWithoutNegativeZero(double value)
            {
                if (value == 0) return "0"; // 确保转换为整数 0
                return value.ToString(); 
            }
            // BeforeMergePolys and MergeConfigGroupPolys start empty on every call, while
            // NoMergePolys is created only in the constructor.
            BeforeMergePolys = new ListEx<Polygon>();
            var view = _result;
            var center = _center;
            
            // One empty dictionary per merge config is added up front, so the lookup by config
            // inside the loop always finds an entry.
            MergeConfigGroupPolys = new Dictionary<MergeConfig, Dictionary<string, List<Polygon>>>();
            for (int i = 0; i < _mergeConfigs.Count; i++)
            {
                MergeConfigGroupPolys.Add(_mergeConfigs[i], new Dictionary<string, List<Polygon>>());
            }

            foreach (var context in view.ProjectionContexts)
            {
                var worldToPlaneMat = context.PrjPlane;
                // Keys are meshes; each mesh's ModelNode decides whether its polygons are replaced
                // by a custom view expression.
                foreach (var item in context.UnionContext.UseEleUnionPolysDict)
                {
                    var mesh = item.Key;
                    var polygons = item.Value;                   
                    var node = mesh.GetExtAlbElement();
                    // Polygons enter BeforeMergePolys before any skipping, so it also holds the
                    // replaced, unneeded and non-mergeable ones.
                    BeforeMergePolys.AddRange(polygons);
                    if (context.ReplaceCustViewExpress.ContainsKey(node))
                    {
                        continue;
                    }
                    for (int i = 0; i < polygons.Count; i++)
                    {
                        var tri = polygons[i];
                        // With no rule set, every polygon goes on to grouping. With one, polygons
                        // failing IsPolyNeed are dropped entirely, and those failing
                        // IsPolyJoinMerge go to NoMergePolys instead.
                        if (_viewCreatorBLSet != null && !_viewCreatorBLSet.IsPolyNeed(tri,context))
                        {
                            continue;
                        }

                        if (_viewCreatorBLSet != null)
                        {
                            if (!_viewCreatorBLSet.IsPolyJoinMerge(tri,context))
                            {
                                //不能合并的话，就直接视为一个新的单个集合
                                NoMergePolys.Add(tri);
                                continue;
                            }

                        }

                        // A polygon is filed once for each config it passes, so the same polygon
                        // can sit in the groups of several configs.
                        for (int j = 0; j < _mergeConfigs.Count; j++)
                        {
                            //按照分组key，将结果面分组，以供后面执行SilhouetteMergeOperator、ReverseCuterMergeOperator合并
                            bool isMatNameAbandonInSection = false;
                            bool isCategoryAbandonInSection = false;
                            bool isMajorCodeAbandonInSection = false;

                            var megerConfig = _mergeConfigs[j];
                            var ConfigGroupPolys = MergeConfigGroupPolys[megerConfig];

                            var drawingMajors = tri.GetSpecialDrawingMajors();
                            // A null drawing-major list passes every config. A non-null list must
                            // share at least one code with the config, so an empty list passes
                            // none.
                            if (drawingMajors != null && megerConfig.DrawingMajorCodes.Intersect(drawingMajors).Count() == 0)
                            {
                                continue;
                            }

                            // These flags are set only for section polygons whose config merges by
                            // that condition. When a flag is set, the real material, major code or
                            // category stays in the key; otherwise the value is collapsed to a
                            // shared placeholder.
                            if (tri.IsSectionPoly())
                            {
                                isMatNameAbandonInSection = megerConfig.MegerConditions.Contains(MergeCondition.Material);
                                isCategoryAbandonInSection = megerConfig.MegerConditions.Contains(MergeCondition.Category);
                                isMajorCodeAbandonInSection = megerConfig.MegerConditions.Contains(MergeCondition.MajorCode);
                            }

                            //把材料，专业，分类的组合生成一个key，相同key的面片，在之后会合并到一起
                            var polyKey = new StringBuilder();
                            // Section polygons share one prefix whatever their type or normal.
                            // Other polygons are split by type; planar ones are split further by
                            // rounded normal, while arc faces are keyed only as arc.
                            if (tri.IsSectionPoly())
                            {
                                polyKey.Append("isSectionPoly:true;");
                            }
                            else
                            {
                                polyKey.Append(string.Format("type:{0};", tri.Type));

                                if (tri.IsArcFace())
                                {
                                    polyKey.Append("isArcFace:true;");
                                }
                                else
                                {
                                    // Only the rounded normal enters the key; the plane constant
                                    // is stored on the polygon instead, so parallel faces at
                                    // different offsets still share a group here.
                                    var localPlane = tri.GetPolyLocalPlane(center);
                                    var localNor = localPlane.Normal;
                                    // Example: X = 0.7071 gives 707.1, rounded to 707, back to
                                    // 0.707; times 100 that is 70.7, rounded to 71, so the result
                                    // is 0.71. Math.Round here rounds exact halves to even.
                                    double radNormal1 = Math.Round(Math.Round(localNor.X * RAD_NORMAL1) / RAD_NORMAL1 * RAD_NORMAL2) / RAD_NORMAL2;//真实除法保留小数 
                                    double radNormal2 = Math.Round(Math.Round(localNor.Y * RAD_NORMAL1) / RAD_NORMAL1 * RAD_NORMAL2) / RAD_NORMAL2;//真实除法保留小数
                                    double radNormal3 = Math.Round(Math.Round(localNor.Z * RAD_NORMAL1) / RAD_NORMAL1 * RAD_NORMAL2) / RAD_NORMAL2;//真实除法保留小数

                                    var normalItem = "normal: " + ToStringWithoutNegativeZero(radNormal1) + "," + ToStringWithoutNegativeZero(radNormal2) + "," + ToStringWithoutNegativeZero(radNormal3) + "; ";
                                    polyKey.Append(normalItem);

                                    /* 判断共面可以直接判断法线与常数，但是这里由于投影过程已经把所有的面都转换为从平面方向观察到的对应面，所以判断共面与判断常数和法向时才会一样的效果*/
                                    tri.SetGroupPlaneConstant(localPlane.Constant);
                                }
                            }

                            string matName = tri.GetMaterialName();
                            if (!isMatNameAbandonInSection)
                            {
                                // When the real name is not kept, only two material buckets
                                // remain: names containing the dashed-line marker, and all others.
                                if(matName.IndexOf("虚线") >= 0)
                                {   //绘图模式下会将虚线样式自动判定为虚线材质，修正为common虚线
                                    matName = "commonxx";
                                }else
                                {   
                                    matName = "common";
                                }
                            }
                            polyKey.Append("matName:" + matName + ";");
                            //相同专业
                            string majorCode = tri.GetMajorCode();
                            if (!isMajorCodeAbandonInSection)
                            {
                                majorCode = "common";
                            }
                            polyKey.Append("major:" + majorCode + ";");

                            //相同分类
                            string category = tri.GetCategory();
                            if (!isCategoryAbandonInSection)
                            {
                                category = "common";
                            }
                            polyKey.Append("category:" + category + ";");

                            string mergeTagStr = tri.GetMergeTagStr();
                            // The merge tag is appended only when non-empty, so untagged polygons
                            // get a key without that field.
                            if (mergeTagStr != string.Empty)
                            {
                                polyKey.Append("mergeTag:" + mergeTagStr + ";");
                            }

                            // Example for a non-section planar face with normal (0,0,1) and no
                            // tag: "type:T;normal: 0,0,1;
                            // matName:common;major:common;category:common;", where T is its Type.
                            string polyBindKey = polyKey.ToString();
                            if (!ConfigGroupPolys.ContainsKey(polyBindKey))
                            {
                                ConfigGroupPolys[polyBindKey] = new List<Polygon>();
                            }

                            ConfigGroupPolys[polyBindKey].Add(tri);

                        }
                    }
                }
            }
           
         
        }
    }
}
