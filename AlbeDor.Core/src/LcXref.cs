/*
 * Models an external reference attached to a drawing: an ordinary drawing or a .dwg file loaded as
 * its own LcDocument, or a bmp, jpg or png image loaded as a Bitmap. A factory or load method
 * resolves the saved path against the parent document's folder, loads the target and records the
 * outcome in xrefStatus. While a drawing-type reference is Resolved, it takes its elements and
 * spatial index from the referenced model space and re-raises that space's change events as its
 * own. Only the path, overlay flag and type are persisted, so Reload can rebuild the loaded state
 * from SaveFilePath. XrefCollection indexes references by Id, and also finds them by Name.
 */
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;

namespace AlbeDor.Core
{
    public class LcXref : ElementSpace
    {
        /// <summary>
        /// Property id that routes status changes through SetProps and SetProp, so they raise
        /// before and after change notifications.
        /// </summary>
        public const int PN_Status = 10100;

        private LcDocument xrefDoc;

        //当前文档导入的外部参照
        private LcXref(LcDocument doc) :this()
        {
            // Chains to the parameterless constructor for the default field values, then attaches
            // the document and marks the reference as a main file.
            XrefDoc = doc;
            xrefType = XrefType.MainFile;
        }
        
        /// <summary>
        /// Returned by Elements whenever the reference is not a resolved drawing; nothing in this
        /// class adds to it.
        /// </summary>
        [JsonIgnore]
        AlbeDor.Core.ElementCollection PesudoElements { get; set; } = new ElementCollection();      
        private LcXref()
        {
            // Default state of every new instance until a load method sets the type and status.
            _xrefStatus = XrefStatus.NotAnXref;
            xrefType = XrefType.Unknown;
            IgnoreElements = true;
        }

        private XrefStatus _xrefStatus { get; set; }

        /// <summary>
        /// 外部参照状态
        /// </summary>
        [JsonIgnore]
        public XrefStatus xrefStatus
        {
            get
            {
                return _xrefStatus;
            }
            // Writes go through SetProps rather than the backing property, so listeners get before
            // and after notifications with the old and new value.
            set
            {
                this.SetProps((PN_Status, value));
            }
        }
        public bool IsRelativePath { get; set; }
        public bool IsOverlay { get; set; }
        public XrefType xrefType { get; set; }
        /// <summary>
        /// Neither FullFilePath nor Name is serialized; both are recomputed from SaveFilePath on
        /// each load.
        /// </summary>
        [JsonIgnore]
        public string FullFilePath { get; private set; }

        [JsonIgnore]
        public string Name { get; private set; }
        public string SaveFilePath { get; set; }
        [JsonIgnore]
        public Bitmap xrefBitMap { get; set; }
        [JsonIgnore]
        public LcDocument XrefDoc
        {
            get
            {
                return xrefDoc;
            }
            protected set
            {
                // Returning on the same reference keeps the handlers from being subscribed twice
                // to one model space.
                if (xrefDoc == value)
                {
                    return;
                }

                if (xrefDoc != null)
                {
                    // Detaching from the previous document stops its edits from still being
                    // forwarded after the reference has moved to another document.
                    xrefDoc.ModelSpace.PropertyChangedAfter -= ModelSpace_PropertyChangedAfter;
                    xrefDoc.ModelSpace.ObjectChangedAfter -= ModelSpace_ObjectChangedAfter;
                }

                xrefDoc = value;

                xrefDoc.ModelSpace.ObjectChangedAfter += ModelSpace_ObjectChangedAfter;
                xrefDoc.ModelSpace.PropertyChangedAfter += ModelSpace_PropertyChangedAfter;

                //更新XrefReference的空间索引
                SyncSpatialIndexFromXrefDocument();
            }
        }

        public void SyncSpatialIndexFromXrefDocument()
        {
            if (xrefType == XrefType.MainFile || xrefType == XrefType.DwgFile )
            {
                //更新XrefReference的空间索引
                if (XrefDoc?.ModelSpace != null)
                {
                    // Shares the referenced model space's index object instead of building a
                    // separate one for this reference.
                    SpatialIndex = XrefDoc.ModelSpace.SpatialIndex;
                }
            }
        }

        private void ModelSpace_PropertyChangedAfter(object sender, PropertyChangedEventArgs e)
        {
            // Forwards a property change in the referenced model space as a change of this
            // reference, with the same name and values.
            OnPropertyChangedAfter(e.PropertyName, e.OldValue, e.NewValue);
        }

        private void ModelSpace_ObjectChangedAfter(object sender, ObjectChangedEventArgs e)
        {
            OnObjectChangedAfter(e);
        }
        /// <summary>
        /// Both conditions are needed: a drawing reference that failed to load has no usable
        /// XrefDoc, so it falls back to the pseudo collection.
        /// </summary>
        [JsonIgnore]
        public override ElementCollection Elements
        {
            get
            {
                if ((xrefType == XrefType.MainFile || xrefType == XrefType.DwgFile) && xrefStatus == XrefStatus.Resolved)
                {
                    return XrefDoc.ModelSpace.Elements;
                }
                else
                {
                    return PesudoElements;
                }
            }
        }

     

        protected override bool SetProp(int propId, object propVal)
        {
            // The base class gets first claim on every id; only ids it rejects reach the status
            // branch here.
            if (base.SetProp(propId, propVal)) return true;
            if (propId == PN_Status)
            {
                // The cast throws if a value that is not an XrefStatus is passed with PN_Status.
                var ePropVal = (XrefStatus)propVal;
                OnPropertyChangedBefore(nameof(xrefStatus), xrefStatus, propVal);
                var oldValue = _xrefStatus;
                _xrefStatus = ePropVal;
                OnPropertyChangedAfter(nameof(xrefStatus), oldValue, xrefStatus);
            }
            else
            {
                return false;
            }
            return true;
        }

        protected override object GetProp(int propId)
        {

            var propValue = base.GetProp(propId);
            // A non-null base value wins, so the status is only returned for ids the base class
            // does not answer.
            if (propValue != null) return propValue;

            if (propId == PN_Status)
            {
                return _xrefStatus;
            }

            return null;
        }

        public override Box2 GetBoundingBox()
        {
            // An image reference has no elements, so its box is placed at the origin and sized by
            // the bitmap's pixel width and height; a 640 by 480 image gives a 640 by 480 box.
            if ( xrefType == XrefType.BitMap)
            {
                if (xrefBitMap == null)
                {
                    return Box2.Empty;
                }

                return new Box2(new Vector2(), xrefBitMap.Width, xrefBitMap.Height);
            }
            else if (xrefType == XrefType.MainFile || xrefType == XrefType.DwgFile)
            {
                return base.GetBoundingBox();
            }
           
            // Unknown-type references, and any other type not handled above, report an empty box.
            return Box2.Empty;
        }

        /// <summary>
        /// Sets the status on this reference when its Name matches, then descends only into nested
        /// references with the same name, so differently named children are never visited.
        /// </summary>
        public void SetStatusForAll(string name, XrefStatus status)
        {
            if (name == Name)
            {
                this.xrefStatus = status;
            }

            foreach (var ele in Elements)
            {
                if (ele is LcXrefRef)
                {
                    var xref = (ele as LcXrefRef).Xref;
                    if (xref != null)
                    {
                        if (name == xref.Name)
                        {
                            xref.SetStatusForAll(name, status);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Counts this reference once if its name matches and adds the counts of nested references
        /// of the same name; a chain A, containing A, containing A called with "A" returns 3.
        /// </summary>
        public int ReferenceCited(string name)
        {
            int count = 0;

            if (name == Name)
            {
                count++;
            }

            foreach (var ele in Elements)
            {
                if (ele is LcXrefRef)
                {
                    var xref = (ele as LcXrefRef).Xref;
                    if (xref != null)
                    {
                        if (name == xref.Name)
                        {
                            count += xref.ReferenceCited(name);
                        }
                    }
                }
            }

            return count;
        }
        

        /// <summary>
        /// 检查外部参照中是否存在相同的文件名称(长名称带后缀)
        /// </summary>
        /// <param name="xref"></param>
        /// <returns></returns>
        public static HashSet<string> CollectAllRelatedName(LcXref xref)
        {
            HashSet<string> hs = new HashSet<string>();
            // The root's own name is always in the result, and the set drops names repeated across
            // nested references.
            hs.Add(xref.Name);
            foreach (var ele in xref.Elements)
            {
                if (ele is LcXrefRef && (ele as LcXrefRef).Xref != null)
                {
                    foreach (var name in CollectAllRelatedName((ele as LcXrefRef).Xref))
                    {
                        hs.Add(name);
                    }
                }
            }

            return hs;

        }

        /// <summary>
        /// Name is the file name without extension; fullpath is the path as given when it is
        /// rooted, otherwise it is resolved against the parent document's folder.
        /// </summary>
        public static void ParseFilePath(LcDocument parent, string savefilename, out string name, out string fullpath)
        {           
            name = Path.GetFileNameWithoutExtension(savefilename);

            if (Path.IsPathRooted(savefilename))
            {
                //绝对路径
                fullpath = savefilename;
                return;
            }

            //相对路径
            if (parent == null || !Path.IsPathRooted(parent.FilePath))
            {
                fullpath = Path.GetFullPath(savefilename);
            }
            else
            {
                var directoryName = Path.GetDirectoryName(parent.FilePath);
                // Example: parent C:\proj\main.ldwg with savefilename refs\a.dwg gives name a and
                // fullpath C:\proj\refs\a.dwg.
                fullpath = Path.Combine(directoryName, savefilename);
            }

        }

        private void LoadFromMainFile(LcDocument parent, string filePath, bool isOverlay,bool isDWG = false)
        {
            ParseFilePath(parent, filePath, out var name, out var fullName);

            SaveFilePath = filePath;
            Name = name;
            FullFilePath = fullName;
            // For .dwg files the stored flag is the negation of the argument; Reload negates it
            // again, so the same argument is passed back on reload.
            IsOverlay = isDWG ? !isOverlay : isOverlay;

            xrefType = isDWG ? XrefType.DwgFile : XrefType.MainFile;

            var fileInfo = new FileInfo(fullName);
            // For .dwg only, a file missing at the resolved path is looked up by its bare file
            // name in the parent document's folder.
            if (!fileInfo.Exists && isDWG)
            {
                //如果原路径找不到文件，则在主文档路径下查找
                var xFileName = Path.GetFileName(fullName);
                var dirName   = Path.GetDirectoryName(parent.FilePath);
                var fullPath  = Path.Combine(dirName,xFileName);
                fileInfo = new FileInfo(fullPath);              
            }
            if (fileInfo.Exists)
            {
                // Records the path actually found, which may be the fallback in the parent's
                // folder rather than the one derived from SaveFilePath.
                FullFilePath = Path.GetFullPath(fileInfo.FullName);
                try
                {
                    var doc = LoadManager.Load(FullFilePath, false, true);
                    if (doc != null)
                    {
                        // XrefDoc is assigned before the status becomes Resolved, so by the time
                        // status listeners fire, Elements already returns the loaded model space.
                        XrefDoc = doc;
                        xrefStatus = XrefStatus.Resolved;
                    }
                    else
                    {
                        xrefStatus = XrefStatus.Unresolved;
                    }
                }
                catch (Exception)
                {
                    xrefStatus = XrefStatus.Unresolved;
                }
            }
            else
            {
                xrefStatus = XrefStatus.FileNotFound;
            }
            // Set on every outcome, including a missing file.
            DirtyType = DirtyType.Change;
        }

       

        public static LcXref CreateFromMainFile(LcDocument parent, string filePath, bool isOverlay, bool isDWG = false)
        {
            var xref = new LcXref();
            xref.LoadFromMainFile(parent, filePath, isOverlay,isDWG);
            return xref;
        }

        public void LoadFromBitMap(LcDocument parent, string filePath, bool isOverlay)
        {
            ParseFilePath(parent, filePath, out var name, out var fullName);

            SaveFilePath = filePath;
            Name = name;
            FullFilePath = fullName;
            IsOverlay = isOverlay;

            xrefType = XrefType.BitMap;

            var fileInfo = new FileInfo(fullName);
            if (fileInfo.Exists)
            {
                FullFilePath = Path.GetFullPath(fileInfo.FullName);
                // A file that cannot be decoded as an image makes the Bitmap constructor throw,
                // and this method does not catch it.
                var image = new Bitmap(FullFilePath);
                if (image != null)
                {
                    xrefBitMap = image;
                    xrefStatus = XrefStatus.Resolved;
                }
                else
                {
                    xrefStatus = XrefStatus.Unresolved;
                }
            }
            else
            {
                xrefStatus = XrefStatus.FileNotFound;
            }
        }

        public static LcXref CreateFromBitmap(LcDocument parent, string filePath, bool isOverlay)
        {
            var xref = new LcXref();
            xref.LoadFromBitMap(parent, filePath, isOverlay);
            return xref;
        }


        public void LoadFromFile(LcDocument parent, string filePath, bool isOverlay)
        {
            // Dispatch is by extension only; any other extension leaves the reference unchanged.
            var extension = Path.GetExtension(filePath).toLowerCase();
            if (extension == ".ldwg")
            {
                LoadFromMainFile(parent, filePath, isOverlay);
            }
            else if (extension == ".dwg")
            {
                LoadFromMainFile(parent, filePath, isOverlay, true);
            }
            else if (extension == ".bmp" || extension == ".jpg" || extension == ".png")
            {
                LoadFromBitMap(parent, filePath, isOverlay);
            }
        }

        public void Reload(LcDocument attachTo)
        {
            // Undoes the inversion stored for .dwg files, so LoadFromMainFile rebuilds the same
            // IsOverlay value.
            LoadFromFile(attachTo, SaveFilePath, xrefType == XrefType.DwgFile ? !IsOverlay : IsOverlay);
        }
      

        public static LcXref CreateFromFile(LcDocument parent, string filePath, bool isOverlay)
        {
            var extension = Path.GetExtension(filePath).toLowerCase();
            if (extension == ".ldwg")
            {
                return CreateFromMainFile(parent, filePath, isOverlay);
            }
            else if (extension == ".dwg")
            {
                return CreateFromMainFile(parent, filePath, isOverlay,true);
            }
            else if (extension == ".bmp" || extension == ".jpg" || extension == ".png")
            {
                return CreateFromBitmap(parent, filePath, isOverlay);
            }

            // Unsupported extensions give null, so callers must check the result.
            return null;
        }       

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            dict.Add("IsRelativePath", IsRelativePath);
            dict.Add("SaveFilePath", SaveFilePath);
            dict.Add("IsOverlay", IsOverlay);          
            // The type is stored as its integer value and cast back in FromDictionary.
            dict.Add("xrefType", (int)xrefType);
            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            IsRelativePath = props.GetBool("IsRelativePath");
            SaveFilePath = props.GetString("SaveFilePath");
            IsOverlay = props.GetBool("IsOverlay");
            // Restores only the persisted settings; the loaded document, bitmap, Name and status
            // stay unset until Reload is called.
            xrefType = (XrefType)props.GetInt("xrefType");
        }

    }

    public class XrefCollection : LcKeyedCollection<long, LcXref>
    {
        protected override long GetKeyForItem(LcXref item)
        {
            // The key is the item's Id, so two references to the same file with different Ids can
            // both be held.
            return item.Id;
        }

        public LcXref this[string name]
        {
            get
            {
                if (Count > 0)
                {
                    // A linear scan that returns the first reference with that exact Name, or null
                    // when none matches.
                    return this.FirstOrDefault(x => x.Name == name);
                }
                else
                {
                    return null;
                }
            }
        }
    }
}
