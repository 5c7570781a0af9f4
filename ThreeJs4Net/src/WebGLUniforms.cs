/*
 * Builds a tree of uniform setters for a linked GL program and pushes values through it. The
 * constructor asks GL for every active uniform, and parseUniform splits each name into path parts.
 * Struct and array prefixes become StructuredUniform containers, and the last part becomes a
 * SingleUniform or PureArrayUniform leaf; addUniform registers each one in both the ordered seq
 * and the id-keyed map. Callers then set values by top-level name, or pass a seq and a values
 * table to upload, optionally filtering the seq first with seqWithValue.
 */
using System;
using System.Text.RegularExpressions;
using AlbeDor.MathLib;
using OpenTK.Graphics.OpenGL4;

namespace ThreeJs4Net
{
    public class WebGLUniforms : UniformContainer
    {
        public WebGLUniforms(int program)
        {
            seq = new ListEx<IUniform>();
            map = new JsObj<IUniform>();
            // n is the count of active uniforms, so the loop index i is a uniform index, not a
            // location; the location is fetched separately by name with GetUniformLocation.
            GL.GetProgram(program, GetProgramParameterName.ActiveUniforms, out int n);
            for (var i = 0; i < n; ++i)
            {
                var name = GL.GetActiveUniform(program, i, out int size, out ActiveUniformType type);
                var info = new WebGLActiveInfo { name = name, size = size, type = (int)type };
                var addr = GL.GetUniformLocation(program, info.name);
                parseUniform(info, addr, this);
            }
        }

        public static void parseUniform(WebGLActiveInfo activeInfo, int addr, UniformContainer container)
        {
            var path = activeInfo.name;
            var pathLength = path.Length;

            // Each match is one path part: an identifier, an optional closing bracket, then an
            // optional opening bracket or dot. For "lights[0].color" the matches are "lights[",
            // "0]." and "color", and the number of matches picks the branch below.
            var rePathPart = new Regex(@"([\w\d_]+)(\])?(\[|\.)?");
            var matches = rePathPart.Matches(path);

            var lastMatch = matches[matches.Count - 1];
            var subscriptEnd = lastMatch.Index;

            if (matches.Count == 1) {
                // bare name or "pure" bottom-level array "[0]" suffix

                UniformItem lastMatchObj = new SingleUniform(matches[0].Value, activeInfo, addr);
                addUniform(container, lastMatchObj);
            }
            else if (matches.Count == 2)
            {
                // step into anonymous nested structures
                if (matches[0].Groups[3].Value == ".")
                {
                    // Two matches joined by a dot, as in "material.color": the first part becomes,
                    // or reuses, a StructuredUniform, and the leaf "color" is added inside it, so
                    // later members of the same struct land in the same container.
                    string idName = matches[0].Groups[1].Value;
                    IUniform subObj = container.map.get(idName);
                    if (subObj == null)
                    {
                        subObj = new StructuredUniform(idName);
                        addUniform(container, subObj);
                    }
                    container = subObj as UniformContainer;
                    addUniform(container, new SingleUniform(matches[1].Groups[1].Value, activeInfo, addr));
                }
                else
                {
                    // Two matches without a dot, as in "lights[0]" matched as "lights[" and "0]":
                    // the brackets are trimmed from the first part, giving a PureArrayUniform with
                    // id "lights".
                    UniformItem lastMatchObj = new PureArrayUniform(matches[0].Value.Trim(new char[]{'[', ']' }), activeInfo, addr);
                    addUniform(container, lastMatchObj);
                }
            }
            else if (matches.Count == 3 || matches.Count == 4)
            {
                // step into named/anonymous nested structures

                string idName = matches[0].Value.Trim(new char[] { '.', '[', ']' });

                // Reusing an existing entry by id is what merges uniforms such as
                // "lights[0].color" and "lights[0].dir" under one "lights" container and one "0"
                // container.
                IUniform subObj = container.map.get(idName);

                if (subObj == null)
                {
                    subObj = new StructuredUniform(idName);
                    addUniform(container, subObj);
                }
                container = subObj as UniformContainer;

                string idName2 = matches[1].Value.Trim(new char[] { '.', '[', ']' });

                IUniform subObj2 = container.map.get(idName2);

                if (subObj2 == null)
                {
                    subObj2 = new StructuredUniform(idName2);
                    addUniform(container, subObj2);
                }
                container = subObj2 as UniformContainer;

                string idName3 = matches[2].Value.Trim(new char[] { '.', '[', ']' });

                // Three parts end in a plain leaf. Four parts, as in "lights[0].arr[0]" matched as
                // "lights[", "0].", "arr[" and "0]", end in a PureArrayUniform named "arr".
                if (matches.Count == 3)
                {
                    var subObj3 = new SingleUniform(idName3, activeInfo, addr);
                    addUniform(container, subObj3);
                }
                else
                {
                    var subObj3 = new PureArrayUniform(idName3, activeInfo, addr);
                    addUniform(container, subObj3);
                }
            }
            else
                throw new Exception("not supported.");
        }

        public static void addUniform(UniformContainer container, IUniform uniformObject)
        {
            // Both collections are filled together: seq keeps GL's enumeration order for the
            // upload loops, while map gives lookup by id. A repeated id adds a second seq entry
            // and overwrites the map entry.
            container.seq.Push(uniformObject);
            container.map[uniformObject.id] = uniformObject;
        }

        public void setValue(string name, object value, WebGLTextures textures = null)
        {
            IUniform u; 
            // Only top-level ids are looked up here; a nested uniform is reached through its
            // container's entry. Unknown names are ignored.
            if(this.map.TryGetValue(name, out u))
            {
                if (u != null)
                    u.setValue(value, textures);
            }
        }

        public void setOptional(object _object, string name, WebGLTextures textures = null)
        {
            if (_object.HasField(name))
            {
                var value = _object.GetField(name);
                setValue(name, value, textures);
            }
        }

        public static void upload(ListEx<IUniform> seq, Uniforms values, WebGLTextures textures)
        {
            for (int i = 0, n = seq.Length; i != n; ++i)
            {
                var u = seq[i];
                // Every id in seq must have an entry in values; seqWithValue can be used first to
                // drop uniforms that have no value.
                var v = values[u.id];
                // A needsUpdate left null counts as true, so only an explicit false skips the
                // upload.
                if (v.needsUpdate == null || v.needsUpdate == true)
                {
                    u.setValue(v.value, textures);
                }
            }
        }


        // Returns a set of uniforms that are both active and are in the src.
        public static ListEx<IUniform> seqWithValue(ListEx<IUniform> seq, Uniforms values)
        {
            ListEx<IUniform> r = new ListEx<IUniform>();

            for (int i = 0, n = seq.Length; i != n; ++i)
            {
                var u = seq[i];
                if (values.has(u.id))
                {
                    r.Push(u);
                }
            }

            return r;
        }
    }
}
