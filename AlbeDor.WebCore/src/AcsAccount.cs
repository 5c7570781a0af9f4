/*
 * Wraps an account record held in Model and exposes its id, name and code as read-only strings
 * that fall back to an empty string when Model or the field is null; LocalPath is stored
 * separately.
 */
using System;

namespace AlbeDor.WebCore
{
    public class AcsAccount
    {
        public SysAccount Model { get; set; }

        public string Id { get => Model?.id ?? String.Empty; }

        public string Name { get => Model?.name ?? String.Empty; }

        public string Code {  get => Model?.code ?? String.Empty; }

        public string LocalPath { get; set; }

        public class SysAccount
        {
            public string id { get; set; }

            public string name { get; set; }

            public bool isGroup { get; set; }

            public bool isMember { get; set; }

            public string code { get; set; }
        }
    }
}
