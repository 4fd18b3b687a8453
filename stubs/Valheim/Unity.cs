/*
 * Stand-in for the Unity engine that hosts the game: a scene of GameObjects and their components,
 * with the messages (Awake, OnEnable, Update, OnDestroy) Unity sends them. Audio is a device
 * stand-in that prints what it plays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; }
        public static implicit operator bool(Object o) => o != null && !o.destroyed;

        /// <summary>
        /// Destroys at once, sending OnDestroy to each component and making the object false; Unity
        /// defers destruction until after the current frame's update.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (!o) return;
            if (o is GameObject go)
                foreach (var c in go.components.ToArray()) Destroy(c);
            if (o is Component component)
            {
                GameObject.Send(component, "OnDestroy");
                component.gameObject.components.Remove(component);
            }
            GameObject.scene.Remove(o as GameObject);
            o.destroyed = true;
        }

        public static T[] FindObjectsOfType<T>() where T : Object => GameObject.scene.SelectMany(g => g.components).OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> scene = new();
        internal readonly List<Component> components = new();
        public GameObject(string name) { this.name = name; scene.Add(this); }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            Send(component, "Awake");
            if (component is Behaviour behaviour && behaviour.enabled) Send(component, "OnEnable");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        /// <summary>Calls the named method, of any visibility, on each component; a frame is SendMessage("Update").</summary>
        public void SendMessage(string method)
        {
            // A method that no component has is skipped silently here; Unity's SendMessage by
            // default logs an error when it finds no receiver.
            foreach (var component in components.ToArray()) Send(component, method);
        }

        internal static void Send(Component component, string method)
        {
            for (var type = component.GetType(); type != null; type = type.BaseType)
            {
                var m = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(component, BindingFlags.DoNotWrapExceptions, null, null, null); return; }
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        private bool on = true;
        public bool isActiveAndEnabled => on && this;

        public bool enabled
        {
            get => on;
            // Turning a behaviour off sends nothing here, unlike Unity, which sends OnDisable;
            // only a switch from off to on sends OnEnable.
            set { var wasOn = on; on = value; if (value && !wasOn) GameObject.Send(this, "OnEnable"); }
        }
    }

    public class MonoBehaviour : Behaviour { }

    public struct Vector3
    {
        public float x, y, z;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public override string ToString() => FormattableString.Invariant($"RGBA({r:0.00}, {g:0.00}, {b:0.00}, {a:0.00})");
    }

    public sealed class AudioClip : Object
    {
        public float[] samples;
        public int frequency;
        public float length => samples.Length / (float)frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, samples = new float[lengthSamples * channels], frequency = frequency };

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, samples, offsetSamples, Math.Min(data.Length, samples.Length - offsetSamples));
            return true;
        }
    }

    /// <summary>Device stand-in: prints what it would play.</summary>
    public sealed class AudioSource : Behaviour
    {
        public bool playOnAwake = true;
        public float spatialBlend;

        public void PlayOneShot(AudioClip clip, float volumeScale) =>
            Console.WriteLine(FormattableString.Invariant($"[Audio] {clip.name}: {clip.length:0.00} s at volume {volumeScale:0.00}"));
    }
}

namespace UnityEngine.UI
{
    public class Text : MonoBehaviour
    {
        public string text = "";
        public Color color = new(1f, 1f, 1f);
    }
}
