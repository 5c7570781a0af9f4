/*
 * Base for builders that set up a RootProjectionApplication for one kind of view and supply the
 * rules that the projection steps consult. Build creates the root app, lets the subclass fill it
 * in ConfigApplication, and then runs the registered after-configuration callbacks in order.
 * BuildFilterApp does the same, but it first makes every root projection context abort once its
 * FilterInboxMeshAfter event fires. The virtual members are hooks: the clip and filter ones do
 * nothing by default, the cover ones decide how two touching polygons hide each other, and
 * UnionEnd assigns polygon types after union.
 */
using AlbeDor.Core;
using System;
using System.Collections.Generic;
using ThreeJs4Net;
using AlbeDor.MathLib;

namespace AlbeDor.Runtime
{
    public abstract class ProjectionAppBuilder
    {
        /// <summary>
        /// Callbacks run after ConfigApplication in insertion order, and the first one that returns
        /// false stops the rest.
        /// </summary>
        public List<(string, Func<RootProjectionApplication, bool>)> ConfigAppAfters = new List<(string, Func<RootProjectionApplication, bool>)>();
        /// <summary>
        /// 根据具体视图类型的需求，完善相关参数
        /// </summary>
        /// <param name="rootApp"></param>
        public abstract void ConfigApplication(RootProjectionApplication rootApp);


        public RootProjectionApplication Build(ViewBuildContext vCtx)
        {
            var rootApp = new RootProjectionApplication(vCtx);
            rootApp.ViewCtx = vCtx;
            // Subclass configuration runs before the callbacks, so they can see the contexts and
            // post-processes it added.
            ConfigApplication(rootApp);
            foreach (var action in ConfigAppAfters)
            {
                if (!action.Item2(rootApp))
                {
                    break;
                }
            }
            return rootApp;
        }

        /// <summary>
        /// The hook is attached after ConfigApplication because the contexts exist only from then
        /// on. It reaches only the root's own ProjectionCtxs and not the contexts of
        /// sub-applications.
        /// </summary>
        public RootProjectionApplication BuildFilterApp(ViewBuildContext vCtx)
        {
            var rootApp = new RootProjectionApplication(vCtx);
            rootApp.ViewCtx = vCtx;
            ConfigApplication(rootApp);

            //关键剔除代码：执行单元只进行编号数据填充工作。
            rootApp.ProjectionCtxs.ForEach(ctx =>
            {
                // Once IsAbort is set, ProjectionBranch skips every remaining step as soon as the
                // current one returns.
                ctx.FilterContext.FilterInboxMeshAfter += c => { c.PrjCtx.IsAbort = true; };
            });

            foreach (var action in ConfigAppAfters)
            {
                if (!action.Item2(rootApp))
                {
                    break;
                }
            }

            return rootApp;
        }

        /// <summary>
        /// Returns the builder so that registrations can be chained; callbacks keep their order of
        /// addition.
        /// </summary>
        public ProjectionAppBuilder AddConfigAppAfters(string name, Func<RootProjectionApplication, bool> action)
        {
            ConfigAppAfters.Add((name, action));
            return this;
        }

        /// <summary>
        /// Empty by default; overrides receive the mesh, the clip plane and the triangle lists of
        /// each clip.
        /// </summary>
        public virtual void ClipMeshBegin(FilterContext context, Mesh mesh, Plane clipPlane, List<Polygon> remainTris, List<Polygon> skipClipTris) { }
        public virtual void ClipMeshEnd(FilterContext context, Mesh mesh, Plane clipPlane, List<Polygon> remainTris, List<int> clipedTriIndexs) { }
        public virtual void FilterEndHandle(FilterContext context) { }
        /// <summary>
        /// Only the adjacent polygon's material decides here: a name containing 虚线 gives UnCovered,
        /// and anything else gives Normal.
        /// </summary>
        public virtual CoverRuleResult PreNeedCover(CoverContext context, Polygon tri, Polygon adjTri)
        {
            var tri_mesh = tri.GetMesh();
            var tri_material= tri.GetMaterialName();
            var tri_ele = tri.GetExtAlbElement();
            var tri_category = tri.GetCategory();
            var tri_majorCode= tri.GetMajorCode();

            var adjTri_material = adjTri.GetMaterialName();
            var adjTri_category= adjTri.GetCategory();
            var adjTri_majorCode= adjTri.GetMajorCode();

            if(adjTri_material.IndexOf("虚线") >= 0)
            {
                return CoverRuleResult.UnCovered;
            }

            return CoverRuleResult.Normal;
        }

        /// <summary>
        /// Both polygons must belong to a ModelObject whose DocObj is an IComponentInstance, or the
        /// definition lookup throws NullReferenceException. Pairs that are not coplanar always give
        /// Covered.
        /// </summary>
        public virtual CoverRuleResult PostNeedCover(CoverContext context, Polygon tri, Polygon adjTri, Polygon coverPoly, bool isCoplanar)
        {
            // Returns the sign of the index difference, and a value missing from the list has
            // index -1, so it outranks every listed value. Example: list [A, B, C] with own C (2)
            // and adjacent A (0) gives 1, meaning own priority is lower; an own value missing from
            // the list, against A, gives -1.
            int CheckPriority(List<string> priority, string val, string adjVal)
            {
                int index = priority.IndexOf(val);
                int adjIndex = priority.IndexOf(adjVal);
                return Math.Sign(index - adjIndex);
            }

            //EX代表当前面单位
            //AdjEx代表相邻面单位
            //mesh、material、component信息都是设置其面单位的信息
            var C_mesh = tri.GetMesh();
            var C_material = tri.GetMaterialName();
            var C_ele = tri.GetExtAlbElement() as ModelObject;
            var C_compDef = (C_ele.DocObj as IComponentInstance).Definition;
            var C_category = C_compDef.CategoryName;
            var C_Major = C_compDef.Major;
            var C_IsSection = tri.IsSectionPoly();

            var AdjEx_mesh = adjTri.GetMesh();

            var AdjEx_ele = adjTri.GetExtAlbElement() as ModelObject;
            var AdjEx_material = adjTri.GetMaterialName();

            var AdjEx_compDef = (AdjEx_ele.DocObj as IComponentInstance).Definition;
            var AdjEx_category = AdjEx_compDef.CategoryName;
            var AdjEx_Major = AdjEx_compDef.Major;
            var AdjEx_IsSection = adjTri.IsSectionPoly();


            if (isCoplanar) //共面
            {
                //非”剖切“面，修补为钢筋混凝土的情况下，视图修补
                //谁是“TH-钢筋混凝土” 那么修补物体的多个共面的优先级为：钢筋混凝土<AdjEx_material<EX_material
                if (!C_IsSection && !AdjEx_IsSection && (C_material == "TH-钢筋混凝土") && (AdjEx_material != "TH-钢筋混凝土")) //修补情况
                {
                    return CoverRuleResult.UnCovered;//是否需要修补
                }

                //都是立剖面
                if (C_IsSection && AdjEx_IsSection)
                {
                    var singleConfig = ProjectionConfig.GetProjectionConfig().CoverConfig;
                    var MaterialPriority = singleConfig.MaterialPriority;//材料，优先级顺序依次降低
                    var CategoryPriority = singleConfig.CategoryPriority;//类别，优先级顺序依次降低
                    var MajorCodePriority = singleConfig.MajorCodePriority;//专业,优先级顺序依次降低

                    // Material decides first; category breaks a tie, then major code.
                    int result = CheckPriority(MaterialPriority, C_material, AdjEx_material);
                    if (result == 0)
                    {
                        result = CheckPriority(CategoryPriority, C_category, AdjEx_category);
                        if (result == 0)
                        {
                            result = CheckPriority(MajorCodePriority, C_Major, AdjEx_Major);
                        }
                    }

                    if (result > 0) //如果自己优先级较低
                    {
                        return CoverRuleResult.UnCovered;
                    }
                    else if (result == 0) //都没结论时,当前面单位不进行修补，相邻面单位被修补
                    {
                        return CoverRuleResult.Normal;
                    }
                    else//AdjExeEle优先级低
                    {
                        return CoverRuleResult.Covered;
                    }
                }
                else if (C_IsSection && (!AdjEx_IsSection)) //顶/底部投影中当前面为立剖面，立剖面为主要修补对象
                {
                    return CoverRuleResult.UnCovered;
                }
                else//正常的共面情况
                {
                    return CoverRuleResult.Normal;
                }

            }
            else //非共面，正常的遮挡修补
            {
                return CoverRuleResult.Covered;
            }
        }

        /// <summary>
        /// Section polygons become Section in any view. Other polygons become Top or Bottom only
        /// when the context name equals 顶部投影 or 底部投影 exactly, and under any other name they keep
        /// their previous type.
        /// </summary>
        public virtual void UnionEnd(SingleUnionContext context)
        {
            //步骤五,判断拆成单位是否是剖面
            foreach (var eleUnionPolys in context.UseEleUnionPolysDict)
            {
                var polys = eleUnionPolys.Value;
                for (int j = 0; j < polys.Count; j++)
                {
                    var poly = polys[j];
                    if (poly.IsSectionPoly())
                    {
                        poly.Type = PolygonType.Section;
                    }
                    else
                    {
                        if (context.PrjCtx.Name == "顶部投影")
                        {
                            poly.Type = PolygonType.Top;
                        }
                        if (context.PrjCtx.Name == "底部投影")
                        {
                            poly.Type = PolygonType.Bottom;
                        }
                    }
                }
            }
        }
    }
}
