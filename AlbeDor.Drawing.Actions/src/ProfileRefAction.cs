/*
 * Supplies the behaviour of profile reference elements. Initilize registers one shared instance as
 * the action for the ProfileRef element type. The class also builds an editing object for a
 * reference and adds an edit-profile command button.
 */
using System;
using System.Collections.Generic;
using AlbeDor.Core.Elements;
using AlbeDor.Core;
using AlbeDor.Runtime;
using AlbeDor.Drawing;
using AlbeDor.MathLib;

namespace AlbeDor.Drawing.Actions
{
    public class ProfileRefAction : ContainerRefAction
    {
        public static string CommandName;

        public static LcCreateMethod[] CreateMethods;

        internal static void Initilize()
        {
            ElementActions.ProfileDef = new ProfileRefAction();
            LcDocument.ElementActions.Add(BuiltinElementType.ProfileRef, ElementActions.ProfileDef);
        }

        protected ProfileRefAction() : base()
        {
        }
        public ProfileRefAction(IDocumentEditor docRt) : base(docRt)
        {
        }
        /// <summary>
        /// The editing object covers one reference: it holds a single matrix taken from the
        /// reference, index 0, and the reference as its target.
        /// </summary>
        public override ViewportEditingObject GetRefEditObj(LcContainerRef containerRef)
        {
            LcProfileRef profileRef = containerRef as LcProfileRef;
            var profileEditObj = new SectionRefEditingObject(vportRt, profileRef.Profile);
            profileEditObj.RefMatrixes = new Matrix3[] { profileRef.Matrix };
            profileEditObj.Target = profileRef;
            profileEditObj.Index = 0;
            return profileEditObj;
        }

        /// <summary>
        /// The EditProfile button is appended after the base groups, so it appears last.
        /// </summary>
        public override List<TabButtonGroup> GetTabButtonGroups()
        {
            List<TabButtonGroup> rbs = base.GetTabButtonGroups();
            rbs.Add(new TabButtonGroup()
            {
                Buttons = new List<TabButton>() {
                   new TabButton (){Name="EditProfile",IsCommand = true, Text="编辑轮廓"}
                }
            });
            return rbs;
        }
    }
}
