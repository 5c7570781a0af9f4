/*
 * Loads and saves a namespace JSON file and keeps the loaded categories in one static registry
 * keyed by "namespace.name". The file holds a name, a display name, a description, an array of
 * categories and an array of major entries. LcNameSpace.Load parses the file, hands each category
 * element to LcCategory.Load and then links that category back to its namespace, which its Key
 * needs. Save writes the same property names through Utf8JsonWriter and lets each array element
 * write itself through its own WriteJson. LcCategoryManager.LoadConfig must run before GetCategory
 * can find anything, because it fills NameSpaces and AllCategories and adds one default category
 * per namespace.
 */
using System.IO;
using System.Text.Json;
using System.Text.Unicode;
using System.Text.Encodings.Web;
using System.Text;
using AlbeDor.MathLib;
using System.Linq;
using System;

namespace AlbeDor.Core
{
    public sealed class LcNameSpace
    {
        public string Name;
        public string DisplayName;
        public string Description;

        public ListEx<LcCategory> Categories;
        public ListEx<MajorInfo> MajorInfos;

        /// <summary>
        /// Reads the whole file through JsonDocument, and every property read here must exist,
        /// because GetProperty throws KeyNotFoundException for a missing name. A file without the
        /// Categories or MajorInfos array therefore fails to load instead of giving empty lists.
        /// </summary>
        public static LcNameSpace Load(string path)
        {
            LcNameSpace nameSpace = new LcNameSpace();

            using (FileStream fs = File.OpenRead(path))
            {
                using (JsonDocument document = JsonDocument.Parse(fs))
                {
                    JsonElement root = document.RootElement;

                    nameSpace.DisplayName = root.GetProperty("DisplayName").ToString();
                    nameSpace.Name = root.GetProperty("Name").ToString();
                    nameSpace.Description = root.GetProperty("Description").ToString();

                    var je = root.GetProperty("Categories");
                    // Each category is linked back to this namespace before it is stored, because
                    // LcCategory.Key reads NameSpace.Name.
                    nameSpace.Categories = je.EnumerateArray().Select((c) =>
                    {
                        var lc = LcCategory.Load(c);
                        lc.NameSpace = nameSpace;

                        return lc;
                    }).ToListEx();

                    var jm = root.GetProperty("MajorInfos");
                    nameSpace.MajorInfos = jm.EnumerateArray().Select((m) =>
                    {
                        return new MajorInfo
                        {
                            Name = m.GetProperty("Name").ToString(),
                            DisplayName = m.GetProperty("DisplayName").ToString(),
                            Code = m.GetProperty("Code").ToString()
                        };
                    }).ToListEx();
                }
            }

            return nameSpace;
        }

        /// <summary>
        /// Property names come from nameof, so they match the literal names Load reads and a saved
        /// file loads back. Categories and MajorInfos are both enumerated here.
        /// </summary>
        public void Save(string path)
        {
            using (MemoryStream fs = new MemoryStream())
            {
                JsonWriterOptions writerOptions = new JsonWriterOptions()
                {
                    Indented = true,
                    Encoder = JavaScriptEncoder.Create(UnicodeRanges.All)
                };

                byte[] utf8bytes;

                using (Utf8JsonWriter writer = new Utf8JsonWriter(fs, writerOptions))
                {
                    writer.WriteStartObject();

                    writer.WriteString(nameof(Name), Name);
                    writer.WriteString(nameof(DisplayName), DisplayName);
                    writer.WriteString(nameof(Description), Description);
                    writer.WritePropertyName("Categories");
                    {
                        writer.WriteStartArray();

                        foreach (var category in Categories)
                        {
                            category.WriteJson(writer);
                        }

                        writer.WriteEndArray();
                    }

                    writer.WritePropertyName("MajorInfos");
                    {
                        writer.WriteStartArray();

                        foreach (var major in MajorInfos)
                        {
                            major.WriteJson(writer);
                        }

                        writer.WriteEndArray();
                    }

                    writer.WriteEndObject();
                }

                // This runs after the writer's using block ends, because disposing the
                // Utf8JsonWriter flushes its buffered output into the MemoryStream. Reading the
                // bytes before that could miss the end of the JSON.
                utf8bytes = fs.ToArray();
                // Encoding.UTF8 writes a byte-order mark at the start of the file.
                System.IO.File.WriteAllText(path, Encoding.UTF8.GetString(utf8bytes), Encoding.UTF8);
            }
        }
    }

    /// <summary>
    /// Holds one major entry of three strings, and Equals compares all three.
    /// </summary>
    public sealed class MajorInfo : IEquatable<MajorInfo>
    {
        public string Name { get; set; }

        public string DisplayName { get; set; }

        public string Code { get; set; }

        public bool Equals(MajorInfo other)
        {
            return this.Code == other.Code && this.Name == other.Name && this.DisplayName == other.DisplayName;
        }

        public void WriteJson(Utf8JsonWriter writer)
        {
            writer.WriteStartObject();

            writer.WriteString(nameof(Name), Name);
            writer.WriteString(nameof(DisplayName), DisplayName);
            writer.WriteString(nameof(Code), Code);

            writer.WriteEndObject();
        }
    }

    //对象族类型
    public sealed class LcCategory
    {
        /// <summary>
        /// Set by LcNameSpace.Load, or by LcCategoryManager for the default category. Key,
        /// GetHashCode and Equals all depend on it.
        /// </summary>
        public LcNameSpace NameSpace;

        public string Uuid;
        //缩写
        public string Name;
        //显示名称
        public string DisplayName;
        //专业
        public string Major;
        //对象族说明
        public string Description;

        /// <summary>
        /// The key is the category's identity: for namespace "Arch" and Name "Wall" it is
        /// "Arch.Wall". Two categories with the same key count as equal even if their other fields
        /// differ.
        /// </summary>
        public string Key => NameSpace.Name + "." + Name;

        public override int GetHashCode()
        {
            return Key.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            // A non-category argument puts a null on the right side, and a concatenated key is
            // never null, so the result is false.
            return this.Key == (obj as LcCategory)?.Key;
        }

        /// <summary>
        /// Neither Load nor WriteJson touches this list, so it is not part of the JSON.
        /// </summary>
        public ListEx<string> SubCategories = new ListEx<string>();

        /// <summary>
        /// Reads exactly five string properties and leaves NameSpace null for the caller to set.
        /// </summary>
        public static LcCategory Load(JsonElement je)
        {
            LcCategory category = new LcCategory();
            category.Uuid = je.GetProperty("Uuid").ToString();
            category.Name = je.GetProperty("Name").ToString();
            category.DisplayName = je.GetProperty("DisplayName").ToString();
            category.Major = je.GetProperty("Major").ToString();
            category.Description = je.GetProperty("Description").ToString();

            return category;
        }

        /// <summary>
        /// Writes the same five fields that Load reads. NameSpace and SubCategories are not
        /// written.
        /// </summary>
        public void WriteJson(Utf8JsonWriter writer)
        {
            writer.WriteStartObject();

            writer.WriteString(nameof(Uuid), Uuid);
            writer.WriteString(nameof(Name), Name);
            writer.WriteString(nameof(DisplayName), DisplayName);
            writer.WriteString(nameof(Major), Major);
            writer.WriteString(nameof(LcCategory.Description), Description);

            writer.WriteEndObject();
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// Indexes categories by LcCategory.Key, so lookups use the "namespace.name" string.
    /// </summary>
    public sealed class CategoryCollection : System.Collections.ObjectModel.KeyedCollection<string, LcCategory>
    {
        protected override string GetKeyForItem(LcCategory item)
        {
            return item.Key;
        }

        /// <summary>
        /// KeyedCollection.Add throws on a key that is already present, so this check skips such an
        /// item instead. The first category registered under a key is kept. Contains(item) matches
        /// through LcCategory.Equals, which also compares Key.
        /// </summary>
        public void TryAdd(LcCategory item)
        {
            if(!this.Contains(item))
            {
                Add(item);
            }
        }

    }

    //可管理的类别
    public static class LcCategoryManager
    {
        /// <summary>
        /// Handles the files in the order given and adds to the static collections without clearing
        /// them. Loading the same file twice adds its namespace to NameSpaces again, while its
        /// categories are skipped as duplicates.
        /// </summary>
        public static void LoadConfig(params string[] namespacePaths)
        {
            foreach(var path in namespacePaths)
            {
                LcNameSpace nameSpace = LcNameSpace.Load(path);
                
                //把空间下的类别加到AllCategories中
                foreach (var item in nameSpace.Categories)
                {
                    AllCategories.TryAdd(item);
                }

                NameSpaces.Add(nameSpace);

                //为每个空间增加一个__默认__的类别
                LcCategory defaultCategory = new LcCategory
                {
                    Name = "__默认__",
                    DisplayName = "__默认__",
                    NameSpace = nameSpace
                };

                AllCategories.TryAdd(defaultCategory);
            }
        }

        public static LcCategory GetCategory(string key)
        {
            LcCategory category = null;

            // The null check comes first because KeyedCollection.Contains throws
            // ArgumentNullException on a null key. Both a null key and an unknown key return null.
            if (key != null && AllCategories.Contains(key))
            {
                category = AllCategories[key];
            }

            return category;
        }

        public static ListEx<LcNameSpace> NameSpaces { get; set; } = new ListEx<LcNameSpace>();

        public static CategoryCollection AllCategories { get; set; } = new CategoryCollection();
    }
}
