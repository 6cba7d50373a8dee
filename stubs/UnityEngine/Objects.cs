// Stand-in for Unity's object model: Object, GameObject, Component, Transform, Behaviour, MonoBehaviour.
// Objects live in plain memory; the frame loop (Engine) drives the MonoBehaviour life cycle.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Keeps a static list of live GameObjects, each owning its components, and drives the
    /// MonoBehaviour life cycle from it. Adding a behaviour to an active object runs Awake and then
    /// OnEnable, and activation changes spread down the transform tree. Start runs through
    /// EnsureStarted before the first update, and coroutines and Invoke calls are stepped by
    /// Engine. Destroy defers through Engine, while DestroyImmediate marks a whole subtree
    /// destroyed at once, so a destroyed object then compares equal to null. Instantiate rebuilds a
    /// hierarchy inactive, copies fields with references remapped to the copy's own objects, and
    /// then wakes it.
    /// </summary>
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }

    public partial class Object
    {
        private static int _nextId = 1;
        private readonly int _id = _nextId++;
        private string _name = "";
        internal bool Destroyed;

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;
        public override int GetHashCode() => _id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && Destroyed;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.Destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            if (t > 0f) Engine.Later(t, () => DestroyImmediate(obj));
            else Engine.EndOfFrame(() => DestroyImmediate(obj));
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// allowDestroyingAssets is ignored here, so any asset is destroyed, whereas Unity refuses
        /// to destroy an asset unless the flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsNull(obj)) return;
            obj.OnDestroyObject();
        }
        internal virtual void OnDestroyObject() { Destroyed = true; }
        /// <summary>Marks the object's root as kept over scene loads (out of the scene's root objects).</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            // Unity acts only on a root object or a component on one and warns otherwise; here a
            // call on a child marks that child's root instead.
            Transform t = target is GameObject go ? go.transform : target is Component c ? c.transform : null;
            if (t != null) t.root.gameObject.KeptOverLoads = true;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            T copy = Instantiate(original);
            Transform t = copy is GameObject go ? go.transform : copy is Component c ? c.transform : null;
            if (t != null) t.SetParent(parent, worldPositionStays);
            return copy;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = Instantiate(original);
            Transform t = copy is GameObject go ? go.transform : copy is Component c ? c.transform : null;
            if (t != null) t.SetPositionAndRotation(position, rotation);
            return copy;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            T copy = Instantiate(original, position, rotation);
            Transform t = copy is GameObject go ? go.transform : copy is Component c ? c.transform : null;
            if (t != null) t.SetParent(parent, true);
            return copy;
        }
        public static Object Instantiate(Object original)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return GameObject.Clone(go, null);
            if (original is Component c) return GameObject.Clone(c.gameObject, null).GetComponent(c.GetType());
            Object copy = original.CloneAsset();
            copy.name = original.name + "(Clone)";
            return copy;
        }
        /// <summary>Assets (materials, meshes…) are copied field by field.</summary>
        protected internal virtual Object CloneAsset() { Object o = (Object)MemberwiseClone(); o.Destroyed = false; return o; }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>(false).FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType<T>(includeInactive).FirstOrDefault();
        public static T FindAnyObjectByType<T>() where T : Object => FindObjectOfType<T>();
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType(typeof(T), includeInactive).Cast<T>().ToArray();
        /// <summary>
        /// sortMode is ignored here and in the overload below, so results come in the order of All,
        /// not sorted by instance ID as Unity sorts them for InstanceID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>(inactive == FindObjectsInactive.Include);
        public static Object FindObjectOfType(Type type) => FindObjectsOfType(type, false).FirstOrDefault();
        public static Object[] FindObjectsOfType(Type type) => FindObjectsOfType(type, false);
        public static Object[] FindObjectsOfType(Type type, bool includeInactive)
        {
            var found = new List<Object>();
            foreach (GameObject go in GameObject.All.ToArray())
            {
                if (go.Destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (type.IsInstanceOfType(go)) { found.Add(go); continue; }
                foreach (Component c in go.Components)
                    if (!c.Destroyed && type.IsInstanceOfType(c) && (includeInactive || !(c is Behaviour b) || b.enabled)) found.Add(c);
            }
            foreach (Object asset in Resources.Loaded) if (!asset.Destroyed && type.IsInstanceOfType(asset)) found.Add(asset);
            return found.ToArray();
        }
    }

    public sealed partial class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        private bool _activeSelf = true;
        internal bool KeptOverLoads;

        /// <summary>A prefab asset: active, yet out of the scene (no query finds it), its scripts never woken.</summary>
        internal static GameObject NewAsset(string name, Type component)
        {
            var go = new GameObject(name);
            go._activeSelf = false;
            All.Remove(go);
            if (component != null && component != typeof(Transform)) go.AddComponent(component);
            go._activeSelf = true;
            return go;
        }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            All.Add(this);
            transform = (Transform)AddComponent(typeof(Transform));
            foreach (Type type in components) AddComponent(type);
        }

        public Transform transform { get; private set; }
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is accepted here, whereas Unity rejects a layer outside 0 to 31 with an error.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag here, whereas Unity throws when a tag that is not
        /// defined in the project is set.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool isStatic { get; set; }
        /// <summary>
        /// This always gives the active scene, unlike Unity, which gives the scene the object
        /// belongs to.
        /// </summary>
        public SceneManagement.Scene scene => SceneManagement.SceneManager.GetActiveScene();
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !Destroyed && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool wasActive = activeInHierarchy;
            _activeSelf = value;
            bool nowActive = activeInHierarchy;
            if (wasActive != nowActive) PropagateActive(nowActive);
        }

        internal void PropagateActive(bool active)
        {
            foreach (Component c in Components.ToArray()) if (c is MonoBehaviour mb) mb.HierarchyActiveChanged(active);
            foreach (Transform child in transform.Children.ToArray())
                if (child.gameObject._activeSelf) child.gameObject.PropagateActive(active);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform) && transform != null) return transform;
            if (componentType.IsAbstract) throw new ArgumentException("Cannot add an abstract component " + componentType);
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.Attach(this);
            Components.Add(c);
            c.OnAttached();
            if (c is MonoBehaviour mb) mb.Added();
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => Components.FirstOrDefault(c => !c.Destroyed && type.IsInstanceOfType(c));
        public Component GetComponent(string type) => Components.FirstOrDefault(c => !c.Destroyed && c.GetType().Name == type);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null && !(component is Object o && o == null); }
        public bool TryGetComponent(Type type, out Component component) { component = GetComponent(type); return component != null; }
        public T[] GetComponents<T>() => Components.Where(c => !c.Destroyed && c is T).Cast<T>().ToArray();
        public Component[] GetComponents(Type type) => Components.Where(c => !c.Destroyed && type.IsInstanceOfType(c)).ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public Component GetComponentInChildren(Type type) => GetComponentsInChildren(type, false).FirstOrDefault();
        public Component GetComponentInChildren(Type type, bool includeInactive) => GetComponentsInChildren(type, includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public Component[] GetComponentsInChildren(Type type) => GetComponentsInChildren(type, false);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            var found = new List<Component>();
            Collect(this, type, includeInactive, found);
            return found.ToArray();
        }
        private static void Collect(GameObject go, Type type, bool includeInactive, List<Component> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.GetComponents(type));
            foreach (Transform child in go.transform.Children.ToArray()) Collect(child.gameObject, type, includeInactive, found);
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);
        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                Component c = t.gameObject.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var found = new List<T>();
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) found.AddRange(t.gameObject.GetComponents<T>());
            return found.ToArray();
        }

        public void SendMessage(string methodName) => SendMessage(methodName, null);
        /// <summary>
        /// A method name that no behaviour implements is silently ignored here, whereas Unity by
        /// default logs an error when a message has no receiver.
        /// </summary>
        public void SendMessage(string methodName, object value)
        {
            foreach (Component c in Components.ToArray())
                if (c is MonoBehaviour mb) mb.CallMessage(methodName, value);
        }
        public void BroadcastMessage(string methodName, object value = null)
        {
            SendMessage(methodName, value);
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.BroadcastMessage(methodName, value);
        }

        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (name.Contains("/"))
            {
                string[] parts = name.TrimStart('/').Split('/');
                foreach (GameObject root in All.Where(g => !g.Destroyed && g.activeInHierarchy && g.transform.parent == null && g.name == parts[0]))
                {
                    Transform t = parts.Length == 1 ? root.transform : root.transform.Find(string.Join("/", parts.Skip(1)));
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                return null;
            }
            return All.FirstOrDefault(g => !g.Destroyed && g.activeInHierarchy && g.name == name);
        }
        public static GameObject FindWithTag(string tag) => All.FirstOrDefault(g => !g.Destroyed && g.activeInHierarchy && g.tag == tag);
        public static GameObject FindGameObjectWithTag(string tag) => FindWithTag(tag);
        public static GameObject[] FindGameObjectsWithTag(string tag) => All.Where(g => !g.Destroyed && g.activeInHierarchy && g.tag == tag).ToArray();

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // The primitive's mesh has its bounds (Unity's sizes) and no vertices.
            Vector3 size = type == PrimitiveType.Plane ? new Vector3(10f, 0f, 10f) : type == PrimitiveType.Quad ? new Vector3(1f, 1f, 0f)
                : type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder ? new Vector3(1f, 2f, 1f) : Vector3.one;
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString(), bounds = new Bounds(Vector3.zero, size) };
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Plane:
                case PrimitiveType.Quad: go.AddComponent<MeshCollider>(); break;
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }

        internal override void OnDestroyObject()
        {
            if (Destroyed) return;
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.OnDestroyObject();
            bool wasActive = activeInHierarchy;
            foreach (Component c in Components.ToArray()) if (c is MonoBehaviour mb) mb.Removed(wasActive);
            foreach (Component c in Components) c.Destroyed = true;
            if (transform.parent != null) transform.parent.Children.Remove(transform);
            Destroyed = true;
            All.Remove(this);
        }

        internal static GameObject Clone(GameObject original, Transform parent)
        {
            // The copy is built inactive so that Awake runs once all its fields are copied.
            var copy = new GameObject(parent == null ? original.name + "(Clone)" : original.name);
            copy._activeSelf = false;
            copy.layer = original.layer;
            copy.tag = original.tag;
            if (parent != null) copy.transform.SetParent(parent, false);
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localRotation = original.transform.localRotation;
            copy.transform.localScale = original.transform.localScale;
            if (original.transform is RectTransform rect) copy.AddComponent<RectTransform>().CopyRect(rect);
            var map = new Dictionary<object, object> { [original] = copy, [original.transform] = copy.transform };
            var pairs = new List<KeyValuePair<Component, Component>>();
            foreach (Component c in original.Components)
            {
                if (c is Transform || c.Destroyed) continue;
                var added = (Component)Activator.CreateInstance(c.GetType(), true);
                added.Attach(copy);
                copy.Components.Add(added);
                map[c] = added;
                pairs.Add(new KeyValuePair<Component, Component>(c, added));
            }
            foreach (Transform child in original.transform.Children.ToArray())
            {
                GameObject childCopy = Clone(child.gameObject, copy.transform);
                childCopy._activeSelf = child.gameObject._activeSelf;
                map[child.gameObject] = childCopy;
                map[child] = childCopy.transform;
            }
            foreach (var pair in pairs) CopyFields(pair.Key, pair.Value, map);
            foreach (var pair in pairs) pair.Value.OnCloned();
            foreach (var pair in pairs) if (pair.Value is MonoBehaviour mb) mb.Added(suppress: true);
            if (parent == null) copy.SetActive(original._activeSelf);
            return copy;
        }

        private static void CopyFields(Component from, Component to, Dictionary<object, object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = f.GetValue(from);
                    if (value != null && map.TryGetValue(value, out object mapped)) value = mapped;
                    f.SetValue(to, value);
                }
        }
    }

    public partial class Component : Object
    {
        private GameObject _gameObject;
        internal void Attach(GameObject go) { _gameObject = go; }
        /// <summary>Called once the component is on its object (colliders fit the mesh there).</summary>
        internal virtual void OnAttached() { }
        /// <summary>Called on a copy made by Instantiate once its fields are copied: it takes its own collections.</summary>
        internal virtual void OnCloned() { }
        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;
        public override string name { get => _gameObject != null ? _gameObject.name : base.name; set { if (_gameObject != null) _gameObject.name = value; else base.name = value; } }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public bool CompareTag(string t) => gameObject.tag == t;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public Component[] GetComponents(Type type) => gameObject.GetComponents(type);
        public void GetComponents<T>(List<T> results) => gameObject.GetComponents(results);
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type) => gameObject.GetComponentInChildren(type);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => gameObject.GetComponentsInChildren(includeInactive, results);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => gameObject.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type type) => gameObject.GetComponentInParent(type);
        public T[] GetComponentsInParent<T>() => gameObject.GetComponentsInParent<T>();
        public T[] GetComponentsInParent<T>(bool includeInactive) => gameObject.GetComponentsInParent<T>(includeInactive);
        public void SendMessage(string methodName, object value = null) => gameObject.SendMessage(methodName, value);
        internal override void OnDestroyObject()
        {
            if (Destroyed) return;
            if (this is Transform) { gameObject.OnDestroyObject(); return; }
            if (this is MonoBehaviour mb) mb.Removed(gameObject.activeInHierarchy);
            Destroyed = true;
            gameObject?.Components.Remove(this);
        }
    }

    public partial class Behaviour : Component
    {
        private bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour mb) mb.EnabledChanged(value);
            }
        }
        public bool isActiveAndEnabled => !Destroyed && _enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public sealed partial class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal MonoBehaviour Owner;
        internal object Waiting;
        internal bool Done;
    }

    public partial class YieldInstruction { }

    public partial class MonoBehaviour : Behaviour
    {
        private bool _awoken, _started;
        private readonly List<Coroutine> _coroutines = new List<Coroutine>();
        private readonly List<KeyValuePair<string, float[]>> _invokes = new List<KeyValuePair<string, float[]>>();
        public bool useGUILayout { get; set; } = true;

        internal bool Started => _started;

        internal void Added(bool suppress = false)
        {
            if (suppress) return;
            if (gameObject.activeInHierarchy) Wake();
        }

        private void Wake()
        {
            if (!_awoken)
            {
                _awoken = true;
                Engine.Register(this);
                CallMessage("Awake", null);
                if (Destroyed) return;
            }
            if (enabled && gameObject.activeInHierarchy) CallMessage("OnEnable", null);
        }

        internal void HierarchyActiveChanged(bool active)
        {
            if (active) Wake();
            else if (_awoken && enabled) { CallMessage("OnDisable", null); StopAllCoroutines(); }
        }

        internal void EnabledChanged(bool value)
        {
            if (!_awoken || !gameObject.activeInHierarchy) return;
            CallMessage(value ? "OnEnable" : "OnDisable", null);
        }

        internal void Removed(bool wasActive)
        {
            if (_awoken)
            {
                if (wasActive && enabled) CallMessage("OnDisable", null);
                CallMessage("OnDestroy", null);
            }
            _coroutines.Clear();
            Engine.Unregister(this);
        }

        /// <summary>Runs Start once before the first update of an enabled, active behaviour.</summary>
        internal void EnsureStarted()
        {
            if (_started || !isActiveAndEnabled) return;
            _started = true;
            if (CallMessage("Start", null) is IEnumerator routine) StartCoroutine(routine);
        }

        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo FindMessage(Type type, string name)
        {
            if (Messages.TryGetValue((type, name), out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == name && m.GetParameters().Length <= 1 && !m.IsGenericMethod);
                if (found != null) break;
            }
            Messages[(type, name)] = found;
            return found;
        }

        internal object CallMessage(string name, object arg)
        {
            MethodInfo m = FindMessage(GetType(), name);
            if (m == null) return null;
            try
            {
                return m.Invoke(this, m.GetParameters().Length == 0 ? null : new[] { arg });
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
        }

        /// <summary>
        /// This starts and steps the coroutine even on an inactive object, whereas Unity refuses to
        /// start a coroutine there and logs an error.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            var co = new Coroutine { Owner = this };
            co.Stack.Push(routine);
            _coroutines.Add(co);
            Engine.StepCoroutine(co);
            return co;
        }
        public Coroutine StartCoroutine(string methodName) => StartCoroutine((IEnumerator)CallMessage(methodName, null));
        public void StopCoroutine(Coroutine routine) { if (routine != null) { routine.Done = true; _coroutines.Remove(routine); } }
        public void StopCoroutine(IEnumerator routine)
        {
            foreach (Coroutine co in _coroutines.Where(c => c.Stack.Contains(routine)).ToList()) StopCoroutine(co);
        }
        public void StopAllCoroutines() { foreach (Coroutine co in _coroutines) co.Done = true; _coroutines.Clear(); }
        internal List<Coroutine> Coroutines => _coroutines;

        public void Invoke(string methodName, float time) => _invokes.Add(new KeyValuePair<string, float[]>(methodName, new[] { Time.time + time, -1f }));
        public void InvokeRepeating(string methodName, float time, float repeatRate) => _invokes.Add(new KeyValuePair<string, float[]>(methodName, new[] { Time.time + time, repeatRate }));
        public void CancelInvoke() => _invokes.Clear();
        public void CancelInvoke(string methodName) => _invokes.RemoveAll(i => i.Key == methodName);
        public bool IsInvoking(string methodName) => _invokes.Any(i => i.Key == methodName);
        public bool IsInvoking() => _invokes.Count > 0;
        internal void RunInvokes()
        {
            foreach (var entry in _invokes.ToArray())
            {
                if (Time.time < entry.Value[0]) continue;
                if (entry.Value[1] < 0f) _invokes.Remove(entry);
                else entry.Value[0] += Mathf.Max(entry.Value[1], 0.0001f);
                CallMessage(entry.Key, null);
            }
        }

        public static void print(object message) => Debug.Log(message);
    }

    public partial class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root { get { Transform t = this; while (t._parent != null) t = t._parent; return t; } }
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];
        public IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();
        public bool hasChanged { get; set; }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == this) return;
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            bool wasActive = gameObject.activeInHierarchy;
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                _localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            bool nowActive = gameObject.activeInHierarchy;
            if (wasActive != nowActive) gameObject.PropagateActive(nowActive);
        }
        private static float Div(float a, float b) => b == 0f ? 0f : a / b;
        public void DetachChildren() { foreach (Transform c in Children.ToArray()) c.SetParent(null, true); }
        /// <summary>
        /// A root transform always reports 0 here, and SetSiblingIndex does nothing for it, whereas
        /// Unity orders root objects within their scene.
        /// </summary>
        public int GetSiblingIndex() => _parent != null ? _parent.Children.IndexOf(this) : 0;
        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            _parent.Children.Remove(this);
            _parent.Children.Insert(Mathf.Clamp(index, 0, _parent.Children.Count), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public bool IsChildOf(Transform p) { for (Transform t = this; t != null; t = t._parent) if (t == p) return true; return false; }
        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                current = current.Children.FirstOrDefault(c => c.name == part);
                if (current == null) return null;
            }
            return current;
        }
        public Transform FindChild(string n) => Find(n);

        public Vector3 localPosition { get => _localPosition; set { _localPosition = value; hasChanged = true; } }
        public Quaternion localRotation { get => _localRotation; set { _localRotation = Quaternion.Normalize(value); hasChanged = true; } }
        public Vector3 localScale { get => _localScale; set { _localScale = value; hasChanged = true; } }
        public Vector3 localEulerAngles { get => _localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => _parent == null ? _localPosition : _parent.TransformPoint(_localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void SetLocalPositionAndRotation(Vector3 p, Quaternion r) { localPosition = p; localRotation = r; }
        public void GetPositionAndRotation(out Vector3 p, out Quaternion r) { p = position; r = rotation; }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = _localPosition + _localRotation * Vector3.Scale(_localScale, p);
            return _parent == null ? local : _parent.TransformPoint(local);
        }
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = _parent == null ? p : _parent.InverseTransformPoint(p);
            Vector3 v = Quaternion.Inverse(_localRotation) * (local - _localPosition);
            return new Vector3(Div(v.x, _localScale.x), Div(v.y, _localScale.y), Div(v.z, _localScale.z));
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 TransformDirection(float x, float y, float z) => TransformDirection(new Vector3(x, y, z));
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v)
        {
            Vector3 local = _localRotation * Vector3.Scale(_localScale, v);
            return _parent == null ? local : _parent.TransformVector(local);
        }
        public Vector3 InverseTransformVector(Vector3 v)
        {
            Vector3 local = _parent == null ? v : _parent.InverseTransformVector(v);
            Vector3 r = Quaternion.Inverse(_localRotation) * local;
            return new Vector3(Div(r.x, _localScale.x), Div(r.y, _localScale.y), Div(r.z, _localScale.z));
        }

        public void Translate(Vector3 translation) => Translate(translation, Space.Self);
        public void Translate(Vector3 translation, Space relativeTo) => position += relativeTo == Space.World ? translation : TransformDirection(translation);
        public void Translate(float x, float y, float z) => Translate(new Vector3(x, y, z));
        public void Rotate(Vector3 eulers) => Rotate(eulers, Space.Self);
        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            Quaternion q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = _localRotation * q;
            else rotation = q * rotation;
        }
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));
        public void Rotate(float x, float y, float z, Space relativeTo) => Rotate(new Vector3(x, y, z), relativeTo);
        public void Rotate(Vector3 axis, float angle) => Rotate(axis, angle, Space.Self);
        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            Quaternion q = Quaternion.AngleAxis(angle, relativeTo == Space.Self ? TransformDirection(axis) : axis);
            rotation = q * rotation;
        }
        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            Quaternion q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }
        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
        public void LookAt(Transform target, Vector3 worldUp) => LookAt(target.position, worldUp);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 d = worldPosition - position;
            if (d.sqrMagnitude > 0f) rotation = Quaternion.LookRotation(d, worldUp);
        }

        /// <summary>
        /// This is built from world position, rotation and lossyScale. Under a rotated,
        /// non-uniformly scaled parent it therefore loses the skew that Unity's matrix keeps, and
        /// it can disagree with TransformPoint, which composes each level.
        /// </summary>
        public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(position, rotation, lossyScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
    }

    public enum Space { World, Self }
}

namespace UnityEngine
{
    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        /// <summary>
        /// This only constructs the object, whereas Unity's CreateInstance also calls Awake and
        /// OnEnable on the new instance.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }
}
