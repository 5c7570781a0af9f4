/*
 * Keeps a group of element copies in step with a block it refers to by id. Init clones every block
 * element into the group and records source id to copy id in LastRefIdMap; UpdateFromBlock later
 * uses that map and the UpdateSettings flags to overwrite, re-clone, erase or clear elements.
 * Assigning a block subscribes to its dirty-type change so NeedUpdate is raised again, and both
 * sync methods store the block's Version in LastUpdateVersion and clear NeedUpdate. NeedUpdate and
 * UpdateSettings go through the id-based property path so their changes raise notifications.
 */
using System;
using System.Collections.Generic;
using System.CodeDom;
using System.Linq;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using AlbeDor.Compatibility;
using System.Dynamic;
using System.Runtime.CompilerServices;
using System.ComponentModel.Design;

namespace AlbeDor.Core
{
    public class LcBlockGroup : LcGroup, IUpdateObject
    {

		public long BlockId { get; private set; }

		public const int PN_NeedUpdate = 10301;
		public const int PN_UpdateSetting = 10302;
		public const int PN_Block = 10303;

		private bool needUpdate = true;
		private UpdateSettings updateSettings;
		public LcBlock Block
		{
			get
			{
				LcBlock block = null;
				// A BlockId of -1 or one not in Document.Blocks yields null through TryGetValue.
				Document.Blocks.TryGetValue(BlockId, out block);
				return block;
			}
			set
			{
				// A null block is stored as -1; each non-null assignment adds a handler that marks
				// this group for update whenever the block's dirty type changes.
				BlockId = value?.Id ?? -1;
				if (value != null)
				{
					value.DirtyTypeChangedEvent += (s, o, n) =>
					{
						NeedUpdate = true;
					};
				}
			}
		}
		/// <summary>
		/// Keys are source element ids in the block, values the ids of their copies in this group;
		/// any group element whose id is not a value here counts as added to the group directly.
		/// </summary>
		public Dictionary<long, long> LastRefIdMap {  get; set; }

		public int LastUpdateVersion{ get; set; }

		public UpdateSettings UpdateSettings
		{
			get => updateSettings;
			set
			{
				SetProps([(PN_UpdateSetting, value)]);
			}
		}

		/// <summary>
		/// 属性值变更后刷新
		/// </summary>
		public bool NeedUpdate
		{
			get => needUpdate;
			set
			{
				SetProps([(PN_NeedUpdate, value)]);
			}
		}

		protected override object GetProp(int propId)
		{
			// Own ids are checked before the base here, the reverse of the order used by the
			// detail frame elements.
			switch (propId)
			{
				case PN_NeedUpdate: return needUpdate;
				case PN_UpdateSetting: return updateSettings;
				default: return base.GetProp(propId);
			}
		}

		protected override bool SetProp(int propId, object propVal)
		{
			switch (propId)
			{
				case PN_NeedUpdate:
					bool oldNeedUpdate = needUpdate;
					OnPropertyChangedBefore(nameof(NeedUpdate), oldNeedUpdate, propVal);
					// The unboxing cast throws for null or a non-bool value, after the before
					// notification has already fired.
					needUpdate = (bool)propVal;
					OnPropertyChangedAfter(nameof(NeedUpdate), oldNeedUpdate, propVal);
					break;
				case PN_UpdateSetting:
					UpdateSettings oldUpdateSettings = updateSettings;
					OnPropertyChangedBefore(nameof(UpdateSettings), oldUpdateSettings, propVal);
					updateSettings = (UpdateSettings)propVal;
					OnPropertyChangedAfter(nameof(UpdateSettings), oldUpdateSettings, propVal);
					break;
				default: return base.SetProp(propId, propVal);
			}
			return true;
		}

		public LcBlockGroup() : base()
		{
			Type = BuiltinElementType.BlockGroup;
		}

		public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
		{
			dict = base.ToDictionary(dict);
			dict.Add("BlockId", BlockId);
			// The flags are stored as their integer value and turned back with the same cast in
			// FromDictionary.
			dict.Add("UpdateSettings", (int)updateSettings);
			if (LastRefIdMap != null)
				dict.Add("LastRefIdMap", LastRefIdMap);
			return dict;
		}

		/// <summary>Map keys and values are saved as text and numbers and read back as ids.</summary>
		public override void FromDictionary(Dictionary<string, PropertyObject> props)
		{
			base.FromDictionary(props);
			BlockId = props.GetLong("BlockId");
			updateSettings = (UpdateSettings)props.GetInt("UpdateSettings");
			if (props.ContainsKey("LastRefIdMap"))
				LastRefIdMap = props.GetDictionary("LastRefIdMap").ToDictionary(kv => long.Parse(kv.Key), kv => long.Parse(kv.Value.ToString()));
		}

		public void Init()
		{
			LastRefIdMap = new Dictionary<long, long>();
			// Block must resolve to a loaded block or this loop throws; the map is recreated but
			// elements already in the group stay, and a repeated source id would make Add throw.
			foreach(var element in Block.Elements)
			{
				var clonedElement = element.Clone();
				// Each copy is initialized against this group's Document before insertion and
				// before its Id is read into the map.
				clonedElement.Initilize(Document);
				InsertElement(clonedElement);
				LastRefIdMap.Add(element.Id, clonedElement.Id);
			}
			LastUpdateVersion = Block.Version;
			NeedUpdate = false;
		}


		public void UpdateFromBlock()
		{
			LcBlock sourceBlock = Block;
            if (sourceBlock != null)
            {

				var sourceElements = sourceBlock.Elements;
                // A null or empty element list skips every step, erasure included, so only the
                // version and flag at the end change.
                if (sourceElements?.Count > 0)
                {
                    if (LastRefIdMap == null)
                    {
                        LastRefIdMap = new Dictionary<long, long>();
                    }

                    List<LcElement> elementsToInsert = new List<LcElement>();
					//暂时弃用
                    List<LcElement> elementToUpdate = new List<LcElement>();
                    List<LcElement> elementsToRemove = new List<LcElement>();

                    foreach (var sourceElement in sourceElements)
                    {
						// 从映射表获取映射后id
                        if (LastRefIdMap.TryGetValue(sourceElement.Id, out long clonedElementId))
                        {
							// 拿到对应对象
                            var clonedElement = this.GetElementById(clonedElementId); 
                            if (clonedElement != null)
                            {
                                if (UpdateSettings.HasFlag(UpdateSettings.OverrideProps))
                                {
                                    // The copy's own id is saved and put back after Copy, so the
                                    // map value pointing at it stays valid whatever Copy does to
                                    // Id.
                                    var id = clonedElement.Id;
                                    clonedElement.Copy(sourceElement);
                                    clonedElement.Id = id;
                                    elementToUpdate.Add(clonedElement);
                                }
                            }
                            else
                            {
                                // A mapped copy that is no longer in the group is re-cloned only
                                // when OverrideNewEles is set; otherwise its map entry stays as it
                                // was.
                                if (UpdateSettings.HasFlag(UpdateSettings.OverrideNewEles))
                                {
                                    var clonedNewElement = sourceElement.Clone();
                                    if (clonedNewElement != null)
                                    {
										clonedNewElement.Initilize(Document);
                                        // The indexer is used because the key already exists here,
                                        // so Add would throw.
                                        LastRefIdMap[sourceElement.Id] = clonedNewElement.Id;
                                        elementsToInsert.Add(clonedNewElement);
                                    }
                                }
                            }
                        }
                        else
                        {
							  if (UpdateSettings.HasFlag(UpdateSettings.OverrideNewEles))
							  {
									var clonedNewElement = sourceElement.Clone();
									if (clonedNewElement != null)
									{
										clonedNewElement.Initilize(Document);
										LastRefIdMap[sourceElement.Id] = clonedNewElement.Id;
										elementsToInsert.Add(clonedNewElement);
									}
							  }
						}
                    }

                    if (UpdateSettings.HasFlag(UpdateSettings.OverrideEraseEles))
                    {
                        var blockElementIds = new HashSet<long>(sourceElements.Select(e => e.Id));
                        // Example: block ids {1, 2} and map {1→11, 2→12, 3→13}; key 3 is gone from
                        // the block, so element 13 is queued if still in the group, while a key
                        // whose copy is already missing is filtered out and keeps its entry.
                        var elementsToDelete = LastRefIdMap
                            .Where(kvp => !blockElementIds.Contains(kvp.Key))
                            .Select(kvp => this.GetElementById(kvp.Value))
                            .Where(e => e != null);

                        // AddRange runs the lazy query now, before the map is edited below, which
                        // would otherwise break its enumeration.
                        elementsToRemove.AddRange(elementsToDelete);
                    }

                    // Inserts happen before the ClearGroupNewEles step and their ids are already
                    // map values, so fresh copies are not cleared as foreign elements.
                    if (elementsToInsert.Count > 0)
                    {
                        InsertElements(elementsToInsert);
                    }


                    if (elementsToRemove.Count > 0)
                    {
						RemoveElements(elementsToRemove);
						foreach (var element in elementsToRemove)
						{
							// The map is searched by value to find the source id behind each
							// removed copy; FirstOrDefault returns a default pair when nothing
							// matches.
							var kvp = LastRefIdMap.FirstOrDefault(kvp => kvp.Value == element.Id);
							if (kvp.Key != default) // 确保找到了匹配项
							{
								LastRefIdMap.Remove(kvp.Key);
							}
						}
					}

                    if (UpdateSettings.HasFlag(UpdateSettings.ClearGroupNewEles))
                    {
                        // Group elements that were not produced from the block are removed;
                        // ContainsValue scans the whole map once per element.
                        var elementsAdded = this.Elements
                            .Where(e => !LastRefIdMap.ContainsValue(e.Id))
                            .ToList();

                        if (elementsAdded.Count > 0)
                        {
                            RemoveElements(elementsAdded);
                        }
                    }
                }
            }
			// The version is recorded only when the block was found, but NeedUpdate is cleared in
			// either case.
			if (sourceBlock != null)
				LastUpdateVersion = sourceBlock.Version;
			NeedUpdate = false;
        }

    }
}
