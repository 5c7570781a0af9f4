/*
 * Holds rendering parameters for a material and its texture, plus three collections that key
 * materials by Uuid or by name. MaterialInfo.Clone deep-copies the texture through
 * TextureInfo.Clone, and MaterialCollection stores such clones, so callers keep their own
 * instance. Equality of materials rests on the combined hash of their fields rather than on a
 * field-by-field comparison.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;

namespace AlbeDor.MathLib {
  public class MaterialInfo
  {
    public int Example { get; set; } // 1 普通 2 点 3 族 4 标高线
    public string Uuid {  get; set; }
    public string Name { get; set; }
    public double Shininess { get; set; }// 镜面反射的强度
    public bool Transparent { get; set; }
    /// <summary>
    /// ARGB的uint显示值, 因 WPF 用ARGB表达颜色信息
    /// </summary>
    public uint ShadingARGB=0xFFFFFFFF;
    public string Category { get; set; } = "其他";
    public double Metalness { get; set; }
    public Color Specular { get; set; } = new Color(0xFFFFFF);
    public double Opcity { get; set; } = 1; // 不透明（1）, 全透明（0）
    public Color Color { get; set; } = new Color(0xFFFFFF);
    public Color Emissive { get; set; } = new Color(0);
    public double Roughness { get; set; } = 1.0;//粗糙度属性控制反射多少光，值为0光滑材料的反射最大，为1完全粗糙材料不反射不了光
    public double Iridescence { get; set; }//光泽效果。 值为 0.0 - 1.0。
    public double Ior { get; set; } = 1.5;
    public double Reflectivity { get; set; } = 0.5;

    public double IridescenceIOR {get;set;} = 1.3;
    public double Sheen { get; set; }//具有纯色布料和绒面革一样的细微光泽，看起来特别像布料材质
    public double SheenRoughness { get; set; } = 1;//光泽反射点的粗糙度
    public double Clearcoat { get; set; }//对象顶部覆盖了一层透明漆，如汽车的外观或者家具，清漆材质可以做出发亮的质感
    public double ClearcoatRoughness { get; set; }//清漆层的粗糙度
    public Color SheenColor{ get; set; } = new Color(0);//入射光泽反射率
    public double Specularntensity { get; set; } = 0.1;
    public Color SpecularColor { get; set; } = new Color(0xFFFFFF);//  氧化铝的F（0度角）为[0.9, 0.9, 0.9]，衍射度为1.65，而水晶的F为（0.08，0.08，0.08），衍射度为2.0
    public double EnvMapIntensity { get; set; } = 1;//光泽反射的影响程度
    public string RepeatTexture { get; set; }
    public TextureInfo Map { get; set; }
    public string RoughnessMap { get; set; }//粗糙度贴图
    public string AlphaMap { get; set; }//透视图，透明度
    public string MetalnessMap { get; set; }//金属对光的反射影响程度
    public string NormalMap { get; set; }//表面凹凸贴图。 与bumpMap相似，但非常适用于低多边形渲染。 使用切线空间法线贴图
    public string IridescenceMap { get; set; }//光泽反射的总量随角度变化的效果
    public string Preview { get; set; }
    public string EnvMap { get; set; }  // 理解为物体贴图


    public MaterialInfo Clone() {

      // Map is cloned so the copy owns its own TextureInfo and Center; other reference-typed
      // values are assigned as they are.
      var newCloneObject = new MaterialInfo  {
        ShadingARGB=this.ShadingARGB,
        Uuid = Uuid,
        Color = Color,
        Opcity=Opcity,
        Name=Name,
        RepeatTexture = RepeatTexture,
        Map = Map?.Clone(),
        Metalness = Metalness,
        Roughness = Roughness,
        Emissive = Emissive,
        Transparent = Transparent,
        Shininess = Shininess,
        Specular = Specular,
        SpecularColor = SpecularColor,
        Ior = Ior,
        Reflectivity = Reflectivity,
        Iridescence = Iridescence,
        IridescenceIOR = IridescenceIOR,
        Sheen = Sheen,
        SheenRoughness = SheenRoughness,
        Clearcoat = Clearcoat,
        ClearcoatRoughness = this.ClearcoatRoughness,
        Specularntensity = Specularntensity,
        SheenColor = SheenColor,
        EnvMapIntensity=EnvMapIntensity,
        EnvMap=EnvMap,
      };

      return newCloneObject;
    }

    /// <summary>
    /// System.HashCode.Combine takes at most eight values, so fields are hashed in groups and the
    /// group hashes are combined again; null strings and colors count as empty strings. Combine is
    /// seeded per process, so the value differs between runs, and because every property is
    /// settable the hash changes whenever a hashed field does.
    /// </summary>
    public int HashCode => System.HashCode.Combine(ShadingARGB,System.HashCode.Combine(Color?.ToString() ?? "", Opcity, RepeatTexture ?? "", Map?.GetHashCode(), Metalness, Roughness, Emissive?.ToString() ?? "", Transparent),System.HashCode.Combine(Shininess, Specular?.ToString() ?? "", SpecularColor?.ToString() ?? "", Ior, Reflectivity, Iridescence, IridescenceIOR, Sheen),System.HashCode.Combine(Name ?? "", Uuid ?? "", SheenRoughness, Clearcoat, ClearcoatRoughness, Specularntensity, SheenColor?.ToString() ?? ""),System.HashCode.Combine(EnvMapIntensity, EnvMap ?? ""));

    public override int GetHashCode() {
      return HashCode;
    }

    public override bool Equals(object obj) {
      if (obj is MaterialInfo o) {
        // Two materials are equal when their hashes match; for any other object, base.Equals is
        // reference equality, which is false here.
        return HashCode == o.HashCode;
      }
      return base.Equals(obj);
    }

    public override string ToString() {
      return Name;
    }
  }

  public sealed class TextureInfo
  {
    public string Map;
    public WrapType WrapS=WrapType.ClampToEdgeWrapping; // 水平循环.值为gl.RepeatWrapping, gl.ClampToEdgeWrapping或gl.MirroredRepeatWrapping
    public WrapType WrapT=WrapType.ClampToEdgeWrapping; // 垂直循环。 值为gl.RepeatWrapping, gl.ClampToEdgeWrapping或gl.MirroredRepeatWrapping
    public (double, double) Repeat=(1,1); //  指定材质的尺寸
    public Vector2 Center = new Vector2(); // 贴图的旋转
    public (double, double) Offset = (0,0); //  指定材料的开始位置
    public double Rotation;                     //材质的旋转

    public override int GetHashCode() {
      // Builds a text from every field and hashes it, so two textures with the same values give
      // the same hash within one process.
      var builder = new StringBuilder();

      builder.Append(this.Map ?? string.Empty + ",");
      builder.Append($"{ WrapS },");
      builder.Append($"{ WrapT },");
      builder.Append($"{ Repeat },");
      builder.Append($"{ Center },");
      builder.Append($"{ Offset },");
      builder.Append($"{ Rotation },");
      return builder.ToString().GetHashCode();
    }

    /// <summary>
    /// Joins the same fields as GetHashCode into one string.
    /// </summary>
    public string Key => $"{Map}{WrapS}{WrapT}{Repeat}{Center}{Offset}{Rotation}";

    public TextureInfo Copy(TextureInfo src) {
      Map = src.Map;
      WrapS = src.WrapS;
      WrapT = src.WrapT;
      Repeat = src.Repeat;
      // Center is a mutable Vector2, so it is cloned; the tuples and enums copy by value.
      Center = src.Center.Clone();
      Offset = src.Offset;
      Rotation = src.Rotation;

      return this;
    }
    public TextureInfo Clone() {
      return new TextureInfo().Copy(this);
    }

  }

  
  public class MaterialCollection : ConcurrentDictionary<string, MaterialInfo> {
    public MaterialInfo Add(MaterialInfo material) {
      // GetOrAdd keeps an existing entry for the Uuid and returns it, and only a new Uuid stores
      // and returns the clone, so the passed instance itself is never stored. A null Uuid makes
      // ConcurrentDictionary throw.
      return this.GetOrAdd(material.Uuid, material.Clone());
    }
    public MaterialInfo Remove(string uuid) {
      // Returns null when no entry has this Uuid.
      this.TryRemove(uuid, out var value);
      return value;
    }
  }

  public class MaterialInfoCollection : KeyedCollection<string, MaterialInfo>
  {
    protected override string GetKeyForItem(MaterialInfo item)
    {
      // KeyedCollection rejects a second item whose Uuid is already present.
      return item.Uuid; 
    }
  }

  public class FaceMaterialInfoCollection : KeyedCollection<string, List<MaterialInfo>>
  {
    protected override string GetKeyForItem(List<MaterialInfo> item)
    {
      // An empty list, or a first material with no Name, yields a null key.
      return item.FirstOrDefault()?.Name;
    }
  }
}
