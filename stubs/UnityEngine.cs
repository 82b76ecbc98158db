// Stand-in for the Unity engine (UnityEngine), which no registry serves: only the members that the
// plug-in and its host call. There is no frame loop and no renderer: AddComponent runs Awake and
// Destroy runs OnDestroy at once, and an AssetBundle is a placeholder in plain text (see below).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; } = "";

        /// <summary>
        /// Runs OnDestroy on each component of a GameObject at once, where Unity waits for the end
        /// of the frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject)
                foreach (Component component in gameObject.Components) SendMessage(component, "OnDestroy");
        }

        private protected static void SendMessage(Component component, string message) =>
            component.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(component, null);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();

        public GameObject(string name = "") => this.name = name;

        /// <summary>
        /// Like Unity, runs the new component's Awake when it is a MonoBehaviour.
        /// </summary>
        public T AddComponent<T>() where T : Component
        {
            Component component = Attach(typeof(T));
            if (component is MonoBehaviour) SendMessage(component, "Awake");
            return (T)component;
        }

        internal Component Attach(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type);
            Components.Add(component);
            return component;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>() => Components.OfType<T>().ToArray();
    }

    public class Component : Object
    {
    }

    public class MonoBehaviour : Component
    {
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials { get; set; } = Array.Empty<Material>();
    }

    public class Material : Object
    {
        public Material(Shader shader) => this.shader = shader;

        public Shader shader { get; set; }
    }

    /// <summary>
    /// A shader. The engine holds those that the host hands it with Register; a bundle's own copies
    /// are only constructed.
    /// </summary>
    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Engine = new();

        public Shader(string name) => this.name = name;

        public static void Register(Shader shader) => Engine[shader.name] = shader;

        public static Shader Find(string name) => Engine.GetValueOrDefault(name);
    }

    /// <summary>
    /// A bundle in the placeholder format that stands for Unity's binary one, blank art: the first
    /// line is "AssetBundle", then one prefab a line, "name" or "name: Component, Component", and
    /// lines starting with # are comments. Each prefab is a GameObject holding those components.
    /// </summary>
    public sealed class AssetBundle : Object
    {
        private readonly Dictionary<string, GameObject> _assets = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Null when the stream holds no bundle.
        /// </summary>
        public static AssetBundle LoadFromStream(Stream stream)
        {
            string[] lines = new StreamReader(stream).ReadToEnd().Split('\n', StringSplitOptions.TrimEntries);
            if (lines[0] != "AssetBundle") return null;
            AssetBundle bundle = new();
            foreach (string line in lines.Skip(1).Where(l => l.Length > 0 && !l.StartsWith('#')))
            {
                string[] parts = line.Split(':', 2, StringSplitOptions.TrimEntries);
                GameObject prefab = new(parts[0]);
                foreach (string component in parts.Skip(1).SelectMany(p => p.Split(',', StringSplitOptions.TrimEntries)))
                    prefab.Attach(typeof(Component).Assembly.GetTypes()
                        .Single(t => t.Name == component && typeof(Component).IsAssignableFrom(t)));
                bundle._assets.Add(prefab.name, prefab);
            }
            return bundle;
        }

        /// <summary>
        /// Names match regardless of case, as in Unity; null when the bundle holds no such asset.
        /// </summary>
        public T LoadAsset<T>(string name) where T : Object => _assets.GetValueOrDefault(name) as T;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
    }

    public enum KeyCode
    {
        None
    }
}
