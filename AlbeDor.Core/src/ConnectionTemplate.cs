/*
 * Data holders for a connection template: identity, component type and connection style strings,
 * and a pipe list that starts empty rather than null, each pipe with a text length and an
 * insulation flag.
 */
using System;
using System.Collections.Generic;


namespace AlbeDor.Core
{
    public class ConnectionTemplate
    {
        public string Uuid { get; set; } // 字段存唯一标识

        public string CompType { get; set; }

        public string ConnStyle { get; set; }

        public List<PipeDef> Pipes { get; set; } = new List<PipeDef>();
    }

    public class PipeDef
    {
        public string CategoryName { get; set; }

        public string SubCategoryName { get; set; }

        public string Name { get; set; }

        public string Length { get; set; }

        public Boolean Insulation { get; set; }
    }
}
