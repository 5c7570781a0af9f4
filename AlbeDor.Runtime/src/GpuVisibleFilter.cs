/*
 * Finds which of a set of polygons or meshes are visible from a projection plane by rendering them
 * on the GPU. Each item is merged into one mesh with a flat vertex color that encodes its list
 * index plus one. A grid of orthographic cameras then tiles the projected box, and each tile is
 * rendered into an offscreen target and read back. Every non-zero pixel color is decoded back into
 * an index. The result keeps the items whose color reached at least one pixel, in dictionary key
 * order rather than necessarily input order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.MathLib;
using ThreeJs4Net;

namespace AlbeDor.Runtime
{
    /// <summary>
    /// width, height and minPixelSize are read on every call, to size the tiles, the cameras, the
    /// render target and the pixel buffers; these must agree, so the fields should not change while
    /// a call is running.
    /// </summary>
    public class GpuVisibleFilter:IDisposable
    {
        public static object lockObj = new object();
        /// <summary>
        /// Source of the renderer: all drawing happens inside its InvokeRender callback, after its
        /// control's context is made current.
        /// </summary>
        IDocumentEditor docEditor;
        /// <summary>
        /// Render target size in pixels; each tile buffer holds width*height RGBA bytes, which is
        /// 4096*4096*4 = 67,108,864 bytes per tile at the defaults.
        /// </summary>
        public double width=4096;
        public double height=4096;
        /// <summary>
        /// World units covered by one pixel: the cameras use zoom = 1/minPixelSize, so one tile
        /// spans width*minPixelSize = 16384 units at the defaults.
        /// </summary>
        public double minPixelSize = 4;

        public GpuVisibleFilter(IDocumentEditor docEditor)
        {
            this.docEditor = docEditor;
        }

        /// <summary>
        /// An item's position in polys is its color code, so the decoded indices map straight back
        /// into polys.
        /// </summary>
        public List<Polygon> GpuFilter(List<Polygon> polys, WorkPlane prjPlane, Box2 box2)
        {
            //[1]将多个多边形合成一个mesh
            Mesh mergeMesh = MergeMesh(polys);

            //[2]
            var indexArr = GetVisibleIndexArr(mergeMesh,polys.Count, prjPlane, box2);

            return indexArr.Select(i => polys[i]).ToList();
        }
        //返回可见Mesh
        public List<ThreeJs4Net.Mesh> GpuFilter(List<ThreeJs4Net.Mesh> meshes,WorkPlane prjPlane, Box3 box3)
        {
            // An empty list returns the same list instance without touching the renderer.
            if (meshes.Count == 0) return meshes;
            //[1]将多个多边形合成一个mesh
            Mesh mergeMesh = MergeMesh(meshes);
            // Projects the 3D range onto the plane to get the 2D area the camera grid must cover.
            var box2 = RasterFuncs.SetPrjBox(box3, prjPlane);

            //[2]
            var indexArr = GetVisibleIndexArr(mergeMesh, meshes.Count, prjPlane, box2);

            // Any exception while mapping indices back, such as an index outside meshes, turns the
            // whole result into an empty list.
            try {
                return indexArr.Select(i => meshes[i]).ToList();
            }
            catch(Exception) { }
            return new List<Mesh>();

        }

        /// <summary>
        /// Concatenates positions, writes one color triple per vertex, and shifts each mesh's
        /// indices by the count of vertices already added; e.g. if mesh 0 has 4 vertices, index 0
        /// of mesh 1 becomes 4. Each geometry needs a "position" attribute and an index with an
        /// intArray.
        /// </summary>
        private Mesh MergeMesh(List<Mesh> meshes)
        {

            List<double> vertices = new List<double>();
            List<double> colors = new List<double>();
            List<int> indexArr = new List<int>();
            int index = 0;
            //[1]合并点，颜色，索引
            for (int i = 0; i < meshes.Count; i++)
            {
                var meshGeo = meshes[i].geometry;
                // The code is i+1 so that 0 stays free for pixels no item covers; mesh 0 gets 1,
                // and mesh 300 gets 301 (0x00012D).
                var meshColor = new Color().SetHex(i+1, AlbeDor.MathLib.ColorSpace.SRGB);
                var verticeArr = meshGeo.attributes["position"].array;
                vertices.AddRange(verticeArr.Cast<double>());
                for (int k = 0; k < verticeArr.Length / 3; k++)
                {
                    colors.Add(meshColor.R);
                    colors.Add(meshColor.G);
                    colors.Add(meshColor.B);
                }
                var arr = meshGeo.index.intArray;
                for (int k = 0; k < meshGeo.index.intArray.Length; k++)
                {
                    indexArr.Add(arr[k] + index);
                }
                index += (verticeArr.Length / 3);
            }
            //[2]构建合并后的mesh
            var geo = new BufferGeometry();
            geo.setAttribute("position", new Float32BufferAttribute(vertices.ToArray(), 3, false), false);
            geo.setAttribute("color", new Float32BufferAttribute(colors.ToArray(), 3, false), false);
            geo.setIndex(indexArr.ToArray(), false);
            // ToArray copied the data into the attributes, so the lists are no longer needed once
            // the geometry is built.
            vertices.Clear();colors.Clear();indexArr.Clear();
            vertices = null;colors = null;indexArr = null;
            // vertexColors on an unlit basic material draws each vertex's color without lighting,
            // so pixels carry the item code rather than a shaded value.
            var mat = new MeshBasicMaterial() { vertexColors = true };
            return new Mesh(geo, mat);
        }
        /// <summary>
        /// Renders the merged mesh tile by tile, then scans every RGBA pixel of every tile for item
        /// codes.
        /// </summary>
        List<int> GetVisibleIndexArr(Mesh mergeMesh,int count,WorkPlane prjPlane, Box2 box2)
        {
            //[1]显示一片mesh,并设置摄影机
            var cameraList = GetCameraList(prjPlane, box2, out int row, out int col);
          
             var pixelList = GetPixelList(cameraList, mergeMesh, row, col);
            //释放资源
            cameraList.ForEach((List<OrthographicCamera> cs) => {
                cs.ForEach((c) => { c.Dispose();   });
            });
            //[2]解析像素
            var indexFlag = new System.Collections.Concurrent.ConcurrentDictionary<int,bool>();
            pixelList.ParallelInvoke((i, buffs) => {
                buffs.ParallelInvoke((bi, buffer) => {
                    for (int j = 0; j < buffer.Length; j += 4)
                    {
                        // Reads R, G and B as the high, middle and low byte and skips alpha; e.g.
                        // bytes (0,1,45) give 301, which maps back to item 300.
                        int abc = (buffer[j] << 16) | (buffer[j + 1] << 8) | buffer[j + 2];
                        if (abc != 0)
                        {
                            var abci = abc - 1;
                            indexFlag.TryAdd(abci, true);

                        }
                    }
                 }, true);            
            }, true);
            // Every stored value is true, so this returns all decoded indices.
            return indexFlag.Keys.Where(k => indexFlag[k]).ToList();
        }

        /// <summary>
        /// Returns one RGBA buffer per camera, laid out row by row in the same shape as cameraList.
        /// </summary>
        List<List<byte[]>> GetPixelList(List<List<OrthographicCamera>> cameraList, Mesh mesh,int row,int col)
        {

            List<List<byte[]>> pixBufferList = new List<List<byte[]>>();
            docEditor.InvokeRender((render)=> {
                docEditor.EidtorControl.MakeCurrent();

                //[1]保存当前视口状态并设置新视口
                var oriVp =render.getViewport(new Vector4());
                var oriSt =render.getScissorTest();
                var oriSc =render.getScissor(new Vector4());
                var orrOldRenderTarget = render.getRenderTarget();
                var oriSize = render.getSize(new Vector2());
                GetRender(render, out var target);

                //[4]设置场景和摄影机       
                var scene = new Scene();

                // The merged mesh is the only object in the scene, so every non-zero pixel belongs
                // to an input item.
                scene.Add(mesh);

                for (int i = 0; i < row; i++)
                {
                    var rowBufferList = new List<byte[]>();

                    for (int j = 0; j < col; j++)
                    {
                        //[2]渲染场景至摄影机   
                        byte[] buffer = new byte[((int)width*(int)height)*4];
                        OrthographicCamera camera = cameraList[i][j];
                        Render(buffer,camera,render,scene);
                        rowBufferList.Add(buffer);
                    }
                    pixBufferList.Add(rowBufferList);
                }
                scene.Dispose();          
                //[5]回复原视口状态
                target.dispose();
                render.setRenderTarget(orrOldRenderTarget);
                render.setSize(oriSize.X, oriSize.Y, true);
                render.setViewPort(oriVp);
                render.setScissorTest(oriSt);
                render.setScissor(oriSc);
            });
            return pixBufferList;
        }
        /// <summary>
        /// Draws into the currently bound target and reads its whole area into buffer; buffer needs
        /// rt.width*rt.height*4 bytes, which holds because GetRender made the target from the same
        /// width and height.
        /// </summary>
        private void Render(byte[] buffer,OrthographicCamera camera,WebGLRenderer render,Scene scene)
        {
            render.render(scene, camera);
            var rt =render.getRenderTarget();
            render.readRenderTargetPixels(rt, 0, 0, rt.width, rt.height, buffer);
        }
        List<List<OrthographicCamera>> GetCameraList(WorkPlane prjPlane, Box2 box2, out int row, out int col)
        {
            //[1]获取以单位像素为精度的基本单元尺寸
            //[2]根据整体尺寸计算基本单元的行，列
            //[3]计算基本单位的格网坐标
            var gridPosArr = GetCameraGridPosArr(prjPlane, box2,  out  row, out  col);
            //[4]计算基本格网尺寸正交投影摄像机对象列表
            return GetCameraList(gridPosArr,  row,  col,prjPlane);
        }
        /// <summary>
        /// Builds one orthographic camera per grid point, looking along -ZAxis with the plane's
        /// YAxis as up; the frustum of ±width/2 by ±height/2 divided by zoom spans
        /// width*minPixelSize by height*minPixelSize world units.
        /// </summary>
        List<List<OrthographicCamera>> GetCameraList(List<List<Vector3>> gridPosArr,int row,int col,WorkPlane prjPlane)
        {
            double width2   = width/2;
            double height2 = height/2;
            double  zoom = 1/ minPixelSize;
            var list = new List<List<OrthographicCamera>>();
            Vector3 dir =prjPlane.ZAxis.Clone().Negate();
            Vector3 up = prjPlane.YAxis;
            for (int i = 0; i < row; i++)
            {
                List<OrthographicCamera> rowList = new List<OrthographicCamera>();
                for (int j = 0; j < col; j++)
                {
                    var pos = gridPosArr[i][j];
                    // Near 0.1 and far 900000 bound the depth seen from the plane point, so
                    // geometry behind the camera or farther away than that is not drawn.
                    OrthographicCamera camera = new OrthographicCamera(-width2, width2, height2, -height2, 0.1, 900000);

                    camera.position.Copy(pos);
                    camera.up.Copy(up);
                    camera.zoom = zoom;
                    camera.LookAt(pos.Clone().Add(dir));
                    camera.updateProjectionMatrix();
                    rowList.Add(camera);
                }
                list.Add(rowList);
            }
            return list;
        }
        /// <summary>
        /// Uses the fewest tiles that one camera span can cover, then spaces them evenly; e.g. a
        /// box 40000 units wide with 16384-unit tiles gives col = ceil(2.44) = 3, with cells
        /// 13333.3 wide centered at Min.X + 6666.7, 20000 and 33333.3.
        /// </summary>
        List<List<Vector3>> GetCameraGridPosArr(WorkPlane prjPlane, Box2 box2, out int row,out int col)
        {
            //[2]根据整体尺寸计算基本单元的行，列
            double w = width* minPixelSize;
            double h = height * minPixelSize;
            Vector2 boxSize = box2.GetSize();
            col =(int)Math.Ceiling(boxSize.X / (w));
            // A box with zero width or height gives zero columns or rows, so no tile is rendered
            // and the result is empty.
            row =(int)Math.Ceiling(boxSize.Y / h);
            //[3]计算基本单位的格网坐标
            double x = boxSize.X / col;
            double hx = x / 2;
            double y = boxSize.Y / row;
            double hy = y / 2;
            var arr= new List<List<Vector3>>();
            for (int i = 0; i < row; i++)
            {
                var rowList = new List<Vector3>();
                for (int j = 0; j < col; j++)
                {
                    Vector23D pos = new Vector23D(box2.Min.X+j*x+hx, box2.Min.Y+i*y+ hy);
                    // Cell centers are 2D plane coordinates, converted to world points that become
                    // the camera positions.
                    rowList.Add(prjPlane.PointToWorld(pos,false));
                }
                arr.Add(rowList);
            }

            return arr;
        }
        /// <summary>
        /// Resizes the renderer to the tile size and binds a new target of the same size;
        /// GetPixelList disposes the target and restores the previous one.
        /// </summary>
        void GetRender( WebGLRenderer render,out WebGLRenderTarget target)
        {
            render.setSize(width, height, true);
            target = new WebGLRenderTarget((int)width, (int)height);
            render.setRenderTarget(target);
        }
        /// <summary>
        /// Numbers the points 0, 1, 2… across all polygons, so the vertices form one flat triangle
        /// list in which every three consecutive points make a triangle; a polygon's triangles stay
        /// its own only when its point count is a multiple of three.
        /// </summary>
        private Mesh MergeMesh(List<Polygon> polys)
        {
            Box3 allBox=new Box3();
            List<double> vertices=new List<double>();
            List<double> colors=new List<double>();
            List<int> indexArr=new List<int>();
            int index=0;
            for(int i=0;i< polys.Count;i++)
            {
                var poly =polys[i];
                var color =new Color().SetHex(i+1, AlbeDor.MathLib.ColorSpace.SRGB);
                for (int j=0;j< poly.Points.Length;j++)
                {
                    var p3 = poly.Points[j];
                    vertices.Add(p3.X);
                    vertices.Add(p3.Y);
                    vertices.Add(p3.Z);
                    colors.Add(color.R);
                    colors.Add(color.G);
                    colors.Add(color.B);
                    indexArr.Add(index++);
                }
            }
            var geo = new BufferGeometry();
            geo.setAttribute("position",new Float32BufferAttribute(vertices.ToArray(),3));
            geo.setAttribute("color", new Float32BufferAttribute(colors.ToArray(), 3));
            geo.setIndex(indexArr.ToArray());
            vertices.Clear(); colors.Clear(); indexArr.Clear();
            vertices = null; colors = null; indexArr = null;
            var mat = new MeshBasicMaterial() { vertexColors =  true };
            return new Mesh(geo, mat);
        }

        public void Dispose()
        {
        }
    }
}
