/*
 * Defines the links saved between document objects and the way they are restored. Association
 * keeps a list of user ids. AttachAssociation, ConnectAssociation and EmbedAssociation each join
 * two ends: Associat adds the link to both ends' lists and UnAssociat removes it. On save, each
 * end is written as an id. On load, FromDictionary keeps those ids and ReadObjectRefs later turns
 * them back into live objects from the loaded collection, so ReadObjectRefs has to run after all
 * objects are loaded. ConnectRoad records an ordered chain of connect links between connectors and
 * can flip its direction.
 */
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AlbeDor.Core
{
    public class Association : LcObject
    {
        /// <summary>
        /// ConnectAssociation.ReadObjectRefs only searches the objects whose ids are listed here
        /// when it resolves its connectors.
        /// </summary>
        public List<long> UserIds = new List<long>();

        public Association() : base() { }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            dict.Add("TypeName", GetType().Name);
            // Duplicate ids are dropped when saved, so a list of 5, 5, 7 is written as 5, 7.
            dict.Add(nameof(UserIds), UserIds.Distinct().ToList());

            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            // Replaces the whole list with the stored one instead of adding to it.
            UserIds = props.GetLongArray<List<long>>(nameof(UserIds));
        }

        public override void ReadObjectRefs<T>(ICollection<T> objs)
        {
            base.ReadObjectRefs<T>(objs);
        }
    }

    public class AttachAssociation : Association
    {
        public string Name { get; set; }
        public IAttach Host { get; set; }
        public IAttach Attach { get; set; }

        public Vector3 Point { get; set; }

        /// <summary>
        /// These keep the ids read by FromDictionary until ReadObjectRefs resolves them to Host and
        /// Attach.
        /// </summary>
        internal long hostId;
        internal long attachId;

        public AttachAssociation() : base() { }
        /// <summary>
        /// 建立关联
        /// </summary>
        public void Associat()
        {
            // PushNoRepeat keeps a second Associat call from adding this link to either end twice;
            // both Host and Attach must be set.
            Host.AttachAssociations.PushNoRepeat([this]);
            Attach.AttachAssociations.PushNoRepeat([this]);
        }

        /// <summary>
        /// 拆除关联
        /// </summary>
        public void UnAssociat()
        {
            Host.AttachAssociations.Remove(this);
            Attach.AttachAssociations.Remove(this);
        }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);

            dict.Add(nameof(Name), Name);
            // Host and Attach are cast to LcElement to reach their Id, which FromDictionary reads
            // back under these same keys.
            dict.Add("HostId", (Host as LcElement).Id);
            dict.Add("AttachId", (Attach as LcElement).Id);
            dict.Add(nameof(Point), Point);

            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);

            Name = props.GetString(nameof(Name));
            hostId = props.GetLong("HostId");
            attachId = props.GetLong("AttachId");
            Point = props.GetVector3(nameof(Point));
        }

        public override void ReadObjectRefs<T>(ICollection<T> objs)
        {
            // A reference that is already set is kept; only an empty one is looked up by its saved
            // id.
            if (Host == null)
                Host = objs.FirstOrDefault(o => o.Id == hostId) as IAttach;
            if (Attach == null)
                Attach = objs.FirstOrDefault(o => o.Id == attachId) as IAttach;
        }
    }

    public class Connector : LcObject
    {
        public string Name { get; set; }
        /// <summary>
        /// Direction and Point are read-only references, so FromDictionary copies values into them
        /// instead of replacing them.
        /// </summary>
        public Vector3 Direction { get; } = new Vector3();
        public Vector3 Point { get; } = new Vector3();
        public IConnect Host { get; set; }
        public string Type { get; set; }
        public LcParameterSet Params;

        internal long hostId;

        public Connector() : base() { }

        /// <summary>
        /// 该连接点是否已经连接
        /// </summary>
        public bool HasConnected
        {
            get
            {
                // An outgoing link sits in the host's ToAssociations with this as From, and an
                // incoming one sits in FromAssociations with this as To, so both lists are
                // checked.
                return Host.FromAssociations.Any(c => c.To == this) || Host.ToAssociations.Any(c => c.From == this);
            }
        }

        /// <summary>
        /// 连接
        /// </summary>
        /// <param name="connector"></param>
        public void Connect(Connector connector)
        {
            // The link takes this connector's Point and runs from this connector to the other one.
            new ConnectAssociation() { From = this, To = connector, Point = Point }.Associat();
        }

        /// <summary>
        /// 断开
        /// </summary>
        public void UnConnect()
        {
            // Each list is searched for the first link that uses this connector at either end, so
            // one call removes at most one link from each list.
            var association = Host.FromAssociations.Find(c => c.To == this || c.From == this);
            association?.UnAssociat();
            association = Host.ToAssociations.Find(c => c.To == this || c.From == this);
            association?.UnAssociat();
        }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);

            dict.Add(nameof(Name), Name);
            dict.Add(nameof(Direction), Direction);
            dict.Add(nameof(Point), Point);
            dict.Add("HostId", (Host as LcElement).Id);
            dict.Add(nameof(Type), Type);
            // Values are keyed by their definition id; material values are written as their
            // MaterialInfo Uuid, not as the object.
            var valuesD = new Dictionary<int, object>();
            if (Params != null && Params.Values.Count > 0)
            {
                foreach (var item in Params.Values)
                {
                    var itemDef = Params.Definition.GetItemById(item.Key);
                    var itemValue = Params.Values.GetValue(itemDef);
                    if (itemValue != null && itemDef.DataType == StorageType.Material) 
                    {
                        var m = itemValue as MaterialInfo;
                        itemValue = m.Uuid;
                    }
                    valuesD.Add(itemDef.Id, itemValue);
                    
                }

                // ParameterValues is written only when there are values; FromDictionary does not
                // read it back.
                dict.Add("ParameterValues", valuesD);
            }

            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);

            Name = props.GetString(nameof(Name));
            Direction.Copy(props.GetVector3(nameof(Direction)));
            Point.Copy(props.GetVector3(nameof(Point)));
            hostId = props.GetLong("HostId");
            Type = props.GetString(nameof(Type));
        }

        public override void ReadObjectRefs<T>(ICollection<T> objs)
        {
            if (Host == null)
                Host = objs.FirstOrDefault(o => o.Id == hostId) as IConnect;
        }
    }

    public class ConnectRoad : IConvertDictionary
    {
        /// <summary>
        /// The order of links follows the order of the nodes given to BuildRoad, or the reverse of
        /// it after Reverse.
        /// </summary>
        public ListEx<ConnectAssociation> Road { get; set; }

        public bool IsReverse { get; private set; }


        /// <summary>
        /// Reverses the list in place and toggles the flag, so two calls restore the first state;
        /// the same instance is returned.
        /// </summary>
        public ConnectRoad Reverse()
        {
            Road.Reverse();
            IsReverse = !IsReverse;
            return this;
        }

        /// <summary>
        /// 将构件连接起来
        /// </summary>
        /// <param name="connectNodes"></param>
        public static ConnectRoad BuildRoad(params (Connector curr, IConnect host, Connector next)[] connectNodes)
        {
            var road = new ListEx<ConnectAssociation>();
            // Each node's next connector joins the following node's curr connector, so n nodes
            // give n - 1 links. For three nodes, the first node's next joins the second's curr,
            // and the second's next joins the third's curr. The first curr and last next are left
            // unused.
            for (int i = 0; i < connectNodes.Length - 1; i++)
            {
                var curr = connectNodes[i];
                var next = connectNodes[i + 1];
                curr.next.Connect(next.curr);
                // Finds the link just made: the last one from this next connector to the
                // following node's current connector.
                var connector = curr.host.ToAssociations.LastOrDefault(a => a.From == curr.next && a.To == next.curr);
                // The lookup searches curr.host, so curr.host is expected to own curr.next; when
                // no link is found, null is pushed.
                road.Push(connector);
            }
            return new ConnectRoad() { Road = road };
        }

        public Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict)
        {
            if (dict == null)
                dict = new Dictionary<string, PropertyObject>();
            // Links are saved by id only, and IsReverse is saved so the direction survives a
            // reload.
            dict.Add(nameof(IsReverse), IsReverse);
            dict.Add(nameof(Road), Road.Select(c => c.Id).ToList());
            return dict;
        }

        public void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            IsReverse = props.GetBool(nameof(IsReverse));
            var array = props.GetLongArray<ListEx<long>>(nameof(Road));
            // Each id becomes a ConnectAssociation that holds only that Id, and ReadObjectRefs
            // swaps it for the loaded instance.
            Road = array.Select(i => new ConnectAssociation() { Id = i }).ToListEx();
        }

        public void ReadObjectRefs<T>(ICollection<T> eles) where T : LcObject
        {
            var road = new ListEx<ConnectAssociation>();
            foreach (var item in Road)
            {
                // Order and length stay the same; an id with no matching loaded ConnectAssociation
                // leaves a null in its place.
                road.Add(eles.FirstOrDefault(e => e is ConnectAssociation && e.Id == item.Id) as ConnectAssociation);
            }

            Road = road;
        }
    }

    public class ConnectAssociation : Association
    {
        public Connector From { get; set; }
        public Connector To { get; set; }

        public Vector3 Point { get; set; }

        public ConnectAssociation() : base() { }

        /// <summary>
        /// 建立关联
        /// </summary>
        public void Associat()
        {
            // A connector without a host is skipped on its side, so the link is recorded only on
            // the ends that have hosts.
            From.Host?.ToAssociations.PushNoRepeat([this]);
            To.Host?.FromAssociations.PushNoRepeat([this]);
        }

        /// <summary>
        /// 拆除关联
        /// </summary>
        public void UnAssociat()
        {
            From.Host?.ToAssociations.Remove(this);
            To.Host?.FromAssociations.Remove(this);
        }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict)
        {
            dict = base.ToDictionary(dict);

            // Both ends are written as connector ids, not host ids.
            dict.Add(nameof(From), From.Id);
            dict.Add(nameof(To), To.Id);
            dict.Add(nameof(Point), Point);

            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);

            var id = props.GetLong(nameof(From));
            // These connectors hold only their Id until ReadObjectRefs finds the real connectors
            // on the hosts.
            From = new Connector { Id = id };
            id = props.GetLong(nameof(To));
            To = new Connector { Id = id };
            Point = props.GetVector3(nameof(Point));
        }

        public override void ReadObjectRefs<T>(ICollection<T> eles)
        {
            base.ReadObjectRefs(eles);

            foreach (var ele in eles)
            {
                // Every object listed in UserIds is treated as an IConnect host whose connectors
                // may match From or To.
                if (UserIds.Contains(ele.Id))
                {
                    var host = ele as IConnect;
                    // When a host has no connector with the id, the current value is kept, so the
                    // other host can still supply it.
                    var c = host.Connectors.FirstOrDefault(c => c.Id == From.Id);
                    if (c != null) From = c;
                    var c2 = host.Connectors.FirstOrDefault(c => c.Id == To.Id);
                    if (c2 != null) To = c2;

                    // Entries in the host's lists that share this link's Id are swapped for this
                    // instance, so host and link end up sharing one object, which UnAssociat then
                    // removes by reference.
                    for (int i = 0; i < host.ToAssociations.Count; i++)
                    {
                        if (host.ToAssociations[i].Id == Id)
                            host.ToAssociations[i] = this;
                    }
                    for (int i = 0; i < host.FromAssociations.Count; i++)
                    {
                        if (host.FromAssociations[i].Id == Id)
                            host.FromAssociations[i] = this;
                    }
                }
            }
        }
    }

    public class EmbedAssociation : Association
    {
        /// <summary>
        /// These keep the saved ids until ReadObjectRefs resolves Host and Embed.
        /// </summary>
        internal long hostId;
        internal long embedId;

        public IEmbed Host { get; set; }
        public IEmbed Embed { get; set; }

        /// <summary>
        /// Tags and names are saved and loaded as they are, with no lookup.
        /// </summary>
        public object HostTag { get; set; }
        public string HostName { get; set; }
        public object EmbedTag { get; set; }
        public string EmbedName { get; set; }

        public EmbedAssociation() : base() { }

        /// <summary>
        /// 建立关联
        /// </summary>
        public void Associat()
        {
            // PushNoRepeat keeps repeated calls from adding the link twice; both ends must be set.
            Host.EmbedAssociations.PushNoRepeat([this]);
            Embed.EmbedAssociations.PushNoRepeat([this]);
        }

        /// <summary>
        /// 拆除关联
        /// </summary>
        public void UnAssociat()
        {
            Host.EmbedAssociations.Remove(this);
            Embed.EmbedAssociations.Remove(this);
        }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            // An end that is not an LcElement is written as a null id, and CheckDictionaryValidity
            // rejects such a record.
            dict.Add("HostId", (Host as LcElement)?.Id);
            dict.Add("EmbedId", (Embed as LcElement)?.Id);
            dict.Add(nameof(HostTag), HostTag);
            dict.Add(nameof(HostName), HostName);
            dict.Add(nameof(EmbedTag), EmbedTag);
            dict.Add(nameof(EmbedName), EmbedName);

            return dict;
        }

        public override bool CheckDictionaryValidity(Dictionary<string, PropertyObject> props)
        {
            // A record is valid only if both end ids are present and not null.
            var keys = new string[] { "HostId", "EmbedId" };
            foreach (var key in keys)
            {
                if (!props.ContainsKey(key) || props[key] == null)
                    return false;
            }

            return true;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);

            hostId = props.GetLong("HostId");
            embedId = props.GetLong("EmbedId");
            // The tags are read through the indexer, so both keys must be present in the record.
            HostTag = props[nameof(HostTag)];
            HostName = props.GetString(nameof(HostName));
            EmbedTag = props[nameof(EmbedTag)];
            EmbedName = props.GetString(nameof(EmbedName));
        }

        public override void ReadObjectRefs<T>(ICollection<T> objs)
        {
            // Only IEmbed objects with a matching id are taken, and a reference that is already
            // set is kept.
            if (Host == null)
                Host = objs.FirstOrDefault(o => o is IEmbed && o.Id == hostId) as IEmbed;
            if (Embed == null)
                Embed = objs.FirstOrDefault(o => o is IEmbed && o.Id == embedId) as IEmbed;
        }
    }
}
