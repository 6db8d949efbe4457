// Stand-in for the Unity engine (a host that no registry serves): only what the plugin, the start and the tests call.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        public static implicit operator bool(Object obj) => !ReferenceEquals(obj, null);
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

        // Its own components first, then its children's, depth first, in the order they were parented.
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            return components.OfType<T>()
                .Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive)))
                .ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public void SetParent(Transform parent) => parent.children.Add(this);
    }

    public class MonoBehaviour : Component
    {
    }

    public class Renderer : Component
    {
    }

    public class ScriptableObject : Object
    {
        // Runs the new instance's private Awake, as Unity does.
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            T instance = new T();
            typeof(T).GetMethod("Awake", BindingFlags.NonPublic | BindingFlags.Instance)
                ?.Invoke(instance, BindingFlags.DoNotWrapExceptions, null, null, null);
            return instance;
        }
    }

    public class Material : Object
    {
        public Shader shader;
    }

    public class Shader : Object
    {
    }

    public class Mesh : Object
    {
    }

    public class Sprite : Object
    {
    }

    // The art is not here: the bundle lists its asset paths, and each asset is a blank object named after its file.
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        public static AssetBundle LoadFromStream(Stream stream)
        {
            AssetBundle bundle = new AssetBundle();
            using (StreamReader reader = new StreamReader(stream))
            {
                string path;
                while ((path = reader.ReadLine()) != null)
                {
                    bundle.assets[path] = null;
                }
            }
            return bundle;
        }

        public T LoadAsset<T>(string path) where T : Object, new()
        {
            if (!assets.TryGetValue(path, out Object asset))
            {
                return null;
            }
            return (T)(assets[path] = asset ?? new T { name = Path.GetFileNameWithoutExtension(path.Replace('\\', '/')) });
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        On = 1
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        private static readonly Dictionary<object, Object> assets = new Dictionary<object, Object>();

        // The game's asset at that key: here an object of T named by the key, the same one for the same key.
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object, new()
        {
            if (!assets.TryGetValue(key, out Object asset))
            {
                assets[key] = asset = new T { name = key.ToString() };
            }
            return new AsyncOperationHandle<T> { result = (T)asset };
        }
    }

    public class AsyncOperationHandle<T>
    {
        internal T result;

        public T WaitForCompletion() => result;
    }
}
