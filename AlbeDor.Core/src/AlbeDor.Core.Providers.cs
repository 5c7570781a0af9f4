/*
 * Provider records pair a shape's or solid's identity and display data with delegates that build
 * it, and two keyed collections index those records by their Uuid for lookup.
 */
using System.Collections.ObjectModel;
using AlbeDor.MathLib;
using System.Security.Principal;
using System.IO.Compression;

namespace AlbeDor.Core
{
    /// <summary>
    /// 构件对象原型，含创建构件对象引擎
    /// </summary>
    public class ShapeProvider
    {
        /// <summary>
        /// Serves as the collection key; reassigning it after the provider is added leaves the
        /// lookup under the old key.
        /// </summary>
        public string Uuid;
        public string UseType;
        public ImageResource Thumbnail { get; set; }
        public string Name;
        public CreateShape CreateShape;
    }

    /// <summary>
    /// The solid counterpart of ShapeProvider. It also holds delegates for the solid's material and
    /// names.
    /// </summary>
    public class SolidProvider
    {
        public string Uuid;
        public string UseType;
        public ImageResource Thumbnail { get; set; }
        public string Name;
        public CreateSolid CreateSolid;
        public GetSolidMaterial GetSolidMaterial;
        public GetSolidNames GetSolidNames;
    }

    public class ShapeProviderCollection : KeyedCollection<string, ShapeProvider>
    {
        /// <summary>
        /// Adding a provider whose Uuid is already present throws an ArgumentException.
        /// </summary>
        protected override string GetKeyForItem(ShapeProvider item) => item.Uuid;
    }

    public class SolidProviderCollection : KeyedCollection<string, SolidProvider>
    {
        protected override string GetKeyForItem(SolidProvider item) => item.Uuid;
    }
}
