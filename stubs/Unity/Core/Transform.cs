// Stand-in for UnityEngine.Transform and RectTransform (Unity engine): hierarchy and pose math only (no layout).
using System.Collections;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum Space { World, Self }

    public partial class Transform : Component, IEnumerable
    {
        Vector3 localPos = Vector3.zero;
        Quaternion localRot = Quaternion.identity;
        Vector3 localScl = Vector3.one;
        Transform parentTransform;
        internal readonly List<Transform> ChildList = new List<Transform>();

        public bool hasChanged { get; set; } = true;

        /// <summary>As in Unity, a change of pose or parent marks the transform and all its descendants.</summary>
        void MarkChanged()
        {
            hasChanged = true;
            foreach (var c in ChildList) c.MarkChanged();
        }

        public Vector3 localPosition { get => localPos; set { localPos = value; MarkChanged(); } }
        public Quaternion localRotation { get => localRot; set { localRot = value; MarkChanged(); } }
        public Vector3 localScale { get => localScl; set { localScl = value; MarkChanged(); } }

        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.parentTransform != null) t = t.parentTransform; return t; } }
        public int childCount => ChildList.Count;
        public Transform GetChild(int index) => ChildList[index];
        public IEnumerator GetEnumerator() => ChildList.ToArray().GetEnumerator();

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var m = Matrix4x4.TRS(localPos, localRot, localScl);
                return parentTransform == null ? m : parentTransform.localToWorldMatrix * m;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => parentTransform == null ? localPos : parentTransform.localToWorldMatrix.MultiplyPoint3x4(localPos);
            set => localPosition = parentTransform == null ? value : parentTransform.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => parentTransform == null ? localRot : parentTransform.rotation * localRot;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 lossyScale
        {
            get
            {
                var s = localScl;
                for (var p = parentTransform; p != null; p = p.parentTransform) s = Vector3.Scale(p.localScl, s);
                return s;
            }
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRot.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation) { this.localPosition = localPosition; this.localRotation = localRotation; }
        public void GetPositionAndRotation(out Vector3 position, out Quaternion rotation) { position = this.position; rotation = this.rotation; }

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(float x, float y, float z) => InverseTransformPoint(new Vector3(x, y, z));
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 TransformDirection(float x, float y, float z) => TransformDirection(new Vector3(x, y, z));
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => rotation * Vector3.Scale(lossyScale, v);
        
        public void Translate(Vector3 translation, Space relativeTo = Space.Self)
        {
            position += relativeTo == Space.World ? translation : TransformDirection(translation);
        }
        public void Translate(float x, float y, float z, Space relativeTo = Space.Self) => Translate(new Vector3(x, y, z), relativeTo);
        public void Translate(Vector3 translation, Transform relativeTo) => position += relativeTo != null ? relativeTo.TransformDirection(translation) : translation;

        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
        {
            var q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = localRot * q;
            else rotation = q * rotation;
        }
        public void Rotate(float x, float y, float z, Space relativeTo = Space.Self) => Rotate(new Vector3(x, y, z), relativeTo);
        public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self)
        {
            if (relativeTo == Space.Self) localRotation = localRot * Quaternion.AngleAxis(angle, axis);
            else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }
        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            var q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }

        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
        public void LookAt(Transform target, Vector3 worldUp) => LookAt(target.position, worldUp);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            var dir = worldPosition - position;
            if (dir.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(dir, worldUp);
        }

        // ---- hierarchy ----
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == this || p == parentTransform) return;
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            var before = Player.ActiveStates(gameObject);
            SetParentRaw(p);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                var ps = p != null ? p.lossyScale : Vector3.one;
                localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            Player.ApplyActivationChange(gameObject, before);
        }
        static float Div(float a, float b) => b == 0 ? a : a / b;

        internal void SetParentRaw(Transform p)
        {
            parentTransform?.ChildList.Remove(this);
            parentTransform = p is null || p.destroyed ? null : p;
            parentTransform?.ChildList.Add(this);
            MarkChanged();
        }

        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t.parentTransform) if (t == p) return true;
            return false;
        }

        public int GetSiblingIndex() => parentTransform != null ? parentTransform.ChildList.IndexOf(this) : Player.RootIndex(gameObject);
        public void SetSiblingIndex(int index)
        {
            // A transform without a parent keeps its place, unlike Unity, which reorders root
            // objects in the scene.
            if (parentTransform == null) return;
            var list = parentTransform.ChildList;
            list.Remove(this);
            list.Insert(Mathf.Clamp(index, 0, list.Count), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void DetachChildren() { foreach (var c in ChildList.ToArray()) c.SetParent(null, true); }

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (var part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                t = part == ".." ? t.parentTransform : t.ChildList.Find(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }
        public Transform FindChild(string n) => Find(n);

        internal virtual void CopyFrom(Transform other)
        {
            localPos = other.localPos; localRot = other.localRot; localScl = other.localScl;
            if (other.gameObjectRef == gameObjectRef)
            {
                parentTransform = other.parentTransform;
                if (parentTransform != null) parentTransform.ChildList[parentTransform.ChildList.IndexOf(other)] = this;
                ChildList.AddRange(other.ChildList);
                foreach (var c in ChildList) c.parentTransform = this;
            }
        }

        public Vector3 InverseTransformVector(Vector3 v)
        {
            Vector3 d = Quaternion.Inverse(rotation) * v;
            Vector3 s = lossyScale;
            return new Vector3(d.x / s.x, d.y / s.y, d.z / s.z);
        }
    }

    public partial class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta = new Vector2(100, 100);
        Vector2 anchored;

        /// <summary>
        /// Only x and y of localPosition are set to the anchored value, with no offset for the
        /// anchors, the pivot or the parent's rectangle, unlike Unity, where localPosition follows
        /// from all of them.
        /// </summary>
        public Vector2 anchoredPosition { get => anchored; set { anchored = value; localPosition = new Vector3(value.x, value.y, localPosition.z); } }
        public Vector3 anchoredPosition3D { get => new Vector3(anchored.x, anchored.y, localPosition.z); set { anchored = value; localPosition = value; } }

        static Vector2 Mul(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);

        /// <summary>Size of the rectangle; without a layout pass the parent's size is only known through sizeDelta.</summary>
        public Rect rect
        {
            get
            {
                Vector2 parentSize = parent is RectTransform pr ? new Vector2(pr.rect.width, pr.rect.height) : Vector2.zero;
                Vector2 size = sizeDelta + Mul(anchorMax - anchorMin, parentSize);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        public Vector2 offsetMin
        {
            get => anchored - Mul(sizeDelta, pivot);
            set { var d = value - offsetMin; sizeDelta -= d; anchoredPosition += Mul(d, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchored + Mul(sizeDelta, Vector2.one - pivot);
            set { var d = value - offsetMax; sizeDelta += d; anchoredPosition += Mul(d, pivot); }
        }

        internal override void CopyFrom(Transform other)
        {
            base.CopyFrom(other);
            if (other is RectTransform r)
            {
                anchorMin = r.anchorMin; anchorMax = r.anchorMax; pivot = r.pivot; sizeDelta = r.sizeDelta; anchored = r.anchored;
            }
        }

        public enum Axis { Horizontal = 0, Vertical = 1 }

        /// <summary>Sets sizeDelta so that rect has the given size on that axis (the anchors' share of the parent counts).</summary>
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            float parentSize = 0f;
            if (parent is RectTransform p) parentSize = axis == Axis.Horizontal ? p.rect.width : p.rect.height;
            Vector2 d = sizeDelta;
            if (axis == Axis.Horizontal) d.x = size - parentSize * (anchorMax.x - anchorMin.x);
            else d.y = size - parentSize * (anchorMax.y - anchorMin.y);
            sizeDelta = d;
        }

        /// <summary>Bottom-left, top-left, top-right, bottom-right, as Unity orders them.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.x, r.y, 0));
            fourCornersArray[1] = TransformPoint(new Vector3(r.x, r.y + r.height, 0));
            fourCornersArray[2] = TransformPoint(new Vector3(r.x + r.width, r.y + r.height, 0));
            fourCornersArray[3] = TransformPoint(new Vector3(r.x + r.width, r.y, 0));
        }
    }
}
