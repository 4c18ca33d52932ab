/*
 * Presents two kinds of scene objects through one set of visibility and identity calls, so other
 * code can hide, show and query them without knowing which kind it holds. The abstract base
 * supplies defaults that do nothing, report visible, and return ID 0, an empty fixture string and
 * no GameObject. Each subclass wraps one object and forwards these calls to it.
 */
using UnityEngine;
using Galdatec.RalbeTorNexus;
using IxsaRa.GLoD;

namespace IxsaRa.PVS
{
    public abstract class ModelAdapter
    {
        public virtual void Hide()
        {
        }

        public virtual void UnHide()
        {
        }

        public virtual void SetState(bool state)
        {
        }

        public virtual bool Visible()
        {
            return true;
        }

        public virtual int ObjectId()
        {
            return 0;
        }

        public virtual string FixtureId()
        {
            return "";
        }

        public virtual GameObject GetGameObject()
        {
            return null;
        }
    }

    /// <summary>
    /// Visibility is just the wrapped object's traversal flag: hiding clears it, showing sets it,
    /// and SetState writes the given value directly.
    /// </summary>
    public class NexusAdapter : ModelAdapter
    {
        RalbeTorNexusObject nob;

        public NexusAdapter(RalbeTorNexusObject n)
        {
            nob = n;
        }

        public override void Hide()
        {
            nob.wantsToBeTraversed = false;
        }

        public override void UnHide()
        {
            nob.wantsToBeTraversed = true;
        }

        public override void SetState(bool state)
        {
            nob.wantsToBeTraversed = state;
        }

        public override bool Visible()
        {
            return nob.wantsToBeTraversed;
        }

        public override int ObjectId()
        {
            return nob.objectId;
        }

        public override string FixtureId()
        {
            // Falls back to the GameObject's own name when no stored name is set.
            if (nob.gameObjectName=="") return nob.gameObject.name;
            return nob.gameObjectName;
        }

        public override GameObject GetGameObject()
        {
            return nob.gameObject;
        }
    }

    public class GLoDAdapter : ModelAdapter
    {
        GLoDObject glod;

        public GLoDAdapter(GLoDObject glod)
        {
            this.glod = glod;
        }

        public override void Hide()
        {
            glod.Hide();
        }

        public override void UnHide()
        {
            glod.UnHide();
        }

        /// <summary>
        /// Unlike the other adapter, it acts through Hide and UnHide calls. Hide runs only when the
        /// object currently reports visible, while UnHide is called whenever state is true.
        /// </summary>
        public override void SetState(bool state)
        {
            if (state) glod.UnHide();
            else
            {
                if (Visible()) glod.Hide();
            }
        }

        public override bool Visible()
        {
            return glod.wantsToBeTraversed;
        }

        public override int ObjectId()
        {
            return glod.objectId;
        }

        public override string FixtureId()
        {
            // Same fallback to the GameObject name when the configured ID is empty.
            if (glod.cfg.fixtureId == "") return glod.gameObject.name;
            return glod.cfg.fixtureId;
        }

        public override GameObject GetGameObject()
        {
            return glod.gameObject;
        }
    }
}
