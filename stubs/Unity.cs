// Stands in for the Unity engine (UnityEngine, UnityEngine.UI, TextMeshPro, UnityEngine.SceneManagement and
// UnityEngine.Localization), which is not on these machines: plain objects with Unity's rules for what the
// plug-in and the stand-in game call, and the host's part, the player loop run one frame at a time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Localization;
using UnityEngine.Localization.Components;

namespace UnityEngine
{
    public class Object
    {
        private bool _destroyed;

        public virtual string name { get; set; }

        // As in Unity, a destroyed object compares equal to null and converts to false.
        public static implicit operator bool(Object o) => !(o is null) && !o._destroyed;
        public static bool operator ==(Object a, Object b) => a is null ? !b : b is null ? !a : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object obj)
        {
            // Destruction takes effect at once and calls neither OnDisable nor OnDestroy, unlike
            // Unity, which destroys at the end of the frame after those calls.
            obj._destroyed = true;
            if (!(obj is GameObject go)) return;
            go.transform._destroyed = true;
            foreach (var c in go.Components) c._destroyed = true;
            foreach (Transform child in go.transform) Destroy(child.gameObject);
        }

        // Copies the hierarchy with every component and its fields; references to objects inside the
        // original are pointed at their copies, as Unity does.
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            var map = new Dictionary<Object, Object>();
            var copy = Copy(original, map);
            // Every instance field is copied, private and non-serialized ones too, where Unity
            // copies only serialized fields; worldPositionStays is ignored.
            foreach (var pair in map.Where(p => p.Key is Component && !(p.Key is Transform)))
                for (var t = pair.Key.GetType(); t != typeof(Component); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        f.SetValue(pair.Value, Remap(f.GetValue(pair.Key), map));
            copy.transform.SetParent(parent);
            foreach (var b in copy.GetComponentsInChildren<MonoBehaviour>(true)) Host.Added(b);
            return copy;
        }

        private static GameObject Copy(GameObject original, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(original.name) { activeSelf = original.activeSelf };
            map[original] = copy;
            map[original.transform] = copy.transform;
            foreach (var c in original.Components)
            {
                var n = (Component)Activator.CreateInstance(c.GetType());
                n.gameObject = copy;
                copy.Components.Add(n);
                map[c] = n;
            }
            foreach (Transform child in original.transform) Copy(child.gameObject, map).transform.SetParent(copy.transform);
            return copy;
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o) return map.TryGetValue(o, out var copy) ? copy : o;
            // Structs such as Navigation hold references too.
            if (value == null || !value.GetType().IsValueType || value.GetType().IsPrimitive) return value;
            foreach (var f in value.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                f.SetValue(value, Remap(f.GetValue(value), map));
            return value;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
        }

        public Transform transform { get; }
        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            bool was = activeInHierarchy;
            activeSelf = value;
            // Deactivating calls no OnDisable here, unlike Unity.
            if (!was && activeInHierarchy)
                foreach (var b in GetComponentsInChildren<MonoBehaviour>(false).Where(b => b.enabled)) Host.Call(b, "OnEnable");
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            Components.Add(c);
            if (c is MonoBehaviour b) Host.Added(b);
            return c;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
            => Tree(includeInactive).SelectMany(g => g.Components.OfType<T>()).ToArray();

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.parent)
                if ((includeInactive || t.gameObject.activeInHierarchy) && t.gameObject.GetComponent<T>() is T c) return c;
            return default;
        }

        private IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return Enumerable.Empty<GameObject>();
            return new[] { this }.Concat(transform.Cast<Transform>().SelectMany(t => t.gameObject.Tree(includeInactive)));
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Transform : Component, IEnumerable
    {
        private readonly List<Transform> _children = new List<Transform>();

        public Transform parent { get; private set; }
        public int childCount => _children.Count;

        public void SetParent(Transform p)
        {
            parent?._children.Remove(this);
            parent = p;
            p?._children.Add(this);
        }

        public int GetSiblingIndex() => parent._children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            parent._children.Remove(this);
            parent._children.Insert(Math.Min(index, parent._children.Count), this);
        }

        // True for the transform itself too, as in Unity.
        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t.parent) if (t == p) return true;
            return false;
        }

        public IEnumerator GetEnumerator() => _children.ToList().GetEnumerator();
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled calls neither OnEnable nor OnDisable here, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        // The first step runs at once, the rest one a frame, as in Unity.
        public void StartCoroutine(IEnumerator routine)
        {
            // The coroutine is not tied to this behaviour: it keeps stepping after the object is
            // disabled or destroyed, where Unity stops it, and no Coroutine handle is returned.
            if (routine.MoveNext()) Host.Coroutines.Add(routine);
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    // The host's part: the engine's player loop, one frame at a time.
    public static class Host
    {
        public const float FrameTime = 0.02f;
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();
        internal static readonly List<IEnumerator> Coroutines = new List<IEnumerator>();

        public static int FrameCount { get; private set; }

        // Update on each enabled behaviour of an active object, then a step of each coroutine.
        public static void Frame()
        {
            Time.unscaledTime = ++FrameCount * FrameTime;
            Live.RemoveAll(b => !b);
            foreach (var b in Live.ToList().Where(b => b && b.enabled && b.gameObject.activeInHierarchy)) Call(b, "Update");
            foreach (var c in Coroutines.ToList()) if (!c.MoveNext()) Coroutines.Remove(c);
        }

        public static void Run(float seconds)
        {
            for (int i = (int)Math.Round(seconds / FrameTime); i > 0; i--) Frame();
        }

        internal static void Added(MonoBehaviour b)
        {
            Live.Add(b);
            // Awake runs at once even on an inactive object, where Unity holds it until the object
            // first becomes active, and Start is never called before Update.
            Call(b, "Awake");
            if (b.enabled && b.gameObject.activeInHierarchy) Call(b, "OnEnable");
        }

        internal static void Call(MonoBehaviour b, string method)
            => b.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(b, null);
    }
}

namespace UnityEngine.UI
{
    public class LayoutGroup : MonoBehaviour { }

    public class VerticalLayoutGroup : LayoutGroup { }

    public class Selectable : MonoBehaviour
    {
        public Navigation navigation { get; set; }
    }

    public struct Navigation
    {
        /// <summary>
        /// Unity's Horizontal and Vertical modes are left out here.
        /// </summary>
        public enum Mode { None = 0, Automatic = 3, Explicit = 4 }

        public Mode mode { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
        public Selectable selectOnLeft { get; set; }
        public Selectable selectOnRight { get; set; }
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.MonoBehaviour
    {
        public string text { get; set; }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene { }
}

namespace UnityEngine.Localization
{
    public struct LocaleIdentifier
    {
        public LocaleIdentifier(string code) => Code = code;
        public string Code { get; }
    }

    public class Locale : Object
    {
        public LocaleIdentifier Identifier { get; private set; }
        public static Locale CreateLocale(string code) => new Locale { Identifier = new LocaleIdentifier(code) };
    }
}

namespace UnityEngine.Localization.Settings
{
    public static class LocalizationSettings
    {
        private static Locale _selected = Locale.CreateLocale("en");

        public static event Action<Locale> SelectedLocaleChanged;

        // A new locale is announced, then each enabled string event on an active object writes its text anew.
        public static Locale SelectedLocale
        {
            get => _selected;
            set
            {
                _selected = value;
                SelectedLocaleChanged?.Invoke(value);
                foreach (var e in Host.Live.OfType<LocalizeStringEvent>().Where(e => e && e.enabled && e.gameObject.activeInHierarchy).ToList())
                    e.RefreshString();
            }
        }
    }
}

namespace UnityEngine.Localization.Components
{
    // Writes its entry of the string table, in the selected language, into the label on its object.
    public class LocalizeStringEvent : MonoBehaviour
    {
        // Locale code, then entry, then text; the game fills it.
        public static readonly Dictionary<string, Dictionary<string, string>> Tables = new Dictionary<string, Dictionary<string, string>>();

        public string Entry;

        private void OnEnable() => RefreshString();

        public void RefreshString()
        {
            // The text is written straight into the label from the static Tables; the package's
            // LocalizeStringEvent instead passes the looked-up string to its update event for
            // listeners to set.
            if (Tables.TryGetValue(Settings.LocalizationSettings.SelectedLocale.Identifier.Code, out var table) && table.TryGetValue(Entry, out var text))
                GetComponent<TMPro.TextMeshProUGUI>().text = text;
        }
    }
}
