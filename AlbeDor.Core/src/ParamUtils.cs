/*
 * Shared helpers for parametric values. They turn text fields into numbers or leave them as text,
 * convert between degrees and radians, negate numbers or text, and log error lists.
 * ShowRuntimeParamWindow compares new global parameter definitions with the document's GlobalDef
 * by Id. It records the differences in the static ParamChangedArgs. It calls
 * ParamExecutor.ApplyGlobalParameters only when definitions are first set, cleared, or actually
 * differ.
 */
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;

namespace AlbeDor.Core
{
    //参数化工具方法
    public static class ParamUtils
    {
        /// <summary>
        /// Blank or whitespace input gives the int 0, text that parses gives a double, and anything
        /// else gives the trimmed string; " 12.5 " yields 12.5 and "L/2" yields "L/2".
        /// </summary>
        public static object GetDouble(string str)
        {
            if (string.IsNullOrWhiteSpace(str))
                return 0;
            str = str.Trim();
            if (double.TryParse(str, out double d))
                return d;
            else
                return str;
        }

        /// <summary>
        /// With isRadian true, parsed degrees come back in radians, so "90" yields about 1.5708.
        /// With false, the number is returned as parsed.
        /// </summary>
        public static object GetAngle(string str, bool isRadian = true)
        {
            if (string.IsNullOrWhiteSpace(str))
                return 0;
            str = str.Trim();
            if (double.TryParse(str, out double d))
                if (isRadian)
                    return d * (Math.PI / 180);
                else return d;

            else
                return str;
        }

        internal static Vector3 GetRadian(Vector3 vec)
        {
            return new Vector3(vec.X * (Math.PI / 180), vec.Y * (Math.PI / 180), vec.Z * (Math.PI / 180));
        }

        public static double GetRadian(double angle)
        {
            return angle * (Math.PI / 180);
        }

        public static double GetDegree(double angle)
        {
            // The result is rounded to one decimal, so 1 radian (57.2957...) gives 57.3.
            return Math.Round(angle * (180 / Math.PI), 1);
        }

        public static object Negate(object value)
        {
            if (value is string)
                return "-(" + value?.ToString() + ")";
            else return -Convert.ToDouble(value);
        }
        public static string GetName(string text)
        {
            return text.Trim();
        }

        public static void LogErrors(string name, List<string> errors)
        {
            LcLog.WriteLine(name + " parameterize error occer.");
            foreach (var error in errors)
            {
                LcLog.WriteLine(error);
            }
        }

        /// <summary>
        /// 图元属性参数改变的记录
        /// </summary>
        public static ParameterChangedArgs ParamChangedArgs { get; set; }

        /// <summary>
        /// 显示并处理参数化修改
        /// </summary>
        public static void ShowRuntimeParamWindow(LcDocument document, ParameterSetDefinition newDef)
        {
            var doc = document;
            if (doc.GlobalDef == null)
            {
                if (newDef.Count > 0)
                {
                    if (doc.GlobalDef == null)
                        doc.GlobalDef = newDef.Clone();
                    else doc.GlobalDef.Copy(newDef);

                    ParamExecutor.ApplyGlobalParameters(doc);
                }
            }
            else
            {
                if (newDef.Count == 0)
                {
                    doc.GlobalDef.Clear();
                    ParamExecutor.ApplyGlobalParameters(doc);
                }
                else
                {
                    
                    // This branch alone creates a new ParamChangedArgs, so the property keeps the
                    // diff from the last call that reached it.
                    ParamChangedArgs = new ParameterChangedArgs();
                    foreach (var def in newDef)
                    {
                        // A matching Id with a different definition goes to Updates, and an
                        // unknown Id goes to Adds. For old {A, B} and new {A', C}, A' is an
                        // update, C an add and B a removal.
                        if (doc.GlobalDef.GetItemById(def.Id) != null)
                        {
                            if (!doc.GlobalDef.GetItemById(def.Id).Equals(def))
                                ParamChangedArgs.Updates.Add(def);
                        }
                        else ParamChangedArgs.Adds.Add(def);
                    }
                    

                    foreach (var def in doc.GlobalDef)
                    {
                        if (newDef.GetItemById(def.Id) == null)
                            ParamChangedArgs.Removes.Add(def);
                    }

                    // GlobalDef is rebuilt only when the diff reports a change. It takes clones in
                    // newDef's order so the document does not share entries with newDef.
                    if (ParamChangedArgs.IsChanged)
                    {
                        doc.GlobalDef.Clear();
                        foreach (var def in newDef)
                        {
                            doc.GlobalDef.Add(def.Clone());
                        }
                        ParamExecutor.ApplyGlobalParameters(doc);
                    }
                }
            }


        }
    }


}
