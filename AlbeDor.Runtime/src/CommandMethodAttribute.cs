/*
 * Marker attributes that drive command registration. CommandCenter scans only public methods that
 * carry CommandMethodAttribute and belong to a class marked with CommandClassAttribute. The method
 * attribute's values become the registered command: a null name falls back to the method name,
 * usage defaults to Drawing, and shortcuts come as one comma-separated string.
 */
using System;

namespace AlbeDor.Runtime
{
    [AttributeUsage(AttributeTargets.Class)]
    public class CommandClassAttribute : Attribute
    {
        public CommandClassAttribute() { }
    }

    /// <summary> 指令方法属性
    /// 设置此属性后的方法将自动被扫描进入注册列表。
    /// 此类方法用于执行命令。
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string name = null, string descr = null, CommandUsage usage = CommandUsage.Drawing,string hotKey = null, string shortCuts = null, string authKey =null)
        {
            Name = name;
            Descr = descr;
            Usage = usage;
            HotKey = hotKey;
            ShortCuts = shortCuts;
            AuthKey = authKey;
        }

        public string Name { get; set; }
        public string Descr { get; set; }

        public CommandUsage Usage { get; set; }

        public string HotKey { get; set; }
        public string ShortCuts { get; set; }

        public string AuthKey { get; set; }
    }
}
