/*
 * Base object of the design data model, carrying an id, the owning document, a parent link,
 * extended property groups and a dirty state, and routing change notifications. Integer-keyed
 * changes go through SetProps, which compares old and new values via GetProp and applies them via
 * SetProp, inside one recorded change while the document's DocRecord is recording. Name-keyed
 * changes go through SetProperty using reflection. Before/After notifications run only while both
 * this object's and the document's IsFireChangedEvent are true, and climb through Parent before
 * reaching the document. Subclasses extend GetProp, SetProp, Copy and the dictionary methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using AlbeDor.Compatibility;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;

namespace AlbeDor.Core
{
    /// <summary>
    /// 辅助设计软件数据模型基础对象
    /// </summary>
    public class LcObject : IConvertDictionary
    {
        #region 成员变量定义

        /// <summary>
        /// Backing field for DirtyType; assign through the property so that the change event and
        /// the parent propagation run.
        /// </summary>
        DirtyType dirtyType;

        /// <summary>
        /// Property id answered by the base GetProp and SetProp, so subclass ids passed to SetProps
        /// must not reuse it.
        /// </summary>
        public const int PN_IsFireChangedEvent = 10000;

        #endregion
        #region 事件定义
        /// <summary>
        /// LcObject数据模型发生变化事件前的回调
        /// 
        /// 启动事件发生变化的方法OnObjectChangedBefore(sender, args)
        /// </summary>
        public event EventHandler<ObjectChangedEventArgs> ObjectChangedBefore;

        /// <summary>
        /// LcObject数据模型发生变化事件后的回调
        /// 
        /// 启动事件发生变化的方法OnObjectChangedAfter(sender, args)
        /// </summary>
        public event EventHandler<ObjectChangedEventArgs> ObjectChangedAfter;

        /// <summary>
        /// LcObject属性发生变化后，为对象的父亲级传递自己子孙或儿子的比较详细的信息，让父亲决定如何响应。
        /// 
        /// 尽管有属性的值的变化传递的事件，但该方法比其更加详细，
        /// 
        /// 可以告诉知晓事件的上层对象；我发生了那个属性变化了，核心是属性的属性名称或编号，遗憾的是没有说明是操作方式。
        /// 
        /// 启动事件发生变化的方法OnPropertyChangedBefore
        /// </summary>
        public event EventHandler<PropertyChangedEventArgs> PropertyChangedBefore;

        /// <summary>
        /// LcObject属性发生变化后，为对象的父亲级传递自己子孙或儿子的比较详细的信息，让父亲决定如何响应。
        /// 
        /// 尽管有属性的值的变化传递的事件，但该方法比其更加详细，
        /// 
        /// 可以告诉知晓事件的上层对象；我发生了那个属性变化了，核心是属性的属性名称或编号，遗憾的是没有说明是操作方式。
        /// 
        /// 启动事件发生变化的方法OnPropertyChangedAfter
        /// </summary>
        public event EventHandler<PropertyChangedEventArgs> PropertyChangedAfter;



        //清除事件成员
        private void CLearAllEvents()
        {
            // Detaches every handler of all four events and writes each handler's method name to
            // the console. It is called when this object itself is the target of a Remove
            // notification.
            if (ObjectChangedBefore != null)
            {
                // GetInvocationList returns a separate array, so unsubscribing inside the loop
                // does not disturb the iteration.
                var listeners = ObjectChangedBefore.GetInvocationList();
                foreach (Delegate listener in listeners)
                {
                    // Reads the delegate's Method through reflection only to get its Name for the
                    // console line.
                    var methodInfo = listener.GetType().GetProperty("Method").GetValue(listener, null);//methodinfo
                    System.Console.WriteLine(methodInfo.GetType().GetProperty("Name").GetValue(methodInfo, null));
                    ObjectChangedBefore -= (EventHandler<ObjectChangedEventArgs>)listener;



                }
            }
            if (ObjectChangedAfter != null)
            {
                var listeners = ObjectChangedAfter.GetInvocationList();
                foreach (Delegate listener in listeners)
                {
                    var methodInfo = listener.GetType().GetProperty("Method").GetValue(listener, null);//methodinfo
                    System.Console.WriteLine(methodInfo.GetType().GetProperty("Name").GetValue(methodInfo, null));
                    ObjectChangedAfter -= (EventHandler<ObjectChangedEventArgs>)listener;
                }
            }
            if (PropertyChangedBefore != null)
            {
                var listeners = PropertyChangedBefore.GetInvocationList();
                foreach (Delegate listener in listeners)
                {
                    var methodInfo = listener.GetType().GetProperty("Method").GetValue(listener, null);
                    System.Console.WriteLine(methodInfo.GetType().GetProperty("Name").GetValue(methodInfo, null));
                    PropertyChangedBefore -= (EventHandler<PropertyChangedEventArgs>)listener;
                }
            }
            if (PropertyChangedAfter != null)
            {
                var listeners = PropertyChangedAfter.GetInvocationList();
                foreach (Delegate listener in listeners)
                {
                    var methodInfo = listener.GetType().GetProperty("Method").GetValue(listener, null);
                    System.Console.WriteLine(methodInfo.GetType().GetProperty("Name").GetValue(methodInfo, null));
                    PropertyChangedAfter -= (EventHandler<PropertyChangedEventArgs>)listener;

                }
            }
        }



        #endregion

        /// <summary>
        /// Starts true; only SetProp changes it, so GetProp and SetProps always see the current
        /// value.
        /// </summary>
        private bool _isFireChangedEvent = true;

        #region LcObject属性
        [JsonIgnore]
        public bool IsFireChangedEvent 
        { 
            get 
            {
                return _isFireChangedEvent; 
            }
            set 
            {
                // Going through SetProps means the toggle is recorded like any other property
                // while the document is recording, and setting the current value again does
                // nothing.
                SetProps((PN_IsFireChangedEvent, value));
            }
        }

        /// <summary>
        /// 对象编号
        /// </summary>
        [JsonInclude]
        public long Id { get; set; } = -1;

        /// <summary>
        /// 初始化对象(模型初始化为默认创建的)属性和子对象
        /// </summary>
        /// <returns></returns>
        protected LcObject() 
        {

        }


        protected LcDocument GetDocument()
        {
            return Document;
        }

        /// <summary>
        /// 初始化对象(读文件数据时用默认值初始化了属性，子对象)
        /// </summary>
        /// <param name="document"></param>
        public virtual void Initilize(LcDocument document) 
        {
            // This is set before Document is assigned, so on a new object without a document
            // SetProps takes the unrecorded path.
            IsFireChangedEvent = true;
            Document = document;
            if (Document != null)
            {
                // Without a document, Id keeps its current value, which is -1 on a new object.
                Id = document.IdCreator.GetObjectId();
            }
        }

        /// <summary>
        /// 拓展的属性组集合
        /// </summary>
        public LcPropertyGroupCollection ExtPropGroups { get; set; }

        /// <summary>
        /// CAD文档对象
        /// </summary>
        [JsonIgnore] 
        public LcDocument Document { get; internal set; }
        /// <summary>
        /// 父级对象
        /// </summary>
        [JsonIgnore] public LcObject Parent { get; internal set; }


        /// <summary>
        /// Full type name, used as the key into Document.ObjectPropertiesMap when extended property
        /// definitions are looked up.
        /// </summary>
        [JsonIgnore] 
        public string ObjectName => GetType().FullName;

        #endregion

        #region 增量渲染增量保存相关
        /// <summary>
        /// 对象修改状态
        /// </summary>
        public event DirtyTypeChangedEventHandle DirtyTypeChangedEvent;

        [JsonIgnore]
        public DirtyType DirtyType
        {
            get => dirtyType;
            set
            {
                var oldType = dirtyType;
                // The event fires only on a real change, but the parent propagation and
                // OnSetDirtyType below run on every assignment.
                if (dirtyType != value)
                {
                    dirtyType = value;
                    DirtyTypeChangedEvent?.Invoke(this, oldType, value);
                }
                //递归
                if (Parent != null && value != DirtyType.None)
                {
                    // Assigning the parent's DirtyType runs this setter on the parent. Every
                    // ancestor up to the root is therefore marked Change, and any ancestor
                    // implementing IBoundingBox has its box reset.
                    Parent.DirtyType = DirtyType.Change;
                    (Parent as IBoundingBox)?.ResetBoundingBox();
                }
                OnSetDirtyType(oldType,value);
            }
        }

        /// <summary>
        /// Marks the owning document as changed only for the None to Delete transition of a
        /// non-document object; other transitions reach the document only through the parent chain.
        /// </summary>
        public virtual void OnSetDirtyType(DirtyType oldType, DirtyType newType) 
        {
            if (!(this is LcDocument) && Document != null)
            {
                if (oldType == DirtyType.None && newType == DirtyType.Delete)
                {
                    Document.DirtyType = DirtyType.Change;
                }
            }
        }
        #endregion

        #region 属性定义

        /// <summary>
        /// Hook called by SetProperty after the value is stored, always with a null group and
        /// property; the base does nothing.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName, LcPropertyGroup extPropGroup, LcProperty extProp)
        {

        }

        /// <summary>
        /// Sets a public field or property by name via reflection; a field takes precedence over a
        /// property of the same name.
        /// </summary>
        public void SetProperty(string name, object value, bool fireChangedEvent = true)
        {
            var type = GetType();
            // The silent path skips the equality check and the Before/After notifications but
            // still calls OnPropertyChanged. A name matching neither a field nor a property makes
            // GetProperty return null, and the call throws.
            if (!fireChangedEvent)
            {
                var field = type.GetField(name);
                if (field != null)
                {
                    field.SetValue(this, value);
                }
                else
                {
                    type.GetProperty(name).SetValue(this, value);
                }

                OnPropertyChanged(name, null, null);
                return;
            }

            object val = null;
            PropertyInfo pInfo = null;

            var fInfo = type.GetField(name);
            if (fInfo != null)
            {
                val = fInfo.GetValue(this);
            }
            else
            {
                pInfo = type.GetProperty(name);
                if (pInfo != null)
                {
                    val = pInfo.GetValue(this);
                }
            }

            // This compares object references, so boxed value types never match. Setting an int
            // property from 5 to 5 still fires notifications, while two null values return early.
            if (val == value) 
            {
                return;
            }

            // This runs before the existence check, so for an unknown name with a non-null value
            // the Before notification goes out and then the ArgumentException is thrown.
            OnPropertyChangedBefore(name, val, value);

            if (fInfo != null)
            {
                fInfo.SetValue(this, value);
            }
            else if (pInfo != null)
            {
                pInfo.SetValue(this, value);
            }
            else
            {
                throw new ArgumentException("Property " + name + " is not exist.");
            }

            OnPropertyChangedAfter(name, val, value);
            OnPropertyChanged(name, null, null);
        }

        /// <summary>
        /// Returns null both for an unknown name and for a member whose value is null.
        /// </summary>
        public object GetProperty(string name)
        {
            var type = GetType();
            var field = type.GetField(name);
            if (field != null)
            {
                return field.GetValue(this);
            }
            var property = type.GetProperty(name);
            if (property != null) 
            { 
                return property.GetValue(this);
            }
            return null;
        }

        /// <summary>
        /// Applies several (id, value) pairs, skipping each pair whose new value equals the current
        /// one. When the document's DocRecord reports IsJustRecording, all changed pairs are
        /// recorded and set inside one record change that is committed at the end. Otherwise they
        /// are set directly without recording. Returns true whenever it completes, whatever SetProp
        /// reports.
        /// </summary>
        public bool SetProps(params (int propId, object propVal)[] propIdVals)
        {
            var docRecord = Document?.DocRecord;

            var ret = false;

            if (docRecord != null && docRecord.IsJustRecording())
            {
                docRecord.StartRecordChange();
                try
                {
                    for (int i = 0; i < propIdVals.Length; i++)
                    {
                        var propId = propIdVals[i].propId;
                        var newVal = propIdVals[i].propVal;
                        var oldVal = GetProp(propIdVals[i].propId);
                        // Value types compare with Equals, strings by ordinal content, and other
                        // objects by reference. A null old value reaches the reference test, so
                        // null to null is skipped.
                        if (oldVal is ValueType)
                        {
                            if (oldVal.Equals(newVal)) continue;
                        }
                        else if (oldVal is string)
                        {
                            if (string.Equals(oldVal as string, newVal as string, StringComparison.Ordinal)) continue;
                        }
                        else if (oldVal == newVal)
                        {
                            continue;
                        }

                        // The change is recorded before SetProp runs, so the record holds the old
                        // value even if the assignment then throws.
                        docRecord.RecordPropertyChange(this, propId, oldVal, newVal);
                        SetProp(propId, newVal);
                    }
                    docRecord.CommitRecordChange();
                    ret = true;
                }
                catch (Exception e)
                {
                    // Any exception, for example an InvalidCastException from SetProp, rolls back
                    // the record change and is rethrown wrapped.
                    docRecord.RollBackRecordChange();
                    ret = false;
                    throw new Exception("记录操作过程失败,已回滚更改！",e);
                }
            }
            else
            {
                for (int i = 0; i < propIdVals.Length; i++)
                {
                    var propId = propIdVals[i].propId;
                    var newVal = propIdVals[i].propVal;
                    var oldVal = GetProp(propIdVals[i].propId);
                    // Here strings compare by reference, not by content, so an equal string in a
                    // different instance is set again.
                    if (oldVal is ValueType ? oldVal.Equals(newVal) : oldVal == newVal)
                    {
                        continue;
                    }
                    SetProp(propId, newVal);
                }
                ret = true;
            }

            return ret;
        }

        /// <summary>
        /// The base class answers only PN_IsFireChangedEvent; other ids yield null, which SetProps
        /// then treats as the old value.
        /// </summary>
        protected virtual object GetProp(int propId)
        {
            if (propId == PN_IsFireChangedEvent)
            {
                return _isFireChangedEvent;
            }
            return null;
        }

        protected virtual bool SetProp(int propId, object propVal)
        {
            if (propId == PN_IsFireChangedEvent)
            {
                // A non-bool value throws at this cast; in the recording path of SetProps that
                // triggers a rollback.
                _isFireChangedEvent = (bool)propVal;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Always assigns, with no equality check. The notifications around the assignment may be
        /// suppressed by the IsFireChangedEvent flags, but the field still changes.
        /// </summary>
        protected void RasieAndSet<T>(string propName, ref T val, T newVal)
        {
            T oldVal = val;
            OnPropertyChangedBefore(propName, oldVal, newVal);
            val = newVal;
            OnPropertyChangedAfter(propName, oldVal, newVal);
        }

        /// <summary>
        /// Bounds are inclusive: with propMin 1 and propMax 5, ids 1 and 5 pass and 6 throws
        /// IndexOutOfRangeException.
        /// </summary>
        protected void AssertPropIdRange(int propId, int propMin, int propMax)
        {
            if (propId < propMin || propId > propMax)
                AssertPropIdRange(false);
        }

        protected void AssertPropIdRange(bool inRange)
        {
            if (!inRange)
                throw new IndexOutOfRangeException("属性编号超出范围");
        }
        #endregion

        #region 拓展属性相关
        [JsonIgnore] public LcObjectPropertiesDefinition PropsDef { get; set; }

        void InitExtPropDefs()
        {
            var name = ObjectName;
            // Needs Document to be set; a type with no entry in the map leaves PropsDef null.
            PropsDef = Document.ObjectPropertiesMap.TryGetValue(name, out var propsDef) ? propsDef : null;
        }

        /// <summary>
        /// Returns the named extended group, lazily creating the definitions, the collection and
        /// the group as needed. A group not yet present is built from PropsDef.GroupDefs[groupName]
        /// with an empty property collection and then added. If no definitions were found, PropsDef
        /// is still null at that point and the access throws.
        /// </summary>
        public LcPropertyGroup GetExtPropGroup(string groupName)
        {
            if (PropsDef == null)
            {
                InitExtPropDefs();
            }
            if (ExtPropGroups == null)
            {
                ExtPropGroups = new LcPropertyGroupCollection();
            }
            if (!ExtPropGroups.TryGetValue(groupName, out var group))
            {
                group = new LcPropertyGroup
                {
                    Definition = PropsDef.GroupDefs[groupName],
                    Properties = new Core.PropertyCollection()
                };
                ExtPropGroups.Add(group);
            }
            return group;
        }
        #endregion


        #region Change Notify Methods

        public void OnObjectChangedBefore(ObjectChangedEventArgs args)
        {
            OnObjectChangedBefore(this, args);
        }

        /// <summary>
        /// Both this object's flag and the document's must be true; an object without a document
        /// never raises notifications.
        /// </summary>
        public void OnObjectChangedBefore(object sender, ObjectChangedEventArgs args)
        {
            if (!IsFireChangedEvent)
            {
                return;
            }
            if (!(Document?.IsFireChangedEvent ?? false))
            {
                return;
            }
            ObjectChangedBefore?.Invoke(sender, args);
            // The original sender is passed upward, so every ancestor's handlers see the object
            // where the change began. An ancestor with events switched off stops the climb.
            Parent?.OnObjectChangedBefore(sender, args);
        }

        public void OnObjectChangedAfter(ObjectChangedEventArgs args)
        {
            OnObjectChangedAfter(this, args);
        }

        public void OnObjectChangedAfter(object sender, ObjectChangedEventArgs args)
        {
            if (!IsFireChangedEvent)
            {
                return;
            }
            if (!(Document?.IsFireChangedEvent ?? false))
            {
                return;
            }

            ObjectChangedAfter?.Invoke(sender, args);

            // Handlers are detached only after this level's handlers have run, and the parents are
            // still notified afterwards.
            if (args.Type == ObjectChangeType.Remove && args.Target == this)
            {
                args.Target?.CLearAllEvents();
            }

            Parent?.OnObjectChangedAfter(sender, args);
        }

        /// <summary>
        /// Builds the args with Object set to this and hands them to the bubbling overload.
        /// </summary>
        public void OnPropertyChangedBefore(string propertyName, object oldValue, object newValue)
        {
            if (!IsFireChangedEvent)
            {
                return;
            }
            if (!(Document?.IsFireChangedEvent ?? false))
            {
                return;
            }
            var args = new PropertyChangedEventArgs
            {
                Object = this,
                PropertyName = propertyName,
                OldValue = oldValue,
                NewValue = newValue
            };
            OnPropertyChangedBefore(this, args);
        }

        /// <summary>
        /// 执行差集融合变更之前的方法(有几个特殊情况，元素是组编辑状态，或者元素是桩构件，或者桩构件编辑状态，则获取桩构件存起来，判断条件改为桩构件，不管是更改了属性还是删除元素)
        /// </summary>
        /// <param name="lcObject"></param>
        public void ExecFusionMarkingBefore(LcObject lcObject)
        {
            // Picks the component instance affected by a change: the object itself when it is one,
            // or, for a group, the first element that is one. If that instance has fusion or
            // occlusion markings, the model space is told before the change, with the instance
            // passed as an element. Both calls may run.
            IComponentInstance componentInstance = null;
            if(lcObject is IComponentInstance singCompenetInstance)
            {
                componentInstance = singCompenetInstance;
            }    
            if(lcObject is LcGroup group)
            {
                if (group.Elements.Where(x => x is IComponentInstance).Count() > 0)
                {
                    componentInstance = group.Elements.Where(x => x is IComponentInstance).FirstOrDefault() as IComponentInstance;
                }
            }    
           
            if (componentInstance != null && componentInstance.FusionMarkingIds?.Count > 0)
            {
                lcObject.Document.ModelSpace.FusionInstanceChangeBefore(componentInstance as LcElement);
            }
            if (componentInstance != null && componentInstance.OcclusionMarkingIds?.Count > 0)
            {
                lcObject.Document.ModelSpace.OcclusionInstanceChangeBefore(componentInstance as LcElement);
            }
        }

        /// <summary>
        /// 执行差集融合变更之后的方法
        /// </summary>
        /// <param name="lcObject"></param>
        public void ExecFusionMarkingAfter(LcObject lcObject) 
        {
            // Selects the instance the same way as ExecFusionMarkingBefore and calls the matching
            // model-space After method for each kind of marking the instance has.
            IComponentInstance componentInstance = null;
            if (lcObject is IComponentInstance singCompenetInstance)
            {
                componentInstance = singCompenetInstance;
            }
            if (lcObject is LcGroup group)
            {
                if (group.Elements.Where(x => x is IComponentInstance).Count() > 0)
                {
                    componentInstance = group.Elements.Where(x => x is IComponentInstance).FirstOrDefault() as IComponentInstance;
                }
            }
            if (componentInstance != null && componentInstance.FusionMarkingIds?.Count > 0)
            {
                lcObject.Document.ModelSpace.FusionInstanceChangeAfetr();
            }
            if (componentInstance != null && componentInstance.OcclusionMarkingIds?.Count > 0)
            {
                lcObject.Document.ModelSpace.OcclusionInstanceChangeAfetr();
            }
        }

        public void OnPropertyChangedBefore(object sender, PropertyChangedEventArgs args)
        {
            if (!IsFireChangedEvent)
            {
                return;
            }
            if (!(Document?.IsFireChangedEvent ?? false))
            {
                return;
            }

            PropertyChangedBefore?.Invoke(sender, args);
            // Each level passes itself as sender, unlike the object-change path, which keeps the
            // original sender.
            Parent?.OnPropertyChangedBefore(this, args);

            // Document is known to be non-null here because the check above returns when it is
            // null. The document is called from every non-document level that the notification
            // passes through.
            if (!(this is LcDocument))
            {
                Document.OnPropertyChangedBefore(args);
            }
            // Runs at every level the notification reaches, whereas ExecFusionMarkingAfter runs
            // once, from the name-based After overload.
            ExecFusionMarkingBefore(this);
        }

        public void OnPropertyChangedAfter(string propertyName, object oldValue, object newValue)
        {
            if (!IsFireChangedEvent)
            {
                return;
            }
            if (!(Document?.IsFireChangedEvent ?? false))
            {
                return;
            }
            var args = new PropertyChangedEventArgs
            {
                Object = this,
                PropertyName = propertyName,
                OldValue = oldValue,
                NewValue = newValue
            };
            OnPropertyChangedAfter(this, args);
            ExecFusionMarkingAfter(this);
        }

        public void OnPropertyChangedAfter(object sender, PropertyChangedEventArgs args)
        {
            if (!IsFireChangedEvent)
            {
                return;
            }
            if (!(Document?.IsFireChangedEvent ?? false))
            {
                return;
            }
            PropertyChangedAfter?.Invoke(sender, args);
            Parent?.OnPropertyChangedAfter(this, args);
            if (!(this is LcDocument))
            {
                Document.OnPropertyChangedAfter(args);
            }
        }

        /// <summary>
        /// Notification for an extended property, whose args carry the group and property instead
        /// of a name. Only this object's handlers and the immediate parent's handlers are invoked,
        /// so the change does not climb further, and no fusion marking runs.
        /// </summary>
        public void OnPropertyChangedBefore(LcPropertyGroup propertyGroup, LcProperty property, object oldValue, object newValue)
        {
            if (!IsFireChangedEvent)
            {
                return;
            }
            if (!(Document?.IsFireChangedEvent ?? false))
            {
                return;
            }
            var args = new PropertyChangedEventArgs
            {
                Object = this,
                ExtPropertyGroup = propertyGroup,
                ExtProperty = property,
                OldValue = oldValue,
                NewValue = newValue
            };
            PropertyChangedBefore?.Invoke(this, args);
            Parent?.PropertyChangedBefore?.Invoke(this, args);//触发属性更改前事件
            if (!(this is LcDocument))
            {
                Document.OnPropertyChangedBefore(args);
            }
        }

        public void OnPropertyChangedAfter(LcPropertyGroup propertyGroup, LcProperty property, object oldValue, object newValue)
        {
            if (!IsFireChangedEvent)
            {
                return;
            }
            if (!(Document?.IsFireChangedEvent ?? false))
            {
                return;
            }
            var args = new PropertyChangedEventArgs
            {
                Object = this,
                ExtPropertyGroup = propertyGroup,
                ExtProperty = property,
                OldValue = oldValue,
                NewValue = newValue
            };
            PropertyChangedAfter?.Invoke(this, args);
            Parent?.PropertyChangedAfter?.Invoke(this, args);//触发属性更改后事件
            if (!(this is LcDocument))
            {
                Document.OnPropertyChangedAfter(args);
            }
        }

        public virtual void OnInsertBefore(ILcCollection parent)
        {
        }

        public virtual void OnInsertAfter(ILcCollection parent)
        {
        }

        public virtual void OnRemoveBefore(ILcCollection parent)
        {
        }

        public virtual void OnRemoveAfter(ILcCollection parent)
        {
        }
        #endregion

        #region Update Methods
        /// <summary>
        /// Copies with this object's events switched off, then takes the source's flag. Both flag
        /// changes go through SetProps, so they may be recorded if this object's document is
        /// recording.
        /// </summary>
        public virtual LcObject SilentCopy(LcObject src)
        {
            IsFireChangedEvent = false;
            BaseCopy(src);
            IsFireChangedEvent = src.IsFireChangedEvent;
            return this;
        }

        public virtual LcObject Copy(LcObject src)
        {
            IsFireChangedEvent = src.IsFireChangedEvent;
            return BaseCopy(src);
        }

        /// <summary>
        /// Shares the document and the property definitions with the source and clones each
        /// extended group. Id, Parent and DirtyType are not copied, and when the source has no
        /// groups this object keeps any it already had.
        /// </summary>
        LcObject BaseCopy(LcObject src)
        {
            Document = src.Document;
            PropsDef = src.PropsDef;
            if (src.ExtPropGroups != null)
            {
                ExtPropGroups = new LcPropertyGroupCollection();
                foreach (var group in src.ExtPropGroups)
                {
                    ExtPropGroups.Add(group.Clone());
                }
            }
            return this;
        }
        #endregion

        #region Clone Methods

        public virtual LcObject Clone()
        {
            return CloneCore();
        }

        protected virtual LcObject CloneCore()
        {
            // The runtime type needs a public parameterless constructor for
            // Activator.CreateInstance. The clone keeps the default Id of -1 because Copy does not
            // transfer it.
            return (Activator.CreateInstance(GetType()) as LcObject).Copy(this);
        }

        /// <summary>
        /// Copies state through a ToDictionary/FromDictionary round trip while keeping the
        /// destination's own Id and document; the Id is restored afterwards because FromDictionary
        /// overwrites it with the source's.
        /// </summary>
        public static IObject Clone<IObject>(IObject src, IObject dest)
            where IObject : LcObject
        {
            var id = dest.Id;
            var document = dest.Document;
            var prop2Vals = src.ToDictionary() ?? new Dictionary<string, PropertyObject>();
            dest.FromDictionary(prop2Vals);
            dest.Id = id;
            dest.Document = document;
            return dest;
        }
        #endregion

        #region Other Methods
        public virtual void ReadObjectRefs<T>(ICollection<T> objs) where T : LcObject
        {
        }

        public virtual bool CheckDictionaryValidity(Dictionary<string, PropertyObject> props) => true;

        public virtual void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            Id = props.GetLong(nameof(Id));
        }

        public virtual Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = dict ?? new Dictionary<string, PropertyObject>();
            // Dictionary.Add throws on a duplicate key, so an override must not add "Id" again and
            // callers must not pass in a dictionary that already holds it.
            dict.Add(nameof(Id), Id);
            return dict;
        }
        #endregion
    }
}
