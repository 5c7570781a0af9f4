/*
 * Keeps one shared table of rendering materials, looked up by uuid. Initilize fills it with fixed
 * built-in colours and textures, then with entries read from two zip archives kept in a Material
 * folder beside the assembly. LoadJson prepares each archive, extracts its textures folder to
 * disk, parses materials.json, and adds each complete entry both to the table and to MaterialGroup
 * with a source tag. Lookups go through GetMaterial or GetMaterialInfo on Instance, so they find
 * nothing until Initilize has run. ExtractFolderFromZip does the extraction, and two helpers pack
 * and unpack 0xAARRGGBB colour values.
 */
using AlbeDor.MathLib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace AlbeDor.Core {
    /// <summary>
    /// 材料管理器
    /// </summary>
    public class MaterialManager {
        /// <summary> 默认材料管理器实例 </summary>
        public static MaterialManager Instance { get; private set; } = new MaterialManager();
        /// <summary>
        /// Read by uuid through TryGetValue and listed through Values; in this class only Initilize
        /// and LoadJson add to it.
        /// </summary>
        MaterialCollection materials = new MaterialCollection();

        #region 预定义材料uuid
        /// <summary>
        /// This is the only built-in id that is not in GUID form.
        /// </summary>
        public const string DefaultUuid = "0"; // 默认材料/白色
        public const string MasonryUuid = "288CC2B9-7DA0-BB0B-40BC-EC658CBAB2A0"; // 砌体
        public const string ConcreteUuid = "0F626F79-F2DF-AEE9-011D-81ED8B29460A"; // 混凝土
        public const string WoodUuid = "DCF9ACE2-B105-9AE7-C68C-2C7D1FD7DF6A"; // 木质
        public const string GlassUuid = "AC5D2585-056B-4A56-9BE4-366FECE411A1"; // 玻璃
        public const string Metal1Uuid = "3285AF4F-9738-4747-9570-07925CBE729A"; // 金属1
        public const string Metal2Uuid = "76D50488-ADA7-40FF-B033-CAE6F130D002"; // 金属2
        public const string PtxUuid = "8c4640cc-d42a-4dfc-86b5-fb6d6cd5b063"; // 碰头构件材料

        public const string BeamUuid = "34dccb03-1982-4afd-8d0a-a4a788f462ad"; // 结构梁(浅蓝)
        public const string ColumnUuid = "ffadcd59-5549-47db-a082-133af2c2586e"; // 结构柱(黄色)
        public const string BraceUuid = "9B04EB9D-93EF-92BA-CFA3-66A7A7A27288"; // 斜杆(紫色)
        public const string FoundationUuid = "8FDAD2F1-1C06-06E7-DB56-2B10DD64CBCD"; // 基础
        public const string PileCapUuid = "FF9029AE-5FF8-0BCE-DDC7-98E1AF76A77D"; // 桩基承台
        public const string PileUuid = "E8BC99CF-19B4-2C04-C4FB-001992700B2D"; // 桩
        public const string Raft = "A9AD996E-F3C3-EDE0-18BF-68BE211CEC2F"; // 筏板(土灰色)
        public const string ShearWallUuid = "88c9e9d6-cbd8-41bc-a008-6a240960b5ad"; // 结构墙(亮绿)
        public const string SlabUuid = "d753c266-5ba6-42e5-b19a-3d5a7f4717b4"; // 结构板(半透视灰色)

        public const string LawnUuid = "4778BE48-91B2-ED64-0269-7D3660BEEEEA"; // 草坪
        public const string EarthworkUuid = "DCF41835-B91E-129B-6245-E6B8759A4FD0"; // 土方
        public const string RoadUuid = "09537C2F-50BB-9069-974C-3CD413108C4D"; // 硬化地面
        public const string AsphaltUuid = "524BA75A-239A-1B6C-8C70-2E209F121E0A"; // 沥青
        // 土坡支护以及土石方施工图模式、现浇框架地平地模式、现浇框架设计模式、砌体结构施工图模式、板房布置模式
        public const string FrameStructureUuid = "4568BE23-16B2-ED33-0852-7D3320BEEEEA"; // 框架结构
        public const string SiteUuid = "F5E31908-E3CC-0494-1D46-8A946AF79D97"; // 土壤
        public const string VegetationUuid = "03D3BC82-4EB2-1843-5FAA-47BEFA207914"; // 植被

        public const string CurtainUuid = "B07C0202-4565-FCBA-BB96-F9CF07228C72"; // 板房布置-玻璃幕墙示意
        public const string BoardUuid = "5E637FC6-91BB-F79C-246E-465204B0123E"; // 板房布置-板房地板
        public const string RoofUuid = "5FBD8B30-9F25-DC5F-CDFA-7E72A3DC8940"; // 板房布置-板房屋顶
        public const string DoorUuid = "0BE31F06-AF2C-0078-A9EA-806C2734DC39"; // 门
        public const string Glass2Uuid = "2dc54539-3f2f-4062-abb2-d082fc3f5caa"; // 玻璃2
        #endregion

        /// <summary>
        /// 按预定义材料uuid初始化材料
        /// </summary>
        public static void Initilize() {
            // Clearing first means a repeat call rebuilds the table instead of adding the
            // built-ins on top of the old entries.
            Instance.materials.Clear();
            // Built-ins with RepeatTexture use relative ".\Resources" paths, which resolve against
            // the current working directory, not the assembly folder used by LoadJson.
            Instance.materials.Add(new MaterialInfo { Color=new Color(0xFFFFFF),Opcity=1,Uuid=MaterialManager.DefaultUuid,Name="默认"}); // 默认材料
            Instance.materials.Add(new MaterialInfo {Color=new Color(0xFFFFFF),Opcity=1,Uuid=RoadUuid,Name="硬化地面",RepeatTexture=@".\Resources\Texture\Road.jpg"}); // 硬化地面
            Instance.materials.Add(new MaterialInfo {Color=new Color(0xaaaaaa),Opcity=1,Uuid=MasonryUuid,Name="砌体",RepeatTexture=@".\Resources\Texture\Concrete.jpg"}); // 砌体
            Instance.materials.Add(new MaterialInfo {Color=new Color(0xFFFFFF),Opcity=1,Uuid=ConcreteUuid,Name="混凝土",RepeatTexture=@".\Resources\Texture\Concrete.jpg"}); // 混凝土
            Instance.materials.Add(new MaterialInfo {Color=new Color(0xffffff),Opcity=1,Uuid=WoodUuid,Name="木质",RepeatTexture=@".\Resources\Texture\Wood3.jpg"}); // 木质
            // Glass has no texture; its look comes from opacity 0.3, zero roughness and a bluish
            // specular colour.
            Instance.materials.Add(new MaterialInfo {Color=new Color(0xffffff),Opcity=0.3,Uuid=GlassUuid,Name="玻璃",Roughness=0,Shininess=12,Specular=new Color(0x4488ee) }); // 玻璃
            Instance.materials.Add(new MaterialInfo {Color=new Color(0xffffff),Opcity=1,Uuid=Metal2Uuid,Name="金属",RepeatTexture=@".\Resources\Texture\Metal2.jpg",Metalness=0.4f,Roughness=0.2f }); // 金属2
            Instance.materials.Add(new MaterialInfo {Color=new Color(0xffffff),Opcity=1,Uuid=Metal1Uuid,Name="金属",RepeatTexture=@".\Resources\Texture\Metal.jpg",Metalness=0.4f,Roughness=0.2f }); // 金属
            Instance.materials.Add(new MaterialInfo {Color=new Color(0x00f000),Opcity=0.4,Uuid=PtxUuid,Name="碰头线"}); // 碰头线

            // The structural entries below are plain colours with no texture. Only the slab is
            // see-through, at opacity 0.4.
            Instance.materials.Add(new MaterialInfo {Color=new Color(0x00ffff),Opcity=1,Uuid=BeamUuid,Name="结构梁"}); // 结构梁
            Instance.materials.Add(new MaterialInfo {Color=Color.Yellow,Opcity=1,Uuid=ColumnUuid,Name="结构柱"}); // 结构柱
            Instance.materials.Add(new MaterialInfo {Color=new Color(0x9932cc),Opcity=1,Uuid=BraceUuid,Name="斜杆"}); // 斜杆
            Instance.materials.Add(new MaterialInfo {Color=new Color(0x00d97f),Opcity=1,Uuid=FoundationUuid,Name="基础"}); // 基础
            Instance.materials.Add(new MaterialInfo {Color=new Color(0x805528),Opcity=1,Uuid=PileCapUuid,Name="桩基承台"}); // 桩基承台
            Instance.materials.Add(new MaterialInfo {Color=new Color(0xdf00db),Opcity=1,Uuid=PileUuid,Name="桩"}); // 桩
            Instance.materials.Add(new MaterialInfo {Color=new Color(0xA6A29B),Opcity=1,Uuid=Raft,Name="筏板"}); // 筏板
            Instance.materials.Add(new MaterialInfo {Color=new Color(0x00ff00),Opcity=1,Uuid=ShearWallUuid,Name="结构墙"}); // 结构墙
            Instance.materials.Add(new MaterialInfo {Color=new Color(0x808080),Opcity=0.4,Uuid=SlabUuid,Name="结构板"}); // 结构板

            Instance.materials.Add(new MaterialInfo { Color = new Color(0xFFFFFF), Opcity = 1, Uuid = LawnUuid, Name = "草坪", RepeatTexture = @".\Resources\Texture\草皮.jpg" }); // 草坪
            Instance.materials.Add(new MaterialInfo { Color = new Color(0xFFFFFF), Opcity = 1, Uuid = EarthworkUuid, Name = "土方", RepeatTexture = @".\Resources\Texture\Earthwork.jpg" }); // 土方
            Instance.materials.Add(new MaterialInfo { Color = new Color(0xFFFFFF), Opcity = 1, Uuid = AsphaltUuid, Name = "沥青", RepeatTexture = @".\Resources\Texture\Asphalt.jpg" }); // 沥青

            Instance.materials.Add(new MaterialInfo { Color = new Color(0xFFFFFF), Opcity = 1, Uuid = FrameStructureUuid, Name = "框架结构", RepeatTexture = ".\\Resources\\Texture\\FrameStructure.jpg" }); // 框架结构
            Instance.materials.Add(new MaterialInfo {Color=new Color(0xFFFFFF),Opcity=1,Uuid=SiteUuid,Name="土壤", RepeatTexture=@".\Resources\Texture\土壤.jpg"}); // 土壤
            Instance.materials.Add(new MaterialInfo {Color=new Color(0xFFFFFF),Opcity=1,Uuid=VegetationUuid,Name="植被", RepeatTexture=@".\Resources\Texture\植被.jpg"}); // 植被

            Instance.materials.Add(new MaterialInfo {Color=new Color(0xFFFFFF),Opcity=1,Uuid= CurtainUuid, Name="板房幕墙",RepeatTexture=@".\Resources\Texture\幕墙材质.png" }); //板房布置-幕墙
            Instance.materials.Add(new MaterialInfo {Color=new Color(0xFFFFFF),Opcity=1,Uuid= BoardUuid, Name="板房地板",RepeatTexture=@".\Resources\Texture\板房地板.jpg" }); //板房布置-地板
            Instance.materials.Add(new MaterialInfo {Color=new Color(0xFFFFFF),Opcity=1,Uuid= RoofUuid, Name="板房屋顶",RepeatTexture=@".\Resources\Texture\蓝屋顶.jpg" }); //板房布置-屋顶

            // The door sets its image through a TextureInfo in Map instead of RepeatTexture.
            Instance.materials.Add( new MaterialInfo { Color = new Color(0xFFFFFF), Opcity = 1, Uuid = DoorUuid, Name = "门" ,
                Map=new TextureInfo{Map=@".\Resources\Texture\门.jpg" }}); // 门
            // Archives load after every built-in. The template archive is tagged 1 in
            // MaterialGroup and the custom archive 0, and each archive is created empty if it is
            // missing.
            MaterialManager.LoadJson("MaterialTemplate.zip",1);
            MaterialManager.LoadJson("CustomizeMaterial.zip",0);
        }
        /// <summary>
        /// 根据uuid查找材料
        /// </summary>
        /// <param name="uuid">材料(图元)uuid</param>
        /// <returns>材料</returns>
        public MaterialInfo GetMaterialInfo(string uuid) {
            // Null or empty gives null without a lookup.
            if(string.IsNullOrEmpty(uuid)) {// 硬化的外地面没设置材质 会进入
                return null;
            }
            // The TryGetValue result is not checked; mInfo is returned whether or not the uuid was
            // found.
            this.materials.TryGetValue(uuid, out MaterialInfo mInfo);
            return mInfo;
        }
        /// <summary>
        /// 根据uuid查找材料
        /// </summary>
        /// <param name="uuid">材料(图元)uuid</param>
        /// <returns>材料</returns>
        public static MaterialInfo GetMaterial(string uuid) {
            return Instance.GetMaterialInfo(uuid);
        }
        /// <summary>
        /// 获取所有材料列表
        /// </summary>
        /// <returns>所有材料列表</returns>
        public static List<MaterialInfo> GetAllMaterials() {
            // ToList builds a new list, so adding to or removing from it does not change the
            // manager's table.
            return MaterialManager.Instance.materials.Values.ToList();
        }
        /// <summary>
        /// 存储提取MaterialInfo的材质分组
        /// </summary>
        public static List<(int from, MaterialInfo mat)> MaterialGroup =new List<(int from, MaterialInfo mat)>();
        /// <summary>
        /// 读取压缩包json，将内容转化为MaterialInfo添加到MaterialManager中
        /// </summary>
        private static void LoadJson(string zipName,int from) {
            //自定义材质.json
            string root= Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Both paths are based on the executing assembly's folder, so the working directory
            // does not affect them.
            string zipPath =Path.Combine(root, "Material\\" + zipName);
            string jsonDirectory =Path.Combine(root,"Material\\textures");
            if (!Directory.Exists(Path.GetDirectoryName(zipPath))) {
                Directory.CreateDirectory(Path.GetDirectoryName(zipPath));
            }
            // A zero-length file is created here, and the Update-mode open below turns it into an
            // archive holding only the two folder entries.
            if (!File.Exists(zipPath)) {
                using (var stream = File.Create(zipPath)) {}
            }
            using(var zip= ZipFile.Open(zipPath,ZipArchiveMode.Update)) {
                // The "textures/" and "previews/" folder entries are added only when absent, so
                // calling this on an existing archive leaves it unchanged apart from these two
                // entries.
                if (zip.GetEntry("textures/") == null) {
                    zip.CreateEntry("textures/");
                }
                if(zip.GetEntry("previews/") == null) {
                    zip.CreateEntry("previews/");
                }
            }
            if (File.Exists(zipPath)) {
                // Textures are extracted before the JSON is read, so the File.Exists check on each
                // map path below sees files from this archive.
                ExtractFolderFromZip(zipPath, "textures/", jsonDirectory);
                using (ZipArchive zip = ZipFile.OpenRead(zipPath)) {
                    ZipArchiveEntry jsonEntry = zip.GetEntry("materials.json");
                    // An archive without materials.json contributes nothing beyond its extracted
                    // textures.
                    if (jsonEntry == null) { return; }
                    using (StreamReader reader = new StreamReader(jsonEntry.Open(), System.Text.Encoding.UTF8)) {
                        string content = reader.ReadToEnd();
                        // Each listed key is read with GetProperty, which throws when the key is
                        // absent, so an incomplete material entry is skipped and later entries in
                        // that archive still load.
                        JsonElement jsonRoot = JsonDocument.Parse($"{content}").RootElement;

                        // A missing "materials" key or a non-array value throws here, outside the
                        // per-material try, and stops this archive.
                        foreach (JsonElement material in jsonRoot.GetProperty("materials").EnumerateArray()) {
                            // Only KeyNotFoundException is caught. A value that Convert cannot
                            // parse, such as "abc" for opacity, throws out of LoadJson and stops
                            // Initilize.
                            try {
                            MaterialInfo mat = new MaterialInfo();

                            mat.Uuid = material.GetProperty("id").ToString();
                            mat.Name = material.GetProperty("name").ToString();
                            mat.Category = material.GetProperty("category").ToString();
                            // Values go through ToString and Convert, so a JSON true becomes
                            // "True" and a JSON 0.5 becomes "0.5" before conversion.
                            mat.Transparent = Convert.ToBoolean(material.GetProperty("transparent").ToString());
                            mat.Opcity = Convert.ToDouble(material.GetProperty("opacity").ToString());
                            mat.Roughness = Convert.ToDouble(material.GetProperty("roughness").ToString());
                            mat.Metalness = Convert.ToDouble(material.GetProperty("metalness").ToString());
                            mat.Ior = Convert.ToDouble(material.GetProperty("ior").ToString());
                            mat.Reflectivity = Convert.ToDouble(material.GetProperty("reflectivity").ToString());
                            mat.Iridescence = Convert.ToDouble(material.GetProperty("iridescence").ToString());
                            mat.IridescenceIOR = Convert.ToDouble(material.GetProperty("iridescenceIOR").ToString());
                            mat.Sheen = Convert.ToDouble(material.GetProperty("sheen").ToString());
                            mat.SheenRoughness = Convert.ToDouble(material.GetProperty("sheenRoughness").ToString());
                            mat.Clearcoat = Convert.ToDouble(material.GetProperty("clearcoat").ToString());
                            mat.ClearcoatRoughness = Convert.ToDouble(material.GetProperty("clearcoatRoughness").ToString());
                            mat.Specularntensity = Convert.ToDouble(material.GetProperty("specularntensity").ToString());
                            // The stored value is wrapped as an rgb() string, so "255,128,0" is
                            // passed to Color.Set as "rgb(255,128,0)".
                            mat.Color = new Color(null).Set("rgb(" + material.GetProperty("color").ToString() + ")");
                            mat.Emissive = new Color(null).Set("rgb(" + material.GetProperty("emissive").ToString() + ")");
                            mat.SheenColor = new Color(null).Set("rgb(" + material.GetProperty("sheenColor").ToString() + ")");
                            mat.SpecularColor = new Color(null).Set("rgb(" + material.GetProperty("specularColor").ToString() + ")");

                            // The map is optional; without it, or without its file on disk, wrap,
                            // offset, repeat, center and rotation are all ignored.
                            if (material.TryGetProperty("map", out JsonElement mmap)) {
                                // Only the file name of the JSON value is kept and joined to the
                                // extracted textures folder. For example, "textures/brick.jpg"
                                // becomes Material\textures\brick.jpg.
                                string path = Path.Combine(jsonDirectory, Path.GetFileName(mmap.ToString()));
                                if (File.Exists(path)) {
                                    // Defaults to repeat wrapping on both axes with a repeat of
                                    // (1,1); the optional keys below then override these.
                                    mat.Map = new TextureInfo() { Map = path, WrapS =WrapType.RepeatWrapping, WrapT= WrapType.RepeatWrapping , Repeat=(1,1)};
                                    if (material.TryGetProperty("wrapS",out JsonElement wrapsEle)) {
                                        // The integer is cast straight to WrapType, and a
                                        // non-integer value keeps RepeatWrapping.
                                        if (Int32.TryParse(wrapsEle.ToString(),out int wrapsInt)) {
                                            mat.Map.WrapS = (WrapType)wrapsInt;
                                        }
                                    }
                                    if (material.TryGetProperty("wrapT", out JsonElement wraptEle)) {
                                        if (Int32.TryParse(wraptEle.ToString(), out int wrapsInt)) {
                                            mat.Map.WrapT = (WrapType)wrapsInt;
                                        }
                                    }
                                    if (material.TryGetProperty("offset",out JsonElement offsetEle)) {
                                        if(!string.IsNullOrEmpty(offsetEle.ToString())) {
                                            string offsetStr = offsetEle.ToString();
                                            // The string's first and last characters are dropped
                                            // and it is split at the comma found by
                                            // JsString.indexOf. For "[0.5,0.25]" the comma is at
                                            // 4, so Substring(1,3) gives "0.5" and Substring(5,
                                            // 10-2-4=4) gives "0.25".
                                            int offset = JsString.indexOf(offsetStr, ",",0);
                                            mat.Map.Offset.Item1 = double.Parse( offsetStr.Substring(1, offset-1));
                                            mat.Map.Offset.Item2 = double.Parse( offsetStr.Substring(offset+1,offsetStr.Length-2-offset)); ;
                                        }
                                    }
                                    if (material.TryGetProperty("repeat", out JsonElement repeatEle)) {
                                        if (!string.IsNullOrEmpty(repeatEle.ToString())) {
                                            string offsetStr = repeatEle.ToString();
                                            int repeat = JsString.indexOf(offsetStr, ",",0);
                                            // Repeat uses the same split as offset, so "(2,3)"
                                            // gives 2 and 3.
                                            mat.Map.Repeat.Item1 = double.Parse( offsetStr.Substring(1,repeat-1));
                                            mat.Map.Repeat.Item2 = double.Parse( offsetStr.Substring(repeat+1,offsetStr.Length-2-repeat)); ;
                                        }
                                    }
                                    if (material.TryGetProperty("center", out JsonElement centerEle)) {
                                        if (!string.IsNullOrEmpty(centerEle.ToString())) {
                                            string centerStr = centerEle.ToString();
                                            int center = JsString.indexOf(centerStr, ",",0);
                                            // Center is parsed the same way into X and Y.
                                            mat.Map.Center.X =double.Parse( centerStr.Substring(1, center-1));
                                            mat.Map.Center.Y =double.Parse( centerStr.Substring(center+1,centerStr.Length-2-center)); ;
                                        }
                                    }
                                    if(material.TryGetProperty("rotation",out JsonElement rotationEle)) {
                                        // A rotation that does not parse as a double keeps the
                                        // TextureInfo's default.
                                        if ( double.TryParse(rotationEle.ToString(),out double rotation)) {
                                           mat.Map.Rotation =rotation;
                                        }
                                    }
                                }
                            }
                            // Optional; when absent, ShadingARGB keeps its default, and the text
                            // must parse as an unsigned 32-bit number.
                            if (material.TryGetProperty("shadingARGB", out JsonElement shadingEle)) {
                                mat.ShadingARGB = Convert.ToUInt32(shadingEle.ToString());
                            }
                            // These four keys are required and are read after the texture
                            // settings, so a material lacking, say, "preview" is dropped even when
                            // its map resolved.
                            mat.RoughnessMap = material.GetProperty("roughnessMap").ToString();
                            mat.MetalnessMap = material.GetProperty("metalnessMap").ToString();
                            mat.NormalMap = material.GetProperty("normalMap").ToString();
                            mat.Preview = material.GetProperty("preview").ToString();
                            // A material is added only after every required key was read, so a
                            // skipped entry leaves no partial record in either list.
                            MaterialManager.Instance.materials.Add(mat);
                            // The tag is the from argument: 1 for the template archive, 0 for the
                            // custom archive, in the order the materials were read.
                            MaterialManager.MaterialGroup.Add((from,mat));
                            } catch (KeyNotFoundException) {
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 解压文件
        /// </summary>
        /// <param name="zipPath">文件路径</param>
        /// <param name="sourceFolder">压缩包内部源文件夹</param>
        /// <param name="targetDirectory">解压到的文件目录</param>
        public static void ExtractFolderFromZip(string zipPath, string sourceFolder, string targetDirectory) {
            // When the archive is missing, the method returns before the target folder is created.
            if (!File.Exists(zipPath)) { return; }

            // "textures", "textures\" and "textures/" all become "textures/", so the prefix test
            // matches only entries inside that folder.
            sourceFolder = sourceFolder.Replace('\\', '/').TrimEnd('/') + "/";
            Directory.CreateDirectory(targetDirectory);
            // Entries must resolve inside this folder, separator included, so a sibling such as
            // "target2" does not pass for "target".
            string targetRoot = Path.GetFullPath(targetDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

            using (ZipArchive archive = ZipFile.OpenRead(zipPath)) {
                foreach (ZipArchiveEntry entry in archive.Entries) {
                    // 跳过目录条目，只处理文件
                    if (!entry.FullName.EndsWith("/") &&
                        entry.FullName.Replace('\\', '/').StartsWith(sourceFolder, StringComparison.OrdinalIgnoreCase)) {
                        // 计算带文件夹结构的目标路径
                        string relativePath = entry.FullName.Replace('\\', '/').Substring(sourceFolder.Length);
                        // GetFullPath resolves "." and ".." segments, so the containment check
                        // below sees where the file would really be written.
                        string targetPath = Path.GetFullPath(Path.Combine(targetDirectory, relativePath));

                        // 检查文件是否已存在 
                        if (!File.Exists(targetPath)) {
                            // Files already on disk are left untouched, so later runs do not
                            // replace textures extracted earlier. An entry that resolves outside
                            // targetRoot ends the whole extraction, and entries after it are not
                            // extracted.
                            if (!targetPath.StartsWith(targetRoot, StringComparison.OrdinalIgnoreCase)) {
                                return; // 路径遍历攻击
                            }

                            // 确保目标目录存在
                            Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
                            // 提取文件
                            entry.ExtractToFile(targetPath, overwrite: true);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// RGB转ARGB(0xAARRGGBB)
        /// </summary>
        /// <param name="r">红(0-255)</param>
        /// <param name="g">绿(0-255)</param>
        /// <param name="b">蓝(0-255)</param>
        /// <param name="a">透明度(0-255)</param>
        /// <returns>ARGB格式</returns>
        public static uint RgbToArgb(byte r, byte g, byte b, byte a) {
            // Each byte is shifted into its slot. For example, r=0x12, g=0x34, b=0x56, a=0xFF
            // gives 0xFF123456.
            return ((uint)a << 24) | ((uint)r << 16) | ((uint)g << 8) | b;
        }

        /// <summary>
        /// ARGB转RGB
        /// </summary>
        /// <param name="argbValue">0xAARRGGBB格式的整数</param>
        /// <returns>包含 A, R, G, B 分量的元组</returns>
        public static (byte a, byte r, byte g, byte b) ArgbToRgb(uint argbValue) {
            // Each shift moves a byte to the bottom and the 0xFF mask keeps those 8 bits, so
            // 0x80FF0000 gives a=0x80, r=0xFF, g=0, b=0. The tuple is ordered (a, r, g, b), while
            // RgbToArgb takes (r, g, b, a).
            byte a = (byte)((argbValue >> 24) & 0xFF); // 提取高8位作为透明度
            byte r = (byte)((argbValue >> 16) & 0xFF); // 提取次高8位作为红色分量
            byte g = (byte)((argbValue >> 8) & 0xFF);  // 提取第三8位作为绿色分量
            byte b = (byte)(argbValue & 0xFF);         // 提取末8位作为蓝色分量
            return (a, r, g, b);
        }
    }
}
