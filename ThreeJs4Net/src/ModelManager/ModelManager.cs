/*
 * Keeps event listeners attached across a render group's object tree. The constructor listens for
 * "add" on the root group. Each object reported by an event, along with all of its descendants,
 * gets both "add" and "remove" listeners. When a remove event fires, the same walk detaches those
 * listeners again.
 */
using AlbeDor.MathLib;
using System;
using System.Linq;
using System.Text.Json.Serialization;

namespace ThreeJs4Net.ModelManager
{
    public class ModelManager
    {
        public Group RenderGroup { get; set; }
        public ModelManager()
        {
            RenderGroup = new Group();
            RenderGroup.addEventListener("add", OnChildAdd);
        }

        public void OnChildAdd(EventArgs args)
        {
            var changedObj = args.target as Object3D;
            AddObject(changedObj);
        }

        public void OnChildRemove(EventArgs args)
        {
            var changedObj = args.target as Object3D;
            RemoveObject(changedObj);
        }

        private void AddObject(Object3D object3D)
        {
            // Subscribing on every node means objects added deeper in the tree also reach
            // OnChildAdd.
            object3D.addEventListener("add", OnChildAdd);
            object3D.addEventListener("remove", OnChildRemove);
            // A leaf has no children, so the recursion stops here.
            if (object3D.children == null || object3D.children.Count <= 0)
                return;
            foreach(var child in object3D.children)
            {
                AddObject(child);
            }
        }

        private void RemoveObject(Object3D object3D)
        {
            // The same method references used in AddObject are passed, so the handlers registered
            // there are the ones removed.
            object3D.removeEventListener("add", OnChildAdd);
            object3D.removeEventListener("remove", OnChildRemove);
            if (object3D.children == null || object3D.children.Count <= 0)
                return;
            foreach (var child in object3D.children)
            {
                RemoveObject(child);
            }
        }
    }
}
