/*
 * Component picker window contract. GetLoadComDefs fetches definitions for a document, source
 * type, category and subcategory name, and LoadComDefs receives them along with a GeometryType.
 * Current choices are read through CurrFromType, CurrCategory, CurrGeometryType and
 * CurrComponentDefinition, while events report subcategory, definition, source and search changes,
 * confirm and cancel. The ResetClick methods take earlier definitions, subcategories and provider
 * sources back to the window.
 */
using AlbeDor.Core;
using System;
using System.Collections.Generic;

namespace AlbeDor.Runtime
{
    public interface IComSelectWindow : IWindow
    {
        void LoadSubCategory(LcCategory category);
        List<LcComponentDefinition> GetLoadComDefs(DocumentRuntime docRt, FromType fromType, LcCategory category, string subCategoryName);
        void LoadComDefs(List<LcComponentDefinition> definitions, GeometryType geometryType);

        FromType CurrFromType { get; }
        LcCategory CurrCategory { get; }
        GeometryType CurrGeometryType { get; }
        event Action SubCategoryChanged;
        event Action ComDefsChanged;
        event Action Confirm;
        event Action Cancel;
        event Action<string> Search;
        string GetSubCategoryName();
        LcComponentDefinition CurrComponentDefinition { get; }
        /// <summary>
        /// Supplies the 2D and 3D provider lists that the three provider-source getters below read
        /// selections from.
        /// </summary>
        void LoadGeometryProviderSource(List<Shape2dProviderSource> shape2DProviders, List<Solid3dProviderSource> solid3DProviders);

        Shape2dProviderSource GetShape2dProviderSource();
        Solid3dProviderSource GetSolid3dProviderSource();
        Shape2dProviderSource GetSec2dProviderSource();
        event Action OnIni;
        event Action ThumModeChaged;
        void ResetGeometryType(GeometryType geomType);
        /// <summary>
        /// 切换源的按钮触发事件
        /// </summary>
        event Action ChangeSource;
        /// <summary>
        /// 重新渲染汇制组件清单
        /// </summary>
        /// <param name="lastComdef"></param>
        void ResetClickDef(LcComponentDefinition lastComdef);

        void ResetClickSubCate(string subCateName);

        void ResetClickShape2dProSour(Shape2dProviderSource lastShape2dPro);

        void ResetClickSolid3dProSour(Solid3dProviderSource lastSolid3dPro);

        void ResetClickSec2dProSour(Shape2dProviderSource lastShape2dPro);

        /// <summary>
        /// Takes width, height and bottom; OpenEditWin and EditPlane take the same three values as
        /// wid, hei and bot.
        /// </summary>
        void LoadParams(double width, double height, double bottom);
        
        void OpenEditWin(Shape2dProviderSource provider2d, bool isPlane, double wid, double hei, double bot, LcComponentDefinition comDef);
       
        void EditPlane(Shape2dProviderSource shape, bool isPlane, double wid, double hei, double bot, LcComponentDefinition definition);
    }
}
