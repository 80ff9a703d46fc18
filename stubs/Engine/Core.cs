// Stand-in for the engine's object model (UnityEngine): objects that compare equal to null once
// destroyed, game objects with components and a transform hierarchy, cloning by Instantiate, and
// a frame loop (Engine.Step) that runs each live behaviour's Awake/Start/Update/LateUpdate/OnGUI.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	[Flags] public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }

	public class Object
	{
		internal bool destroyed;
		public string name { get; set; } = "";
		public HideFlags hideFlags { get; set; }
		public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
		public static bool operator ==(Object a, Object b)
		{
			bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
			return an || bn ? an == bn : ReferenceEquals(a, b);
		}
		public static bool operator !=(Object a, Object b) => !(a == b);
		public override bool Equals(object o) => ReferenceEquals(this, o);
		public override int GetHashCode() => base.GetHashCode();
		public override string ToString() => name;

		/// <summary>Game objects and components go at the end of the frame; assets at once.</summary>
		public static void Destroy(Object o)
		{
			if (!o) return;
			if (o is GameObject || o is Component) Engine.pending.Add(o); else o.destroyed = true;
		}
		public static void DestroyImmediate(Object o)
		{
			if (!o) return;
			if (o is GameObject g) g.Kill(); else if (o is Component c) c.gameObject.Remove(c); else o.destroyed = true;
		}
		public static void DontDestroyOnLoad(Object o) { GameObject g = o as GameObject ?? (o as Component)?.gameObject; if (g) g.kept = true; }

		public static T Instantiate<T>(T original) where T : Object => (T)(Object)Clone(Go(original), null, false, null);
		public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)(Object)Clone(Go(original), parent, worldPositionStays, null);
		public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)(Object)Clone(Go(original), null, false, (position, rotation));
		/// <summary>
		/// This stub accepts only game objects and throws for anything else, while Unity can also
		/// instantiate a component, cloning its whole game object and returning the copy of that
		/// component.
		/// </summary>
		static GameObject Go(Object o) => o as GameObject ?? throw new ArgumentException("The object you want to instantiate is null or not a GameObject.");

		static GameObject Clone(GameObject original, Transform parent, bool worldStays, (Vector3, Quaternion)? place)
		{
			var map = new Dictionary<object, object>();
			GameObject copy = CloneTree(original, map);
			copy.name = original.name + "(Clone)";
			if (parent) copy.transform.SetParent(parent, worldStays);
			if (place.HasValue) { copy.transform.position = place.Value.Item1; copy.transform.rotation = place.Value.Item2; }
			foreach (object c in map.Values) if (c is Component component && !(c is Transform)) Remap(component, map, 0);
			copy.WakeTree();
			return copy;
		}
		static GameObject CloneTree(GameObject source, Dictionary<object, object> map)
		{
			var go = new GameObject(source.name) { layer = source.layer };
			go.activeSelf = source.activeSelf;
			map[source] = go; map[source.transform] = go.transform;
			go.transform.localPosition = source.transform.localPosition;
			go.transform.localRotation = source.transform.localRotation;
			go.transform.localScale = source.transform.localScale;
			foreach (Component c in source.components)
			{
				if (c is Transform) continue;
				// MemberwiseClone copies every field, private and non-serialized ones too, whereas
				// Unity's Instantiate carries over only serialized fields and sets up the rest as
				// a new instance would.
				var copy = (Component)c.MemberwiseClone();
				copy.Reset(go);
				go.components.Add(copy);
				map[c] = copy;
			}
			foreach (Transform child in source.transform.children.ToArray())
				CloneTree(child.gameObject, map).transform.SetParent(go.transform, false);
			return go;
		}
		/// <summary>References into the cloned hierarchy point at the copies; serializable plain
		/// objects are copied rather than shared, as the engine's serializer does.</summary>
		static void Remap(object target, Dictionary<object, object> map, int depth)
		{
			for (Type t = target.GetType(); t != null && t != typeof(Component) && t != typeof(object); t = t.BaseType)
				foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (f.IsInitOnly || f.FieldType.IsValueType) continue;
					object v = f.GetValue(target);
					if (v == null) continue;
					if (map.TryGetValue(v, out object m)) f.SetValue(target, m);
					else if (depth < 3 && !(v is Object) && !(v is Delegate) && !(v is string) && v.GetType().IsSerializable && !(v is Array) && !(v is IEnumerable))
					{
						object copy = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(v, null);
						Remap(copy, map, depth + 1);
						f.SetValue(target, copy);
					}
				}
		}
		internal new object MemberwiseClone() => base.MemberwiseClone();
	}

	public class GameObject : Object
	{
		internal readonly List<Component> components = new List<Component>();
		public Transform transform { get; }
		public int layer { get; set; }
		internal bool kept;
		public bool activeSelf { get; internal set; } = true;
		public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
		public GameObject gameObject => this;

		public GameObject(string name = "GameObject")
		{
			this.name = name;
			transform = new Transform();
			transform.Reset(this);
			components.Add(transform);
			Engine.objects.Add(this);
		}
		public void SetActive(bool value)
		{
			activeSelf = value;
			// No OnEnable or OnDisable is called in this stub, neither on activation nor on
			// toggling enabled; Unity calls both.
			if (activeInHierarchy) WakeTree();
		}
		internal void WakeTree()
		{
			if (!activeInHierarchy) return;
			foreach (Component c in components.ToArray()) if (c is MonoBehaviour b && !b.awake && c) { b.awake = true; Engine.Call(b, "Awake"); }
			foreach (Transform child in transform.children.ToArray()) child.gameObject.WakeTree();
		}
		public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
		public Component AddComponent(Type type)
		{
			var c = (Component)Activator.CreateInstance(type, true);
			c.Reset(this);
			components.Add(c);
			c.OnAdded();
			if (activeInHierarchy && c is MonoBehaviour b) { b.awake = true; Engine.Call(b, "Awake"); }
			return c;
		}
		internal void Remove(Component c) { if (c is MonoBehaviour b && b.awake) Engine.Call(b, "OnDestroy"); components.Remove(c); c.destroyed = true; }
		internal void Kill()
		{
			if (destroyed) return;
			foreach (Transform child in transform.children.ToArray()) child.gameObject.Kill();
			foreach (Component c in components.ToArray()) if (c is MonoBehaviour b && b.awake && b) Engine.Call(b, "OnDestroy");
			foreach (Component c in components) c.destroyed = true;
			transform.SetParent(null, true);
			destroyed = true;
			Engine.objects.Remove(this);
		}
		public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
		public T[] GetComponents<T>() => components.OfType<T>().ToArray();
		public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
		public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
	}

	public class Component : Object
	{
		GameObject owner;
		public GameObject gameObject => owner;
		public Transform transform => owner.transform;
		internal virtual void Reset(GameObject go) { owner = go; destroyed = false; }
		internal virtual void OnAdded() { }
		public T GetComponent<T>() => owner.GetComponent<T>();
		public T GetComponentInParent<T>()
		{
			// Inactive parents are searched too, while Unity's GetComponentInParent by default
			// returns components on active game objects only.
			for (Transform t = transform; !(t is null); t = t.parent) { T c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
			return default;
		}
		public T[] GetComponentsInChildren<T>(bool includeInactive = false)
		{
			var list = new List<T>();
			void Walk(Transform t) { if (!includeInactive && !t.gameObject.activeInHierarchy) return; list.AddRange(t.gameObject.components.OfType<T>()); foreach (Transform c in t.children) Walk(c); }
			Walk(transform);
			return list.ToArray();
		}
		/// <summary>
		/// Always "Untagged" here and cannot be set; in Unity it gives the game object's tag.
		/// </summary>
		public string tag => "Untagged";
		public new string name { get => owner.name; set => owner.name = value; }
	}

	public class Behaviour : Component
	{
		public bool enabled { get; set; } = true;
		internal override void Reset(GameObject go) { base.Reset(go); }
	}

	public class MonoBehaviour : Behaviour
	{
		internal bool awake, started;
		internal override void Reset(GameObject go) { base.Reset(go); awake = started = false; }
	}

	public class Transform : Component, IEnumerable
	{
		internal List<Transform> children = new List<Transform>();
		Transform parentT;
		public Vector3 localPosition { get; set; }
		public Quaternion localRotation { get; set; } = Quaternion.identity;
		public Vector3 localScale { get; set; } = Vector3.one;
		internal override void Reset(GameObject go) { base.Reset(go); children = new List<Transform>(); parentT = null; }
		public Transform parent { get => parentT; set => SetParent(value, true); }
		public int childCount => children.Count;
		public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
		public void SetParent(Transform p) => SetParent(p, true);
		public void SetParent(Transform p, bool worldPositionStays)
		{
			Vector3 pos = position; Quaternion rot = rotation;
			parentT?.children.Remove(this);
			parentT = p is null || p.destroyed ? null : p;
			parentT?.children.Add(this);
			if (worldPositionStays) { position = pos; rotation = rot; }
			// Moving an object to the root here never wakes it, even when it thereby becomes
			// active in the hierarchy, where Unity would run its Awake.
			if (parentT) gameObject.WakeTree();
		}
		public Vector3 lossyScale => parentT is null ? localScale : Vector3.Scale(parentT.lossyScale, localScale);
		public Vector3 position
		{
			get => parentT is null ? localPosition : parentT.TransformPoint(localPosition);
			set => localPosition = parentT is null ? value : parentT.InverseTransformPoint(value);
		}
		public Quaternion rotation
		{
			get => parentT is null ? localRotation : parentT.rotation * localRotation;
			set => localRotation = parentT is null ? value : Quaternion.Inverse(parentT.rotation) * value;
		}
		public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
		public Vector3 forward => rotation * Vector3.forward;
		public Vector3 right => rotation * Vector3.right;
		public Vector3 up => rotation * Vector3.up;
		public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
		public Vector3 InverseTransformPoint(Vector3 p)
		{
			Vector3 s = lossyScale, l = Quaternion.Inverse(rotation) * (p - position);
			return new Vector3(s.x != 0 ? l.x / s.x : 0, s.y != 0 ? l.y / s.y : 0, s.z != 0 ? l.z / s.z : 0);
		}
		public Vector3 TransformDirection(Vector3 d) => rotation * d;
		public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
	}

	public class RectTransform : Transform
	{
		public Vector2 anchoredPosition { get; set; }
		public Rect rect { get; set; }
	}

	public static class Time
	{
		public static float time { get; internal set; }
		public static float unscaledTime => time;
		public static float deltaTime { get; internal set; } = .02f;
		public static float fixedDeltaTime => .02f;
		public static int frameCount { get; internal set; }
	}

	/// <summary>
	/// The frame loop that the engine runs itself; the example and the tests drive it.
	/// </summary>
	public static class Engine
	{
		internal static readonly List<GameObject> objects = new List<GameObject>();
		internal static readonly List<Object> pending = new List<Object>();
		static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
		/// <summary>Exceptions thrown from behaviours, which the engine logs and goes on past.</summary>
		public static readonly List<Exception> Errors = new List<Exception>();
		/// <summary>Every live game object.</summary>
		public static IReadOnlyList<GameObject> Objects => objects;

		internal static void Call(MonoBehaviour b, string message)
		{
			Type type = b.GetType();
			if (!methods.TryGetValue((type, message), out MethodInfo m))
			{
				for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
					m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
				methods[(type, message)] = m;
			}
			if (m == null) return;
			try { m.Invoke(b, null); }
			catch (TargetInvocationException e) { Errors.Add(e.InnerException); Console.Error.WriteLine(e.InnerException); }
		}

		/// <summary>Advances time by dt and runs one frame.</summary>
		public static void Step(float dt = .05f)
		{
			Time.deltaTime = dt; Time.time += dt; Time.frameCount++;
			MonoBehaviour[] live = objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<MonoBehaviour>()).Where(b => b.awake).ToArray();
			bool Runs(MonoBehaviour b) => b && b.enabled && b.gameObject.activeInHierarchy;
			foreach (MonoBehaviour b in live) if (Runs(b) && !b.started) { b.started = true; Call(b, "Start"); }
			// No FixedUpdate or physics step runs in this frame loop, unlike Unity's player loop.
			foreach (MonoBehaviour b in live) if (Runs(b) && b.started) Call(b, "Update");
			foreach (MonoBehaviour b in live) if (Runs(b) && b.started) Call(b, "LateUpdate");
			GUI.BeginFrame();
			foreach (MonoBehaviour b in live) if (Runs(b) && b.started) Call(b, "OnGUI");
			Input.Pressed.Clear();
			Flush();
		}
		/// <summary>Carries out the destroys asked for since the last frame.</summary>
		public static void Flush()
		{
			Object[] gone = pending.ToArray(); pending.Clear();
			foreach (Object o in gone) Object.DestroyImmediate(o);
		}
		/// <summary>Destroys every object, as loading a new scene does.</summary>
		public static void Clear()
		{
			foreach (GameObject g in objects.ToArray()) if (g.transform.parent is null && !g.kept) g.Kill();
			pending.Clear(); Errors.Clear();
		}
	}
}
