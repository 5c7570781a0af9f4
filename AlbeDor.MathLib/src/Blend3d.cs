/*
 * Builds a blended solid between the outer loop of BotProfile and the outer loop of TopProfile
 * lifted to Origin plus Depth along the normal. The solid is made of two planar caps and one side
 * face per matched curve pair. CreateTopoModel drives the work: it orders the loops by height,
 * flattens them with GetCurves, and pairs their curves with SDicMatch (plus MatchTopBotPL when the
 * counts differ). It then hands each pair to GenerateSurface, while the static helpers score,
 * order and test curve pairs. The model is cached in topoFaceModel until a profile, Depth or
 * Origin changes, and matchResult is kept so CreateMesh can draw edges from the same pairs.
 */
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.MathLib{
public class Blend3d : Solid3d{
		/// <summary>
		/// Cached result of CreateTopoModel. SetProperty and the Origin setter set it to null, so
		/// the next call rebuilds it.
		/// </summary>
		private TopoFaceModel topoFaceModel;
		/// <summary>
		/// Lower cap first, then upper cap, followed by one side face for each matched pair for
		/// which GenerateSurface returned a surface.
		/// </summary>
		public Surface3d[] Surfaces;

		private PlanarSurface3d botProfile;
		public PlanarSurface3d BotProfile{
			get { return botProfile; }
			set { SetProperty(value, topProfile,depth); }
		}
		
		private PlanarSurface3d topProfile;
		public PlanarSurface3d TopProfile{
			get { return topProfile; }
			set { SetProperty(botProfile, value, depth); }
		}
		
		private double depth;
		/// <summary>
		/// 深度是沿着法线方向
		/// </summary>
		public double Depth{
			get { return depth; }
			set { SetProperty(botProfile, topProfile, value); }
		}
		
		/// <summary>
		/// Stores all three values at once and drops the cached model only when one of them differs
		/// (by != and for depth by exact comparison) from the stored one. Returns this so calls can
		/// be chained.
		/// </summary>
		public Blend3d SetProperty(PlanarSurface3d botProfile,PlanarSurface3d topProfile,double depth)
		{
			if(topoFaceModel!=null)
			{
				if(this.botProfile!=botProfile||
				   this.topProfile!=topProfile||this.depth!=depth)
				{
					topoFaceModel=null;
				}
			}
			this.botProfile=botProfile;
			this.topProfile=topProfile;
			this.depth=depth;
			return this;
		}
		
		private Vector3 origin = new Vector3();
		public Vector3 Origin{
			get { return origin; }
			// The cache is cleared on every assignment, even when the new value equals the old
			// one. Only the top loop is shifted by Origin in CreateTopoModel.
			set { origin = value; topoFaceModel = null; }
		}
		
		/// <summary>
		/// Private and never reassigned in this class, so Depth lifts the top loop along +Z.
		/// </summary>
		private Vector3 normal = new Vector3(0,0,1);
		
		
        //得到的匹配结果，用于生成Mesh
		List<Tuple<Curve3d, Curve3d>> matchResult = new List<Tuple<Curve3d, Curve3d>>();
		
		//保存上面多边形的匹配结果
		List<Tuple<Curve3d, Curve3d>> topDic = new List<Tuple<Curve3d, Curve3d>>();
		
		//保存下面多边形的匹配结果
		List<Tuple<Curve3d, Curve3d>> botDic = new List<Tuple<Curve3d, Curve3d>>();
		
		/// <summary>
		/// Leaves both profiles null, so CreateTopoModel returns null until TopProfile is set.
		/// </summary>
		public Blend3d() {

        }

        public Blend3d(PlanarSurface3d botProfile, PlanarSurface3d topProfile, double depth)
        {
            SetProperty(botProfile, topProfile, depth);
        }
		
		/// <summary>
		/// Returns the cached model when present and null when TopProfile is unset; BotProfile must
		/// also be set. Each rebuild starts the pair lists afresh, so CreateMesh only sees pairs
		/// from this run.
		/// </summary>
		public override TopoFaceModel CreateTopoModel() {
			if(topoFaceModel!=null) return topoFaceModel;
			if(topProfile==null) return null;
			matchResult = new List<Tuple<Curve3d, Curve3d>>();
			topDic = new List<Tuple<Curve3d, Curve3d>>();
			botDic = new List<Tuple<Curve3d, Curve3d>>();

            // 上顶面
            Vector3 topOrign=Origin.Clone().AddScaledVector(normal.Normalize(),depth);
            // Only the outer loop of the first profile of each surface takes part; inner loops and
            // further profiles are not used.
            List<Curve3d> configProfiles = topProfile.Profiles[0].OuterLoop.Select(n =>
            {
                Curve3d curve3d = n.Clone();
                curve3d.Translate(topOrign);
                return curve3d;
            }).ToList();
            Box3 configBox3d = Curve3d.GetBox(configProfiles);
            Box3 targetBox3d = Curve3d.GetBox(botProfile.Profiles[0].OuterLoop);
            List<Curve3d> newBottomCurve = null, newTopCurve = null;
            // Whichever loop has the lower bounding-box centre in Z becomes newBottomCurve, so the
            // roles swap when the lifted top loop ends up below the bottom loop. Both loops are
            // reversed in either case.
            if (configBox3d.GetCenter().Z < targetBox3d.GetCenter().Z)
            {
                newBottomCurve = Curve3d.ReverseCurves(configProfiles);
                newTopCurve = Curve3d.ReverseCurves(botProfile.Profiles[0].OuterLoop);
            }
            else
            {
                newTopCurve = Curve3d.ReverseCurves(configProfiles);
                newBottomCurve = Curve3d.ReverseCurves(botProfile.Profiles[0].OuterLoop);
            }
            //平面
            PlanarSurface3d bottomPlanar = new PlanarSurface3d(new Plane(botProfile.Normal.Clone().Negate(), 0), new List<Profile3> { new Profile3() { OuterLoop = newBottomCurve } });
            // The lower cap uses the negated bottom-profile normal and this upper cap the
            // top-profile normal. Both use plane constant 0 and the reordered loops.
            PlanarSurface3d topPlan = new PlanarSurface3d(new Plane(topProfile.Normal, 0), new List<Profile3> { new Profile3() { OuterLoop = newTopCurve } });
            List<Surface3d> topSurface1 = new List<Surface3d>();
			topSurface1.Add(bottomPlanar);
			topSurface1.Add(topPlan);
			List<Tuple<Curve3d, Curve3d>> unionDic = new List<Tuple<Curve3d, Curve3d>>();
			// The names are crossed: topcurves expands the lower loop and botcurves the upper
			// loop, while topGravityPoint and botGravityPoint belong to the upper and lower loops.
			// Each SDicMatch call below shifts its second list by the first list's point minus the
			// second's, which moves that loop onto the other before distances are measured.
			List<Curve3d> topcurves = GetCurves(newBottomCurve);
			List<Curve3d> botcurves = GetCurves(newTopCurve);
			Vector2 topGravityPoint = SweptBlend3d.CalGravityPoint(newTopCurve);
			Vector2 botGravityPoint = SweptBlend3d.CalGravityPoint(newBottomCurve);
	
			// The list with more curves always goes second to SDicMatch, which pairs each curve of
			// its first list at most once. MatchTopBotPL then walks the longer list and gives its
			// unpaired curves a point partner. With equal counts the pairs are used directly, and
			// a curve left unpaired gets no side face.
			if (topcurves.Count < botcurves.Count)
			{
				//判断曲线数量，上小下大的时候，对大的进行移动，判断下面多边形里面哪个是与上面的曲线匹配的
				unionDic = SDicMatch(topcurves, botcurves, botGravityPoint-topGravityPoint);
				//上面的曲线里面存在不是上面多边形的曲线，因为不存在匹配曲线，需要遍历下面的曲线，进行分配。
				matchResult = MatchTopBotPL(botcurves, unionDic);
			}
			else if (topcurves.Count > botcurves.Count)
			{
				unionDic = SDicMatch(botcurves, topcurves, topGravityPoint-botGravityPoint);
				matchResult = MatchTopBotPL(topcurves, unionDic);
			}
			else 
			{
				unionDic = SDicMatch(topcurves, botcurves, botGravityPoint-topGravityPoint);
				matchResult.AddRange(unionDic);
			}
			
			
			// Pairs for which GenerateSurface returns null, such as two non-coplanar lines running
			// opposite ways in XY, add no face.
			foreach (Tuple<Curve3d, Curve3d> kv in matchResult)
			{
				//生成Mesh，判断哪个深。
				Surface3d surface3d = GenerateSurface(kv.Item1, kv.Item2);
				if(surface3d!=null) topSurface1.Add(surface3d);
			}
			Surfaces = topSurface1.ToArray();
			
			// The cached model holds the same caps and side faces as Surfaces, in the same order.
			topoFaceModel=new TopoFaceModel(){
				Surfaces=Surfaces.ToListEx(),
			};
			return topoFaceModel;
		}

		
		/// <summary>
		/// Pairs each sDicCur curve with a distinct mDicCur curve so that partners appear in
		/// increasing mDicCur order after the first pair. mDicCur is shifted by moveVec in XY for
		/// the distance tests and shifted back at the end, but it stays rotated by MoveList, so the
		/// caller's list order changes. Each pair is (mDicCur curve, clone of the sDicCur curve).
		/// </summary>
		public static List<Tuple<Curve3d, Curve3d>> SDicMatch(List<Curve3d> sDicCur, List<Curve3d> mDicCur, Vector2 moveVec)
		{
			//初始化
			mDicCur.ForEach(x => x.Translate(moveVec.ToVector3(0)));
			
			List<Tuple<Curve3d,Curve3d>> result=new List<Tuple<Curve3d, Curve3d>>();
			
			//存储一次List
			List<Curve3d> candidates = new List<Curve3d>();
			
			
			for (int index = 0; index < sDicCur.Count; index++)
			{
				//点击下面循环的时候需要重置
				candidates.Clear();
				foreach (Curve3d curve3d in mDicCur)
				{
					candidates.Add(curve3d);
				}
				
				// A clone is paired, so the second items of the result are new objects rather than
				// members of sDicCur.
				Curve3d sDSegement = sDicCur[index].Clone();
				
                // Best candidate over the whole of mDicCur, including curves already paired; the
                // checks below reject it if it is taken.
                Curve3d nearMatchP = MatchCurve(sDSegement, mDicCur);

				//求result的list
                List<Curve3d> listTop1 = result.Select(x => x.Item1).ToList();
                List<Curve3d> listTop2 = result.Select(x => x.Item2).ToList();


                //已经被选中，就不能被选中了
                for (int i = 0; i < listTop1.Count; i++)
                {
                    if (candidates.Contains(listTop1[i]))
                    {
                        candidates.Remove(listTop1[i]);
                    }
                }
				for (int i = 0; i < listTop2.Count; i++)
				{
				    if (candidates.Contains(listTop2[i]))
				    {
				        candidates.Remove(listTop2[i]);
				    }
				}
				// Number of sDicCur curves still to pair after this one. For example, with four
				// curves at index 1 it is 2, so a candidate at mDicCur index k needs Count − k − 1
				// ≥ 2.
				int nextIndex = sDicCur.Count - index-1;
				
				//不能是这两个里面的，才能进行匹配，
				//然后进行判断，当前位置后面是否存在大于num的线
				//如果存在，你也不能匹配
				candidates.Remove(nearMatchP);
				if (!listTop1.Contains(nearMatchP)&&!listTop2.Contains(sDSegement))
				{
					// The first pair anchors the order. Later partners must sit at a larger index
					// than every earlier partner (GetMaxIndex) and leave enough curves after them
					// (IsNumberEnough, which also rejects index 0).
					if (index == 0)
					{
						int matchIndex = mDicCur.IndexOf(nearMatchP);
                        result.Add(new Tuple<Curve3d, Curve3d>(nearMatchP, sDSegement));
						// Rotating right by Count - matchIndex moves the element at matchIndex to the front. For
						// example, with Count 5 and matchIndex 2, three rotations bring index 2 to index
						// 0.
						MoveList(mDicCur, (mDicCur.Count - matchIndex));
					}
					else
					{
                        int indexnear = mDicCur.IndexOf(nearMatchP);
                        // When the nearest curve breaks the order or leaves too few curves, the
                        // loop below tries the remaining candidates from best to worst by
                        // MatchCurve.
                        if (IsNumberEnough(nearMatchP,mDicCur,nextIndex)&&GetMaxIndex(listTop1, mDicCur, indexnear))
                        {
                            result.Add(new Tuple<Curve3d, Curve3d>(nearMatchP, sDSegement));
                        }
						else
						{
							int uu = 0;
							while (candidates.Count > uu)
							{
								Curve3d b = MatchCurve(sDSegement, candidates);
								// MatchCurve returns null when every remaining candidate would
								// form a crossing quad. The counter then grows until it reaches
								// the number of candidates and ends the loop.
								if (b == null) { uu++; continue; };
								candidates.Remove(b);
								if (!listTop1.Contains(b) && !listTop2.Contains(sDSegement))
								{
									int indexn = mDicCur.IndexOf(b);
									if (IsNumberEnough(b, mDicCur, nextIndex) && GetMaxIndex(listTop1, mDicCur, indexn))
									{
                                        result.Add(new Tuple<Curve3d, Curve3d>(b, sDSegement));
                                        break;
									}
								}
								// After a candidate is removed the counter restarts, so the loop
								// keeps going while usable candidates remain.
								uu = 0;
							}
						}
					}
				}
				else
				{
					// Same best-first search, used when the nearest curve is already paired. If no
					// candidate passes, this sDicCur curve stays unpaired.
					int o = 0;
					while (candidates.Count > o)
					{
						Curve3d b = MatchCurve(sDSegement, candidates);
						if (b == null) { o++; continue; };

						//移除
						candidates.Remove(b);

						if (!listTop1.Contains(b) && !listTop2.Contains(sDSegement))
						{
							int indexn = mDicCur.IndexOf(b);
							if (IsNumberEnough(b, mDicCur, nextIndex) && GetMaxIndex(listTop1, mDicCur, indexn))
							{
                                result.Add(new Tuple<Curve3d, Curve3d>(b, sDSegement));
                                break;
							}
						}
						o = 0;
					}
				}

			}
			// Undoes the shift. The mDicCur curves are shared with the caller's list and with the
			// result pairs.
			mDicCur.ForEach(x => x.Translate(-moveVec.ToVector3(0)));
			return result;
		}
		
		/// <summary>
		/// True when candidateIndex is greater than the index in curves of every already matched curve. Curves
		/// missing from curves give -1 and max starts at 0, so candidateIndex must be at least 1.
		/// </summary>
		public static bool GetMaxIndex(List<Curve3d> matchedCur,List<Curve3d> curves,int candidateIndex)
		{
			//得到最大的下标
			int max = 0;
			for (int i = 0; i < matchedCur.Count; i++)
			{
				max = Math.Max(max, curves.IndexOf(matchedCur[i]));
			}
			//这个曲线的index必须大于max
			if(candidateIndex > max)
			{
				return true;
			}
			
			return false;

		}
		
		/// <summary>
		/// Rotates the list right by steps places in place. A steps value equal to Count leaves the order
		/// unchanged.
		/// </summary>
		public static void MoveList(List<Curve3d> list,int steps)
		{
			for (int i = 0; i < steps; i++) {
				//把末尾的移动到开始
				Curve3d c = list[list.Count-1];
				list.RemoveAt(list.Count - 1);
				list.Insert(0, c);
			}
		}
		
		/// <summary>
		/// True when the curve is not at index 0 and at least minFollowing curves follow it. For example,
		/// with Count 6 and index 2, three curves follow, so minFollowing up to 3 passes. A curve not in the
		/// list (index -1) fails.
		/// </summary>
		public static bool IsNumberEnough(Curve3d curve, List<Curve3d> curves, int minFollowing)
		{
			int index = curves.IndexOf(curve);
			if (index > 0 && (curves.Count - index - 1) >= minFollowing)
			{
				return true;
			}
			return false;
		}
		
		/// <summary>
		/// Walks mDic, the longer list, in its current order and emits one pair per curve. A curve
		/// found among the first or second items of unionDic gets its partner. Any other curve gets
		/// a zero-length Line3d at a point chosen by GetVectors, so its side face narrows to that
		/// point.
		/// </summary>
		public static List<Tuple<Curve3d, Curve3d>> MatchTopBotPL(List<Curve3d> mDic, List<Tuple<Curve3d, Curve3d>> unionDic ,bool reverse = false)
		{
			List<Tuple<Curve3d, Curve3d>> matchResult = new List<Tuple<Curve3d, Curve3d>>();
			
			//大的字典的keys和values的List集合
			List<Curve3d> mDicKeys = unionDic.Select(x => x.Item1).ToList();
			List<Curve3d> mDicValues = unionDic.Select(x => x.Item2).ToList();
			
			// Collects the partner GetSE points of the nearest paired curve to the right of index
			// and of the nearest to the left, handing the search to MatchPoint past either end.
			// GetMatchP then picks a point the two partners share. For example, with [P0, u, P2]
			// and u unpaired at index 1, the points come from the partners of P2 and P0.
			Vector3 GetVectors(List<Curve3d> curves, int index, List<Curve3d> unionCurves, List<Curve3d> unionMatchCurves)
			{
				List<Vector3> vectors1 = new List<Vector3>();
				//右侧开始遍历
				for (int i = index+1; i < curves.Count; i++)
				{
					//大的在右侧
					//字典的Key，和当前matchResult下的key相同
					//这个时候，添加对应的Value的SE
					Curve3d c = curves[i];
					if (unionCurves.Contains(c))
					{
						int mindex = unionCurves.IndexOf(c);
						Curve3d c1 = unionMatchCurves[mindex];
						vectors1.AddRange(Curve3d.GetSE(c1));
						break;
					}
					else
					{
						//这个时候就进行匹配，然后return回去
						if (i == curves.Count - 1)
						{
							List<Vector3> v = MatchPoint(unionCurves, unionMatchCurves, 0, curves);
							vectors1.AddRange(v);
						}
					}
				}
				// A curve at the end has nothing to its right, so the search starts from the front
				// directly.
				if (index + 1 >= curves.Count)
				{
					List<Vector3> v = MatchPoint(unionCurves, unionMatchCurves, 0, curves);
					vectors1.AddRange(v);
				}


				//从左边开始遍历
				for (int i = index - 1; i >= 0; i--)
				{
					Curve3d c = curves[i];
					if (unionCurves.Contains(c))
					{
						int mindex = unionCurves.IndexOf(c);
						Curve3d c1 = unionMatchCurves[mindex];
						vectors1.AddRange(Curve3d.GetSE(c1));
						break;
					}
					else
					{
						if (i == 0)
						{
							List<Vector3> v = MatchPoint(unionCurves, unionMatchCurves, curves.Count - 1, curves);
							vectors1.AddRange(v);
						}
					}
				}
				// A curve at index 0 has nothing to its left, so MatchPoint is handed the last
				// position.
				if (index - 1 < 0)
				{
					List<Vector3> v = MatchPoint(unionCurves, unionMatchCurves, curves.Count - 1, curves);
					vectors1.AddRange(v);
				}

				return GetMatchP(vectors1, curves[index]);
			};
			
			//需要保证上下顺序统一
			
			//然后字典遍历的时候，就遍历对小的进行，然后根据字典顺序转到 matchResult的匹配集合里面
			//因为这个顺序应该是不会变化的。
			for (int i = 0; i < mDic.Count; i++)
			{
				Curve3d curve3d = mDic[i];
				// Partners are looked up on both sides of the pairs, so mDic may hold either item.
				if (mDicKeys.Contains(curve3d) || mDicValues.Contains(curve3d))
				{
					Curve3d curve3d1 = null;
					if (mDicKeys.Contains(curve3d))
					{
						int index = mDicKeys.IndexOf(curve3d);
						curve3d1 = mDicValues[index];
					}
					else if (mDicValues.Contains(curve3d))
					{
						int index = mDicValues.IndexOf(curve3d);
						curve3d1 = mDicKeys[index];
					}
					
					matchResult.Add(new Tuple<Curve3d, Curve3d>(curve3d,curve3d1));
				}
				else//上下没有共同的线【当在mdic中找不到对应的curve的时候】
				{
                    Vector3 vector = new Vector3();

                    vector = GetVectors(mDic,i, mDicKeys, mDicValues);
                    
					// A Line3d whose start equals its end stands for one point. GenerateSurface
					// detects this and builds a triangle or a ruled surface to it.
					matchResult.Add(new Tuple<Curve3d, Curve3d>(curve3d, new Line3d(vector, vector)));
				}
			}
			return matchResult;
		}
		
		/// <summary>
		/// Starting at position i of its fourth argument (the full curve list here), steps forward
		/// to the first curve contained in unionCurves. Returns the GetSE points of its partner at
		/// the same index in unionMatchCurves. It needs a paired curve at or after i.
		/// </summary>
		public static List<Vector3> MatchPoint(List<Curve3d> unionCurves,List<Curve3d> unionMatchCurves,int i, List<Curve3d> mDicKeys, bool IsTop = true)
		{
            Curve3d topKey1 = mDicKeys[i];
            Curve3d c1 = unionCurves.FirstOrDefault(q => q == topKey1);
            if (c1 == null)
            {
                while (c1 == null)
                {
                    i++;
                    topKey1 = mDicKeys[i];
                    c1 = unionCurves.FirstOrDefault(q => q == topKey1);
                }
            }
			int ii = unionCurves.IndexOf(c1);
			return Curve3d.GetSE(unionMatchCurves[ii]);
		}
		
		/// <summary>
		/// Keeps one copy of every point that occurs twice in vectors (closer than 1e-7), which is
		/// the point both neighbouring partners share. Returns the kept point nearest in 2D to a
		/// Line2d through botKey's GetSE points. For example, from [A, B, B′, C] with B equal to
		/// B′, only B is kept and returned. At least one repeat is needed.
		/// </summary>
		public static Vector3 GetMatchP(List<Vector3> vectors,Curve3d botKey)
		{
			List<Vector3> kept = new List<Vector3>();
			List<Vector3> duplicates = new List<Vector3>();
			for (int i = 0; i < vectors.Count; i++)
			{
				for (int j = 0; j < vectors.Count; j++)
				{
					// The membership checks stop the mirrored pair (j, i) and further copies from
					// adding the same point again.
					if(j!=i && 
					   vectors[i].Clone().Sub(vectors[j]).DistanceTo(new Vector3())< 0.0000001 && 
					   !kept.Contains(vectors[i]) && !duplicates.Contains(vectors[j]) && 
					   !kept.Contains(vectors[j]) && !duplicates.Contains(vectors[i])
					  )
					{
						//因为存在重复的点，
						//[0,0,0]和[0,0,0]
						kept.Add(vectors[i]);
						duplicates.Add(vectors[j]);
					}
				}
			}
			List<Vector3> st = Curve3d.GetSE(botKey);
			List<Vector3> ss = kept.OrderBy(p => new Line2d(st[0].Clone().ToVector2(), st[1].Clone().ToVector2()).DistanceTo(p.ToVector2())).ToList();
			return ss[0];
		}
		
		/// <summary>
		/// Returns clones of the loop flattened to lines and arcs: polylines are split into their
		/// pieces and other curve types are dropped. A loop of exactly two arcs is special. If
		/// their sweeps add up to a full turn, it becomes two half-circles on angles 0 to π and π
		/// to 2π; otherwise the result is empty.
		/// </summary>
		public static List<Curve3d> GetCurves(List<Curve3d> curves)
		{
			List<Curve3d> curve3ds = new List<Curve3d>();
			if (curves.Count == 2)
			{
				if (curves[0] is Arc3d arc3d1 && curves[1] is Arc3d arc3d2) {
					// For example, arcs 0→π and π→2π give (π + π + 2π) % 2π = 0, which passes,
					// while two quarter arcs give π, which fails.
					var sweep = (arc3d1.EndAngle - arc3d1.StartAngle + arc3d2.EndAngle - arc3d2.StartAngle + Math.PI * 2) % (Math.PI * 2);
                    if (MathEx.FloatEQ(sweep, 0) || MathEx.FloatEQ(sweep, Math.PI * 2))
                    {
						Arc3d arc3d11 = arc3d1.Clone() as Arc3d;
						arc3d11.StartAngle = 0;
						arc3d11.EndAngle = Math.PI;
						Arc3d arc3d22 = arc3d2.Clone() as Arc3d;
						arc3d22.StartAngle = Math.PI;
						arc3d22.EndAngle = Math.PI * 2;

						
						curve3ds.Add(arc3d11);
						curve3ds.Add(arc3d22);
					}
					return curve3ds;
                }
			}

            for (int i = 0; i < curves.Count; i++)
            {
                if (curves[i] is Line3d line3d)
                {
                    curve3ds.Add(line3d.Clone());
                }
                else if (curves[i] is Arc3d arc3d)
                {
                    
                    curve3ds.Add(arc3d.Clone());
                }
                else if (curves[i] is Polyline3d polyline3d)
				{
                    foreach (var item in polyline3d.Curve3ds)
                    {
                        curve3ds.Add(item.Clone());
                    }
                }
            }
            return curve3ds;
		}
		
		/// <summary>
		/// Builds Edge as segment indices from the matchResult of the last CreateTopoModel run;
		/// before any run the list is empty. Each pair adds its two start points, or 32 samples of
		/// each curve when an arc is involved, as vertex pairs. Each pair gets one rung (s, s+1),
		/// and each vertex links to the same slot of the next pair (s+2, s+3).
		/// </summary>
		public override Solid3d CreateMesh(ModelLOD lod=ModelLOD.Middle) {
            base.CreateMesh(lod);
            Edge=new GeometryData();
			List<Vector3> vertexs=new List<Vector3>();
			ListEx<int> indexes=new ListEx<int>();
			List<Vector3> Toppoints=new List<Vector3>();
			for (int i = 0; i < matchResult.Count; i++)
			{
				int startIndex = vertexs.Count;
				Curve3d curve1 = matchResult[i].Item1.Clone();
				Curve3d curve2 = matchResult[i].Item2.Clone();
				// When the pair runs opposite ways in XY, one curve is reversed so that sample y
				// of each curve sits at the same end.
				if(!DotResult(curve1, curve2))
				{
					if(botDic.Count()>topDic.Count())
					{
						
						curve1.Reverse();
					}
					else
					{
						curve2.Reverse();
					}
				}

				if(curve1 is Line3d l1)
				{
					indexes.Push(new int[]{startIndex,startIndex+1});
					if(curve2 is Line3d l2)
					{
						// The first pair's start points are saved and appended after the last
						// pair, so the last forward links (s+2, s+3) land on them and close the
						// ring.
						if (i == 0)
						{
							Toppoints.Add(l1.Start);
							Toppoints.Add(l2.Start);
						}
						vertexs.Add(l1.Start);
						vertexs.Add(l2.Start);
						indexes.Push(new int[] { startIndex, startIndex + 2 });
						indexes.Push(new int[] { startIndex + 1, startIndex + 3 });
					}
					else if(curve2 is Arc3d l3)
					{
                        l3.computeStartAndEndPoint();
                        
                        if (i == 0)
                        {
                            Toppoints.Add(l1.Start);
                            Toppoints.Add(l3.Start);
                        }

                        // Sample y of both curves is joined, so only indices 0 to 31 of each list
                        // are read.
                        List<Vector3> points1 = l1.GetPoints(32);
						List<Vector3> points2 = l3.GetPoints(32);
						for (int y = 0; y < 32; y++)
						{
                            startIndex = vertexs.Count;
                            vertexs.Add(points1[y]);
							vertexs.Add(points2[y]);
							indexes.Push(new int[] { startIndex, startIndex + 2 });
							indexes.Push(new int[] { startIndex + 1, startIndex + 3 });
						}
					}
				}
				else if(curve1 is Arc3d arc3d)
				{
					indexes.Push(new int[]{startIndex,startIndex+1});
					arc3d.computeStartAndEndPoint();
                    if (i == 0)
                    {
                        Toppoints.Add(arc3d.Start);
                        Toppoints.Add(Curve3d.GetSE(curve2)[0]);
                    }
					List<Vector3> points1 = arc3d.GetPoints(32);
					List<Vector3> points2 = curve2.GetPoints(32);
					for (int y = 0; y < 32; y++)
					{
                        startIndex = vertexs.Count;
                        vertexs.Add(points1[y]);
						vertexs.Add(points2[y]);
						indexes.Push(new int[] { startIndex, startIndex + 2 });
						indexes.Push(new int[] { startIndex + 1, startIndex + 3 });
					}
				}

                if(i==matchResult.Count-1)
                {
                    vertexs.AddRange(Toppoints);
                }
			}
            Edge.Verteics =GeoUtil.GenerateVertexArr(vertexs);
			Edge.Indics = indexes.ToArray();
			return this;
		}
		
		/// <summary>
		/// Returns the Line3d or Arc3d in curves with the smallest Distance score, skipping
		/// candidates whose four-point ring from Distance crosses itself. Ties within FloatEQ go to
		/// the candidate whose midpoint is nearer curve's midpoint; an equal midpoint distance
		/// favours the later candidate. A minDistance of 0 means nothing has been accepted yet. For
		/// example, scores [5 crossing, 3, 4] give curves[1]. The result is null when every
		/// candidate crosses.
		/// </summary>
		public static Curve3d MatchCurve(Curve3d curve, List<Curve3d> curves)
		{
			//逐个匹配出最短的距离
			//在前面进行筛选，先筛选和Line1和line2相同的，如果没有相同的，再走下面这个逻辑
			double minDistance = 0.0;
			Curve3d c = null;
            for (int i = 0; i < curves.Count; i++)
            {
                if (curves[i] is Line3d || curves[i] is Arc3d)
                {
                    double dd = Distance(curve, curves[i],out List<Vector3> points);
                    // Index 0 seeds minDistance and c; later indices compare against them.
                    if (i == 0)
                    {
                        minDistance = dd;
                    }
                    //两个曲线不能相交
                    if (ContatinsOtherLine(points))
                    {
                        if (i == 0)
                        {
                            minDistance = 0;
                        }
                        continue;
                    }
                    if (i == 0)
                    {
                        c = curves[i];
                    }
                    else
                    {
                        if (MathEx.FloatEQ(minDistance, dd))
                        {
                            //进行第二步判断
                            //两个中点的距离是谁更近
                            Vector2 v2m = GetMidp(curve);
                            Vector2 v2m1 = GetMidp(curves[i]);
                            Vector2 v2m2 = GetMidp(c);
                            double dis1 = Vector2.Distance(v2m, v2m1);
                            double dis2 = Vector2.Distance(v2m, v2m2);
                            if (dis1 > dis2)
                            {
                                continue; 
                            }
                            
                        }
                        else
                        {
                            if (minDistance == 0)
                            {
                                minDistance = dd;
                            }
                            else
                            {
                                minDistance = Math.Min(dd, minDistance);
                            }
                            
                        }
                        if (minDistance == 0 || MathEx.FloatEQ(minDistance, dd))
                        {
                            c = curves[i];
                        }
                        
                    }
                 
                }
            }

            return c;

			
		}
		
		public static bool ContatinsOtherLine(List<Vector3> points)
		{
			if(IsInterset(points))
			{
				return true;
			}
			return false;

		}
		
		/// <summary>
		/// Returns the average of a line's Start and End, or GetMidPoint of a cloned arc in its own
		/// winding, projected to 2D. Other curve types give null.
		/// </summary>
		public static Vector2 GetMidp(Curve3d curve)
		{
			if (curve is Line3d line)
			{
				//如果是line
				Vector2 v21 = line.Start.Clone().ToVector2();
				Vector2 v22 = line.End.Clone().ToVector2();
				return (v21 + v22) / 2.0;
			}
			else if (curve is Arc3d arc3d)
			{
				Arc3d arc3ds = arc3d.Clone() as Arc3d;
				
				return arc3ds.GetMidPoint(arc3ds.IsClockwise).ToVector2();
			}
			
			return null;
		}

        /// <summary>
        /// Scores two curves as a side strip. It adds the 3D gaps between the GetSE points that
        /// DotResult pairs up and the 2D gap between midpoints. vectors gets line's two points
        /// followed by curve's, ordered to walk the ring line start → line end → paired end → other
        /// end. For lines whose GetSE points are Start and End, (0,0,0)→(2,0,0) with
        /// (0,1,0)→(2,1,0) scores 1 + 1 + 1 = 3.
        /// </summary>
        public static double Distance(Curve3d line, Curve3d curve, out List<Vector3> vectors)
        {
            //通过点乘方---是否为钝角（是，反向；不是，为正向）
            bool dresult = DotResult(line.Clone(), curve.Clone());
            vectors = new List<Vector3>();
            vectors.AddRange(Curve3d.GetSE(line));
            Vector2 v2Line = GetMidp(curve);
            Vector2 v2Curve = GetMidp(line);
            if (dresult)
            {
                vectors.Add(Curve3d.GetSE(curve)[1]);
                vectors.Add(Curve3d.GetSE(curve)[0]);
                return ((Curve3d.GetSE(line)[1].Clone() - Curve3d.GetSE(curve)[1]).Length()) + ((Curve3d.GetSE(line)[0].Clone() - Curve3d.GetSE(curve)[0]).Length())+
                    Vector2.Distance(v2Line,v2Curve);
            }
            else
            {
                vectors.AddRange(Curve3d.GetSE(curve));
                return ((Curve3d.GetSE(line)[1].Clone() - Curve3d.GetSE(curve)[0]).Length()) + ((Curve3d.GetSE(line)[0].Clone() - Curve3d.GetSE(curve)[1]).Length())+
                    Vector2.Distance(v2Line, v2Curve);
            }
             
        }
		
		/// <summary>
		/// Turns one matched pair into a side face, first ordering the curves so curve1 has the
		/// higher Z at its second GetSE point. Two lines give a triangle when one is a point, a
		/// planar quad when all four ends are coplanar, a ruled surface when they run the same way
		/// in XY, and null otherwise. Any pair with an arc gives a RuledSurface3d; other curve
		/// types give null.
		/// </summary>
		public static Surface3d GenerateSurface(Curve3d curve1,Curve3d curve2,bool isBackFace=false)
		{
			if(Curve3d.GetSE(curve1)[1].Z < Curve3d.GetSE(curve2)[1].Z)
			{
				Curve3d temp = curve2.Clone();
				curve2 = curve1.Clone();
				curve1 = temp;
			}
			if (curve1 is Line3d line31)
			{
				if (curve2 is Line3d line32)
				{
				   //会产生平面，直接构建一个Plane
					if(Equals(line32.End,line32.Start) || Equals(line31.End, line31.Start))
					{
						Vector3 normal;
						if(Equals(line32.End,line32.Start))
						{
							normal = line31.End.Clone().Sub(line31.Start).Normalize();
							// The cross product of the vector from the point to the line start
							// with the line direction is perpendicular to the triangle. Its
							// negation becomes the plane normal with constant 0.
							Vector3 normalPlane = line31.Start.Clone().Sub(line32.End).Cross(normal).Normalize();
							Line3d temp1 = new Line3d(line32.Start.Clone(), line31.Start.Clone());
							Line3d temp2 = new Line3d(line31.End.Clone(), line32.Start.Clone());
							return new PlanarSurface3d(new Plane(normalPlane.Negate(),0), new Profile3 { OuterLoop = new List<Curve3d> { temp1, line31.Clone(), temp2 } });
						}
						else
						{
							normal = line32.End.Clone().Sub(line32.Start).Normalize();
							Vector3 normalPlane = line31.Start.Clone().Sub(line32.Start).Cross(normal).Normalize();
							Line3d temp1 = new Line3d(line31.Start.Clone(), line32.Start.Clone());
							Line3d temp2 = new Line3d(line32.End.Clone(), line31.Start.Clone());
							return new PlanarSurface3d(new Plane(normalPlane.Negate(), 0), new Profile3 { OuterLoop = new List<Curve3d> { temp1, line32.Clone(), temp2 } });
						}
					}

					bool result = DotResult(line31, line32);
					//判断是否在同一个平面
					if (PointsCoplanar(new List<Vector3> { line31.End, line31.Start, line32.Start, line32.End }))
					{
						//是否为翻滚的情况
						Line3d Templine32 = line32;
						
						//直接构建Plane3D这个面，确定坐标系
						Vector3 normal = line31.End.Clone().Sub(line31.Start).Normalize();
						Vector3 normalPlane = line31.Start.Clone().Sub(Templine32.Start).Cross(normal).Normalize();
						Line3d temp1 = new Line3d(line31.Start.Clone(), Templine32.Start.Clone());
						Line3d temp2 = new Line3d(Templine32.End.Clone(), line31.End.Clone());
						return new PlanarSurface3d(new Plane(normalPlane.Negate(),0), new Profile3 { OuterLoop = new List<Curve3d> { line31.Clone().Reverse(), temp1, Templine32.Clone(), temp2 } });
					}
					else if (result)
					{
						//两条直线
						//返回RuledSurface
						return new RuledSurface3d(line32, line31);
					}
				}
				else if (curve2 is Arc3d arc32)
				{
					bool result = DotResult(line31, arc32);
					Line3d line31Temp = line31.Clone() as Line3d;
					return new RuledSurface3d(arc32, line31Temp);
				}
			}
			else if (curve1 is Arc3d arc31)
			{
				if (curve2 is Line3d line32)
				{
					if (Equals(line32.End, line32.Start))
					{
						return new RuledSurface3d(arc31, line32);
					}
					bool result = DotResult(arc31, line32);
					Arc3d arc32 = arc31.Clone() as Arc3d;
					return new RuledSurface3d(line32, arc32);
				}
				else if(curve2 is Arc3d arc32)
				{
					bool result = DotResult(arc31, arc32);
					Arc3d arc31Temp = arc31.Clone()as Arc3d;
					return new RuledSurface3d(arc32, arc31Temp);
				}
			}
			return null;
		}
		
		/// <summary>
		/// Projects a line or arc to 2D by dropping Z. The arc copy also carries its computed
		/// start, end and midpoint. Other curves give null.
		/// </summary>
		private Curve2d ReturnCurve2d(Curve3d curve)
		{
			if (curve is Line3d line)
			{
				return new Line2d(line.Start.Clone().ToVector2(), line.End.Clone().ToVector2());
			}
			else if (curve is Arc3d arc3d)
			{
				arc3d.computeStartAndEndPoint();
				Arc2d arc2d1 = new Arc2d() { 
					Center = arc3d.Center.Clone().ToVector2(), 
					Radius = arc3d.Radius,
					StartAngle = arc3d.StartAngle,
					EndAngle = arc3d.EndAngle,
					IsClockwise = arc3d.IsClockwise,
					Startp = arc3d.Start.Clone().ToVector2(),
					Endp = arc3d.End.Clone().ToVector2()
				};
				Vector2 v2 = arc3d.GetMidPoint().Clone().ToVector2();
				arc2d1.Midp = v2;
				return arc2d1;
			}
			return null;
			
		}

        /// <summary>
        /// Treats points as a closed polygon and reports whether any edge crosses the edge two
        /// steps after it. With four points these are the two pairs of opposite edges, so a bow-tie
        /// quad gives true. Three or fewer points always give false.
        /// </summary>
        public static bool IsInterset(List<Vector3> points)
        {
            //首尾相接
            List<Line2d> edges = new List<Line2d>();
            for (int i = 0; i < points.Count; i++)
            {
                Vector2 v2 = points[i].Clone().ToVector2();
                Vector2 v22 = new Vector2();
                if (i == points.Count - 1)
                {
                    v22 = points[0].Clone().ToVector2();
                }
                else
                {
                    v22 = points[i + 1].Clone().ToVector2();
                }
                edges.Add(new Line2d(v2, v22));

            }
            if (edges.Count() > 3)
            {
                for (int i = 0; i < edges.Count; i++)
                {
                    int index1 = i;
                    int index2 = (i + 2) % edges.Count;
                    // The rays meet even beyond the segments, so the box tests below keep only
                    // points lying on both edges.
                    Ray2d ray2d = new Ray2d(edges[index1].Start, edges[index1].Dir);
                    Ray2d ray21 = new Ray2d(edges[index2].Start, edges[index2].Dir);
                    Vector2 v2 = Intersect2d.RayWithRay(ray2d, ray21);
                    if (v2 != null)
                    {
                        Box2 box1 = new Box2().SetFromPoints(edges[index1].Start, edges[index1].End);
                        Box2 box2 = new Box2().SetFromPoints(edges[index2].Start, edges[index2].End);
                        if (box1.ContainsPoint(v2) && box2.ContainsPoint(v2))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// True when the directions from the two curves' GetSE points have a non-negative dot
        /// product in XY. Z is ignored and perpendicular counts as the same way: (1,0) with (0,1)
        /// gives 0 and true.
        /// </summary>
        public static bool DotResult(Curve3d curve,Curve3d curve1)
        {
            //求出法向量，看一下是否正反
            List<Vector3> v3s = Curve3d.GetSE(curve);
            List<Vector3> v33s = Curve3d.GetSE(curve1);
            Vector3 temp = v3s[1].Clone().Sub(v3s[0]);
            Vector3 temp2 = v33s[1].Clone().Sub(v33s[0]);


            double dot = temp.X * temp2.X + temp.Y * temp2.Y;
            if (dot >= 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Tests whether the determinant of p1−p0, p2−p0 and p3−p0 (six times the tetrahedron
        /// volume) is zero within FloatEQ. For example, four points at Z=0 give true, because every
        /// term contains a zero Z component.
        /// </summary>
        public static bool PointsCoplanar(List<Vector3> vectors)
        {
            Vector3 p0 = vectors[0];
            Vector3 p1 = vectors[1];
            Vector3 p2 = vectors[2];
            Vector3 p3 = vectors[3];

            //如果V向量共面，那么
            Vector3 v0 = new Vector3(p1.X - p0.X, p1.Y - p0.Y, p1.Z - p0.Z);
            Vector3 v1 = new Vector3(p2.X - p0.X, p2.Y - p0.Y, p2.Z - p0.Z);
            Vector3 v2 = new Vector3(p3.X - p0.X, p3.Y - p0.Y, p3.Z - p0.Z);
            double datas =
                v0.X * v1.Y * v2.Z +
                v0.Y * v1.Z * v2.X +
                v0.Z * v2.Y * v1.X -
                v0.Z * v1.Y * v2.X -
                v0.Y * v1.X * v2.Z -
                v0.X * v2.Y * v1.Z;
            if (MathEx.FloatEQ(datas,0))
            {
                return true;
            }
            return false;

      }

	}
}
