// Stand-in for the Unity engine: plain objects and components, a text-list asset bundle and an
// address store for the game's assets. Only what the plugin and the host's part call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        public static implicit operator bool(Object obj)
        {
            return obj != null;
        }

        internal static void SendMessage(object target, string methodName)
        {
            target.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        /// <summary>
        /// Unlike Unity, this only adds the transform to the new parent's children; it is not taken
        /// from an old parent and records no parent.
        /// </summary>
        public void SetParent(Transform parent)
        {
            parent.children.Add(this);
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class Renderer : Component
    {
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
            T component = new T { name = name, gameObject = this };
            components.Add(component);
            SendMessage(component, "Awake");
            // Start runs at once here; Unity calls it later, before the first frame.
            SendMessage(component, "Start");
            return component;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return components.OfType<T>().Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            T instance = new T();
            SendMessage(instance, "Awake");
            return instance;
        }
    }

    public class Shader : Object
    {
    }

    public class Material : Object
    {
        public Shader shader;
    }

    public class Mesh : Object
    {
    }

    public class Sprite : Object
    {
    }

    public class AssetBundle
    {
        private readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        public static AssetBundle LoadFromStream(Stream stream)
        {
            AssetBundle bundle = new AssetBundle();
            // Here a bundle is a text list of asset names, not Unity's binary format.
            foreach (string assetName in new StreamReader(stream).ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                bundle.assets[assetName] = null;
            }
            return bundle;
        }

        public T LoadAsset<T>(string assetName) where T : Object, new()
        {
            if (!assets.TryGetValue(assetName, out Object asset))
            {
                return null;
            }
            return (T)(assets[assetName] = asset ?? new T { name = assetName });
        }
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        private static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(string key) where T : Object, new()
        {
            if (!assets.TryGetValue(key, out Object asset))
            {
                // Any key makes a new asset here; Addressables fails on a key missing from its
                // catalog.
                assets[key] = asset = new T { name = key };
            }
            return new AsyncOperationHandle<T> { result = (T)asset };
        }
    }

    public struct AsyncOperationHandle<T>
    {
        internal T result;

        public T WaitForCompletion()
        {
            return result;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off
    }
}

namespace UnityEngine.SceneManagement
{
    // Named only by the plugin's using.
    public struct Scene
    {
    }
}
