/*
 * Keeps process-wide static collections of sections and profiles, and mirrors the sections to
 * sections.json in the application base directory. Initilize rebuilds Sections from that file, or
 * creates an empty file. AddSection splices one entry into the file's lines, while RemoveSection
 * and ResetSectionJson rewrite the whole file from memory. GetLcSectionJson builds the JSON object
 * for one section. Profiles are kept only in memory.
 */
using AlbeDor.Core.Elements;
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.MathLib;
using System.Text.Json;
using System.IO;
using System.Drawing.Printing;
using System.Text;
using System.Text.Encodings.Web;

namespace AlbeDor.Core
{
    public class SectionManager
    {
        /// <summary>
        /// Static state shared by every caller. Initilize replaces Sections but not Profiles.
        /// </summary>
        public static LcSectionCollection Sections { get; set; } = new LcSectionCollection();
        public static LcProfileCollection Profiles { get; set; } = new LcProfileCollection();

        private static string InitFileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sections.json");
        public static void Initilize()
        {
            Sections = new LcSectionCollection();
            if (File.Exists(InitFileName))
            {
                using (FileStream fs = File.OpenRead(InitFileName))
                {
                    // An empty file, or JSON null, leaves Sections empty.
                    if (fs.Length == 0) return;
                    var arr = JsonSerializer.Deserialize<List<JsonElement>>(fs)?.ToList();
                    if (arr == null) return;
                    for (int i = 0; i < arr.Count; i++)
                    {
                        var elem = arr[i];
                        // Only Uuid and Name are read back; each section starts with empty outer
                        // and inner segment lists.
                        string uuid = JsonReaderExt.ReadStringProperty(ref elem, "Uuid");
                        string name = JsonReaderExt.ReadStringProperty(ref elem, "Name");
                        var segments = new List<Curve2d>();
                        var innerSegments = new List<List<Curve2d>>();

                        LcSection section = new LcSection();
                        section.Uuid = uuid;
                        section.Name = name;
                        section.Segments = segments.ToList();
                        section.InnerSegments = innerSegments.ToList();
                        Sections.Add(section);
                    }
                }
            }
            else
            {
                // Creates an empty file so that later reads and rewrites find it.
                File.Create(InitFileName).Dispose();
            }
        }

        public static void RemoveProfile(LcProfile profile)
        {
            Profiles.Remove(profile);
        }

        public static void AddProfile(LcProfile profile)
        {
            Profiles.Add(profile);
        }

        /// <summary>
        /// An incoming profile with an existing Id replaces the old one, which is removed by Id
        /// before the new one is appended at the end.
        /// </summary>
        public static void AddProfiles(LcProfileCollection profiles)
        {
            foreach (var profile in profiles)
            {
                //图纸中存在该均布信息，先删除该均布信息
                if (Profiles.Any(n => n.Id == profile.Id))
                {
                    Profiles.Remove(profile.Id);
                }
                Profiles.Add(profile);
            }
        }

        /// <summary>
        /// Adds to memory only; the file is not written.
        /// </summary>
        public static void AddSections(LcSectionCollection sections)
        {
            foreach (var section in sections)
            {
                Sections.Add(section);
            }
        }

        //增加轮廓
        public static void AddSection(LcSection section)
        {
            // The section is also registered with its own document, so Document must be set.
            Sections.Add(section);
            section.Document.Sections.Add(section);

            string json = GetLcSectionJson(section);
            // The first section overwrites the file with a one-element array, discarding any
            // earlier content.
            if (Sections.Count == 1)
            {
                File.WriteAllText(InitFileName, "[\r\n" + json + "\r\n]");
            }
            else
            {
                var lines = File.ReadLines(InitFileName).ToList();
                if (lines.Count == 0)
                {
                    File.WriteAllText(InitFileName, "[\r\n" + json + "\r\n]");
                    return;
                }
                // Inserts before the last line, the closing bracket: ["[", "{a}", "]"] becomes
                // ["[", "{a}", "\r\n,\r\n{b}", "]"]. An empty file instead gets a fresh array.
                lines.Insert(lines.Count - 1, "\r\n," + "\r\n" + json);
                File.WriteAllLines(InitFileName, lines);
            }
        }

        public static void RemoveSection(string uuid)
        {
            Sections.Remove(uuid);
            // Removes from memory, then rebuilds the file from the remaining sections.
            ResetSectionJson();
        }

        public static void ResetSectionJson()
        {
            if (File.Exists(InitFileName))
            {
                string json = string.Empty;
                foreach (var section in Sections)
                {
                    // Orientation comes from the points of all segments; arcs are sampled with an
                    // argument of 32 and other curves with 1.
                    bool isClockWise = ShapeUtils.isClockWise(section.Segments.SelectMany(n => n.GetPoints(n is Arc2d ? 32 : 1)).ToListEx());
                    List<Curve2d> newSegments = new List<Curve2d>();
                    // For a clockwise loop it walks backward, reversing each curve in place and
                    // adding a clone, so the new list holds the loop in opposite order. Other
                    // sections keep their segments as they are.
                    for (int i = section.Segments.Count() - 1; i >= 0; i--)
                    {
                        var curve = section.Segments[i];
                        if (isClockWise)
                        {
                            curve.Reverse();
                            newSegments.Add(curve.Clone());
                        }
                    }
                    if (isClockWise) section.Segments = newSegments;
                    json += GetLcSectionJson(section) + ",";
                }
                // Removes the trailing comma. With no sections the file becomes an empty array.
                if (json.Length > 0)
                    json = json.Substring(0, json.Length - 1);
                File.WriteAllText(InitFileName, "[\r\n" + json + "\r\n]");
                    
            }
        }

        /// <summary>
        /// Writes an indented object with Name, Uuid, a Segments array and an InnerSegments array
        /// holding one array per inner loop. Relaxed escaping keeps non-ASCII names, such as
        /// Chinese text, readable.
        /// </summary>
        private static string GetLcSectionJson(LcSection section)
        {
            var m = new JsonSerializerOptions();
            m.ReadCommentHandling = JsonCommentHandling.Skip;
            var options = new JsonWriterOptions
            {
                Indented = true,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            };
            using (var stream = new MemoryStream())
            {
                using (var writer = new Utf8JsonWriter(stream, options))
                {
                    writer.WriteStartObject();

                    writer.WriteString("Name", section.Name);
                    writer.WriteString("Uuid", section.Uuid);

                    //写入外轮廓
                    writer.WriteStartArray("Segments");
                    foreach (var curve in section.Segments)
                    {
                    }
                    writer.WriteEndArray();

                    //写入内轮廓
                    writer.WriteStartArray("InnerSegments");
                    foreach (var loop in section.InnerSegments)
                    {
                        writer.WriteStartArray();
                        foreach (var curve in loop)
                        {
                        }
                        writer.WriteEndArray();
                    }
                    writer.WriteEndArray();
                    writer.WriteEndObject();
                }
                // The stream is read only after the writer's using block ends, so the writer's
                // buffered output is flushed first.
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }
    }
}
