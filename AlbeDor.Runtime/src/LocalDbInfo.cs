/*
 * Bundles one local component library: its repositories and database helper, its paths, a category
 * dictionary and definition cache, and UUID lists for commonly used and optional components. The
 * list properties derive views from the category dictionary on each read, and disposal releases
 * the database objects.
 */
using AlbeDor.Core;
using AlbeDor.DBHelper;
using System;
using System.Collections.Generic;
using System.Linq;


public class LocalDbInfo:IDisposable
{
    public SQLiteRepository<Com_Category> ComEleRepos;

    public SQLiteRepository<Optional_ComDef> OptionalComEleRepos;

    public SQLiteRepository<CommonlyUsed_Com_Cate> CommonlyUsedComCateRepos;

    public List<string> CommonlyUsedComUUIds = new List<string>();

    /// <summary>
    /// 可选构件集合，此集合可以自定义，优先级高于内置常用构件，常用构件集合加载完之后此集合会在其基础上继续添加
    /// </summary>
    public List<string> OptionalComUUIds = new List<string>();

    /// <summary>
    /// 构件库相对路径
    /// </summary>
    public string LibName { get; set; }
    /// <summary>
    /// 构件数据库实体
    /// </summary>
    public SQLiteHelper DbHelper { get; set; }
    /// <summary>
    /// 构件库本地数据库路径
    /// </summary>

    public string LocalDbInfoPath { get; set; }
    /// <summary>
    /// 构件库路径
    /// </summary>
    public string LibPath { get; set; }
    /// <summary>
    /// 构件库根路径：..\AlbeDor\2024\Program\2024
    /// </summary>

    public string RootPath { get; set; }
    /// <summary>
    /// 当构建大类切换时需要重新查询
    /// </summary>
    public Dictionary<string, Com_Category> Com_CategoryDic = new Dictionary<string, Com_Category>();

    public Dictionary<string, LcComDefJsonDataInfo> ComDefDic = new Dictionary<string, LcComDefJsonDataInfo>();

    /// <summary>
    /// 内置构件
    /// </summary>
    public List<Com_Category> SysCom_Eles
    {
        // Builds a new list from the dictionary values on every read, so changes to the returned
        // list do not touch the dictionary.
        get
        {
            return Com_CategoryDic.Values.ToList();
        }
    }
    /// <summary>
    /// 内置常用构件
    /// </summary>
    public List<Com_Category> CommonlyUsedComs
    {
        get
        {
            // Keeps categories whose ComDefUUid appears in the UUID list; duplicates in that list
            // do not duplicate results, and a UUID absent from the dictionary adds nothing.
            return SysCom_Eles.Where(s => CommonlyUsedComUUIds.Contains(s.ComDefUUid)).ToList();
        }
    }
    /// <summary>
    /// 内置可选构件集合
    /// </summary>
    public List<Com_Category> OptionalComs
    {
        get
        {
            return SysCom_Eles.Where(s => OptionalComUUIds.Contains(s.ComDefUUid)).ToList();
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // The flag turns repeated Dispose calls into no-ops. The finalizer passes false, so only
        // an explicit Dispose releases the repositories and helper; the collections are not
        // cleared.
        if (!_disposed)
        {
            if (disposing)
            {
                ComEleRepos?.Dispose();
                OptionalComEleRepos?.Dispose();
                CommonlyUsedComCateRepos?.Dispose();
                DbHelper?.Dispose();
            }
            _disposed = true;
        }
    }

    private bool _disposed = false;

    ~LocalDbInfo()
    {
        Dispose(false);
    }
}
