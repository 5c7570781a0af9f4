namespace AlbeDor.MathLib
{
    /// <summary>
    /// 模型材质类，用于渲染引擎处理
    /// </summary>
    public sealed class SUSolidMaterial
    {
        /// <summary>
        /// 材质唯一标识
        /// </summary>
        public string Id { get; set; } = string.Empty;

        /// <summary>
        /// 材质名称
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// 材质颜色
        /// </summary>
        public Color Color { get; set; } = new Color(1.0, 1.0, 1.0, 1.0);

        /// <summary>
        /// 材质透明度 (0-1，1为完全不透明)
        /// </summary>
        public double Opacity { get; set; } = 1.0;

        /// <summary>
        /// 是否使用透明度
        /// </summary>
        public bool UseOpacity { get; set; } = false;

        /// <summary>
        /// 纹理路径
        /// </summary>
        public string TexturePath { get; set; }

        /// <summary>
        /// 纹理U轴缩放比例
        /// </summary>
        public double TextureSScale { get; set; } = 1.0;

        /// <summary>
        /// 纹理V轴缩放比例
        /// </summary>
        public double TextureTScale { get; set; } = 1.0;

        /// <summary>
        /// 构造函数
        /// </summary>
        public SUSolidMaterial() { }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="name">材质名称</param>
        /// <param name="color">材质颜色</param>
        public SUSolidMaterial(string name, Color color)
        {
            // Opacity, UseOpacity and the texture scales keep their defaults of 1.0, false and
            // 1.0; only name and color are set here.
            Name = name;
            Color = color;
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="name">材质名称</param>
        /// <param name="color">材质颜色</param>
        /// <param name="texturePath">纹理路径</param>
        public SUSolidMaterial(string name, Color color, string texturePath)
        {
            Name = name;
            Color = color;
            TexturePath = texturePath;
        }

        /// <summary>
        /// 是否具有纹理
        /// </summary>
        public bool HasTexture => !string.IsNullOrEmpty(TexturePath);

        /// <summary>
        /// 克隆材质
        /// </summary>
        /// <returns>材质副本</returns>
        public SUSolidMaterial Clone()
        {
            // Color is cloned so the copy and the source never share one Color object; the string
            // fields are immutable, so sharing them is harmless.
            return new SUSolidMaterial
            {
                Id = this.Id,
                Name = this.Name,
                Color = this.Color.Clone(),
                Opacity = this.Opacity,
                UseOpacity = this.UseOpacity,
                TexturePath = this.TexturePath,
                TextureSScale = this.TextureSScale,
                TextureTScale = this.TextureTScale
            };
        }

        /// <summary>
        /// 返回材质的字符串表示
        /// </summary>
        /// <returns>材质的字符串表示</returns>
        public override string ToString()
        {
            // A null or empty TexturePath counts as no texture, so only the file name of a real
            // path is shown, never the full directory.
            if (HasTexture)
                return $"Material({Name}, Color: {Color}, Texture: {System.IO.Path.GetFileName(TexturePath)})";
            return $"Material({Name}, Color: {Color})";
        }
    }
}
