// Stand-in for the Unity engine (UnityEngine): the transform hierarchy, its world/local maths and rect transforms.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Vector3 lp;
        Quaternion lr = Quaternion.identity;
        Vector3 ls = Vector3.one;
        internal Transform pt;
        internal readonly List<Transform> children = new List<Transform>();

        public virtual Vector3 localPosition { get => lp; set => lp = value; }
        public Quaternion localRotation { get => lr; set => lr = value.Normalized(); }
        public Vector3 localScale { get => ls; set => ls = value; }
        public Transform parent { get => pt; set => SetParent(value, true); }
        public Transform root => pt is null ? this : pt.root;
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public Vector3 position
        {
            get => pt is null ? localPosition : pt.TransformPoint(localPosition);
            set => localPosition = pt is null ? value : pt.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => pt is null ? lr : pt.rotation * lr;
            set => localRotation = pt is null ? value : Quaternion.Inverse(pt.rotation) * value;
        }
        public Vector3 lossyScale => pt is null ? ls : Vector3.Scale(pt.lossyScale, ls);
        /// <summary>
        /// These are read-only here, while Unity's eulerAngles, forward, right and up can also be
        /// set to rotate the transform.
        /// </summary>
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 localEulerAngles { get => lr.eulerAngles; set => localRotation = Quaternion.Euler(value); }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }
        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 p = localPosition + lr * Vector3.Scale(ls, position);
            return pt is null ? p : pt.TransformPoint(p);
        }
        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 p = pt is null ? position : pt.InverseTransformPoint(position);
            return Vector3.Scale(Quaternion.Inverse(lr) * (p - localPosition), Inverse(ls));
        }
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 TransformVector(Vector3 vector) => TransformPoint(vector) - TransformPoint(Vector3.zero);
        public Vector3 InverseTransformVector(Vector3 vector) => InverseTransformPoint(vector) - InverseTransformPoint(Vector3.zero);
        static Vector3 Inverse(Vector3 s) => new Vector3(s.x == 0 ? 0 : 1 / s.x, s.y == 0 ? 0 : 1 / s.y, s.z == 0 ? 0 : 1 / s.z);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, pt))
                return;
            bool was = gameObject.activeInHierarchy;
            Vector3 wp = position, scale = lossyScale;
            Quaternion wr = rotation;
            Detach();
            pt = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
                localScale = p is null ? scale : Vector3.Scale(scale, Inverse(p.lossyScale));
            }
            Activation(this, was);
        }

        internal void Detach()
        {
            pt?.children.Remove(this);
            pt = null;
        }

        internal void CopyLocal(Transform to)
        {
            to.lp = lp;
            to.lr = lr;
            to.ls = ls;
            if (this is RectTransform r && to is RectTransform t)
                t.CopyRect(r);
        }

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
                if ((t = t.children.FirstOrDefault(c => c.name == part)) is null)
                    return null;
            return t;
        }
        public int GetSiblingIndex() => pt is null ? 0 : pt.children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            if (pt is null)
                return;
            pt.children.Remove(this);
            pt.children.Insert(Mathf.Clamp(index, 0, pt.children.Count), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);

        /// <summary>After an activation change of t's object or parent: wakes what became active, disables what became inactive.</summary>
        internal static void Activation(Transform t, bool was)
        {
            bool now = t.gameObject.activeInHierarchy;
            if (now != was)
                Walk(t, now);
        }

        static void Walk(Transform t, bool active)
        {
            foreach (MonoBehaviour mb in t.gameObject.components.OfType<MonoBehaviour>().ToArray())
            {
                if (active)
                    mb.Wake();
                else
                    mb.Disable();
            }
            foreach (Transform child in t.children.ToArray())
                if (child.gameObject.activeSelf)
                    Walk(child, active);
        }
    }

    public sealed class RectTransform : Transform
    {
        Vector2 min = new Vector2(0.5f, 0.5f), max = new Vector2(0.5f, 0.5f), pv = new Vector2(0.5f, 0.5f), ap, sd = new Vector2(100, 100);

        public Vector2 anchorMin { get => min; set => min = value; }
        public Vector2 anchorMax { get => max; set => max = value; }
        public Vector2 pivot { get => pv; set => pv = value; }
        public Vector2 anchoredPosition { get => ap; set => ap = value; }
        public Vector2 sizeDelta { get => sd; set => sd = value; }

        Rect ParentRect => parent is RectTransform r ? r.rect : new Rect(-Screen.width / 2f, -Screen.height / 2f, Screen.width, Screen.height);
        bool Root => !(parent is RectTransform) && GetComponent<Canvas>() != null;
        Vector2 AnchorReference
        {
            get
            {
                Rect p = ParentRect;
                return p.min + Vector2.Scale(p.size, min + Vector2.Scale(max - min, pv));
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                if (Root)
                    return new Vector3(Screen.width / 2f, Screen.height / 2f, lp.z);
                Vector2 p = AnchorReference + ap;
                return new Vector3(p.x, p.y, lp.z);
            }
            set
            {
                ap = new Vector2(value.x, value.y) - AnchorReference;
                lp.z = value.z;
            }
        }

        public Rect rect
        {
            get
            {
                Vector2 size = Root ? new Vector2(Screen.width, Screen.height) / Mathf.Max(0.0001f, localScale.x) : sd + Vector2.Scale(ParentRect.size, max - min);
                return new Rect(-Vector2.Scale(pv, size), size);
            }
        }

        public Vector2 offsetMin
        {
            get => ap - Vector2.Scale(sd, pv);
            set
            {
                Vector2 d = value - offsetMin;
                sd -= d;
                ap += Vector2.Scale(d, Vector2.one - pv);
            }
        }
        public Vector2 offsetMax
        {
            get => ap + Vector2.Scale(sd, Vector2.one - pv);
            set
            {
                Vector2 d = value - offsetMax;
                sd += d;
                ap += Vector2.Scale(d, pv);
            }
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
        }

        internal void TakeOver(Transform old)
        {
            GameObject go = old.gameObject;
            go.components.Remove(this);
            go.components[0] = this;
            old.CopyLocal(this);
            old.destroyed = true;
            if (old.parent is Transform p)
            {
                p.children[p.children.IndexOf(old)] = this;
                pt = p;
            }
            foreach (Transform child in old.children)
            {
                children.Add(child);
                child.pt = this;
            }
        }

        internal void CopyRect(RectTransform r)
        {
            min = r.min;
            max = r.max;
            pv = r.pv;
            ap = r.ap;
            sd = r.sd;
        }
    }
}
