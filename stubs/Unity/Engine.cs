// Stand-in for the Unity engine's player loop, Instantiate and Destroy. The host steps frames with
// Engine.Step or Engine.Run: each frame advances Time.time, starts new scripts, runs FixedUpdate and
// Update, coroutines and InvokeRepeating, then destroys what Destroy asked for. Instantiate copies the
// serialized fields (public or [SerializeField]) of every component, as Unity does, and points references
// inside the copied hierarchy at the copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float fixedDeltaTime => deltaTime;
    }

    public static class Engine
    {
        internal sealed class Repeat(MonoBehaviour owner, string method, float next, float rate)
        {
            public readonly MonoBehaviour Owner = owner;
            public readonly string Method = method;
            public float Next = next;
            public readonly float Rate = rate;
        }

        internal static readonly List<GameObject> assets = new();
        internal static readonly List<GameObject> liveObjects = new();
        internal static readonly List<MonoBehaviour> scripts = new();
        internal static readonly List<(MonoBehaviour owner, IEnumerator routine)> coroutines = new();
        internal static readonly List<Repeat> invokes = new();
        private static readonly List<(Object target, float at)> pendingDestroys = new();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new();

        /// <summary>Makes a prefab: an asset object whose scripts never run.</summary>
        internal static GameObject Asset(string name, params Type[] components)
        {
            var go = new GameObject(name, new Transform(), true);
            foreach (var type in components)
            {
                go.AddComponent(type);
            }
            return go;
        }

        internal static void Created(GameObject go) => (go.asset ? assets : liveObjects).Add(go);

        /// <summary>Runs one frame of the given length.</summary>
        public static void Step(float deltaTime = 0.02f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            var running = scripts.Where(Runs).ToArray();
            foreach (var script in running.Where(s => !s.started))
            {
                script.started = true;
                Send(script, "Start");
            }
            // FixedUpdate runs exactly once per frame, using the frame's own step. Unity runs it
            // zero or more times per frame on a separate fixed step, so physics-rate logic sees a
            // different cadence here.
            foreach (var message in new[] { "FixedUpdate", "Update" })
            {
                foreach (var script in running.Where(Runs))
                {
                    Send(script, message);
                }
            }
            foreach (var (owner, routine) in coroutines.ToArray())
            {
                // A routine whose script is disabled is dropped for good, though Unity stops
                // coroutines only when the object is deactivated or destroyed. The yielded value
                // is never read either, so every routine moves one step per frame where Unity
                // would wait out WaitForSeconds or a nested coroutine.
                if (!Runs(owner) || !routine.MoveNext())
                {
                    coroutines.Remove((owner, routine));
                }
            }
            foreach (var repeat in invokes.ToArray())
            {
                if (repeat.Owner == null)
                {
                    invokes.Remove(repeat);
                }
                else if (Time.time >= repeat.Next && Runs(repeat.Owner))
                {
                    repeat.Next += repeat.Rate;
                    Send(repeat.Owner, repeat.Method);
                }
            }
            foreach (var pending in pendingDestroys.Where(p => p.at <= Time.time).ToArray())
            {
                pendingDestroys.Remove(pending);
                DestroyNow(pending.target);
            }
        }

        /// <summary>Runs frames for the given number of seconds.</summary>
        public static void Run(float seconds, float deltaTime = 0.02f)
        {
            for (var elapsed = 0f; elapsed < seconds - 1e-4f; elapsed += deltaTime)
            {
                Step(deltaTime);
            }
        }

        /// <summary>Loads a new scene: every live object not kept by DontDestroyOnLoad is destroyed.</summary>
        public static void LoadScene()
        {
            foreach (var go in liveObjects.Where(g => g.transform.parent == null && !g.persistent).ToArray())
            {
                DestroyNow(go);
            }
        }

        private static bool Runs(MonoBehaviour script) =>
            script != null && script.enabled && script.gameObject.activeInHierarchy;

        internal static void Send(Component target, string message)
        {
            var key = (target.GetType(), message);
            if (!Messages.TryGetValue(key, out var method))
            {
                for (var type = target.GetType(); method == null && type != typeof(MonoBehaviour) && type != null; type = type.BaseType)
                {
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                }
                Messages[key] = method;
            }
            try
            {
                method?.Invoke(target, null);
            }
            catch (TargetInvocationException error)
            {
                // Unity logs a script's exception and goes on with the frame.
                Debug.LogException(error.InnerException);
            }
        }

        internal static void Awaken(Component component)
        {
            if (component.awoken || component.destroyed)
            {
                return;
            }
            component.awoken = true;
            if (component is MonoBehaviour script)
            {
                scripts.Add(script);
                // Only Awake is sent when a script wakes. Unity follows it with OnEnable, and this
                // stub never sends OnEnable or OnDisable at all.
                Send(script, "Awake");
            }
        }

        private static int Order(Component component) =>
            component.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;

        internal static void AwakenTree(GameObject root)
        {
            var waking = root.GetComponentsInChildren<Component>().Where(c => !c.awoken).OrderBy(Order).ToArray();
            foreach (var component in waking)
            {
                Awaken(component);
            }
        }

        internal static void Destroy(Object target, float delay)
        {
            if (target != null)
            {
                pendingDestroys.Add((target, Time.time + delay));
            }
        }

        internal static void DestroyNow(Object target)
        {
            if (target == null)
            {
                return;
            }
            if (target is GameObject go)
            {
                foreach (Transform child in go.transform)
                {
                    DestroyNow(child.gameObject);
                }
                // Every script hears OnDestroy while the object's other parts still stand, as in Unity.
                var parts = go.components.ToArray();
                foreach (var awake in parts.OfType<MonoBehaviour>().Where(s => s.awoken))
                {
                    Send(awake, "OnDestroy");
                }
                foreach (var each in parts)
                {
                    scripts.Remove(each as MonoBehaviour);
                    each.destroyed = true;
                }
                go.components.Clear();
                go.transform.parentTransform?.children.Remove(go.transform);
                go.destroyed = true;
                liveObjects.Remove(go);
                return;
            }
            var part = (Component)target;
            if (part.awoken && part is MonoBehaviour script)
            {
                Send(script, "OnDestroy");
                scripts.Remove(script);
            }
            part.gameObject.components.Remove(part);
            part.destroyed = true;
        }

        /// <summary>
        /// Copies an object with its children. An asset copy stays an asset; a live copy is named
        /// "(Clone)" and its scripts wake.
        /// </summary>
        internal static Object Instantiate(Object original, Transform parent, bool worldPositionStays, bool asAsset,
            Vector3? position = null, Quaternion? rotation = null)
        {
            var source = original as GameObject ?? ((Component)original).gameObject;
            var copies = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var clone = CopyTree(source, asAsset, copies);
            clone.name = asAsset ? source.name : source.name + "(Clone)";
            foreach (var (from, to) in copies.Where(p => p.Key is Component).ToArray())
            {
                CopyFields(from, to, copies);
            }
            if (parent != null)
            {
                clone.transform.SetParent(parent, worldPositionStays);
            }
            if (position is { } at)
            {
                clone.transform.position = at;
                clone.transform.rotation = rotation ?? Quaternion.identity;
            }
            if (!asAsset && clone.activeInHierarchy)
            {
                AwakenTree(clone);
            }
            return original is GameObject ? clone : (Object)copies[original];
        }

        private static GameObject CopyTree(GameObject source, bool asAsset, Dictionary<object, object> copies)
        {
            var go = new GameObject(source.name, (Transform)Activator.CreateInstance(source.transform.GetType()), asAsset)
            {
                layer = source.layer,
                active = source.activeSelf,
            };
            copies[source] = go;
            copies[source.transform] = go.transform;
            foreach (var component in source.components.Where(c => c is not Transform))
            {
                var copy = (Component)Activator.CreateInstance(component.GetType(), true);
                copy.owner = go;
                go.components.Add(copy);
                copies[component] = copy;
            }
            foreach (Transform child in source.transform)
            {
                var childCopy = CopyTree(child.gameObject, asAsset, copies);
                childCopy.transform.parentTransform = go.transform;
                go.transform.children.Add(childCopy.transform);
            }
            return go;
        }

        private static void CopyFields(object from, object to, Dictionary<object, object> copies)
        {
            for (var type = from.GetType(); type != typeof(Component) && type != typeof(object); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Public fields marked [NonSerialized] are still copied here. Unity skips
                    // them, so in Unity such a field keeps the new object's own value.
                    if (!field.IsInitOnly && (field.IsPublic || field.IsDefined(typeof(SerializeField)))
                        && TryCopy(field.GetValue(from), field.FieldType, copies, out var value))
                    {
                        field.SetValue(to, value);
                    }
                }
            }
        }

        /// <summary>
        /// What Unity serializes is copied: values, lists, arrays and [Serializable] classes. References
        /// to objects are kept, or moved to their copies; anything else keeps the new object's own value.
        /// </summary>
        private static bool TryCopy(object value, Type type, Dictionary<object, object> copies, out object copy)
        {
            copy = value;
            if (value == null || value is string || type.IsValueType)
            {
                return true;
            }
            if (value is Object unityObject)
            {
                copy = copies.TryGetValue(unityObject, out var moved) ? moved : unityObject;
                return true;
            }
            if (value is Array array)
            {
                var element = type.GetElementType();
                var items = Array.CreateInstance(element, array.Length);
                for (var i = 0; i < array.Length; i++)
                {
                    TryCopy(array.GetValue(i), element, copies, out var item);
                    items.SetValue(item, i);
                }
                copy = items;
                return true;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in (IList)value)
                {
                    TryCopy(item, type.GetGenericArguments()[0], copies, out var itemCopy);
                    list.Add(itemCopy);
                }
                copy = list;
                return true;
            }
            if (value.GetType().IsDefined(typeof(SerializableAttribute), false) && value is not Delegate)
            {
                copy = Activator.CreateInstance(value.GetType(), true);
                CopyFields(value, copy, copies);
                return true;
            }
            return false;
        }
    }
}
