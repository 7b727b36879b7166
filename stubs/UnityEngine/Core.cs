// UnityEngine stand-in, not the Unity engine: a plain replacement written for this project so that
// UnityFramework runs under Mono. This file: Object, GameObject, Transform, Component, MonoBehaviour.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public string name { get; set; }

        /// <summary>Destroyed at the end of the current frame.</summary>
        public static void Destroy(Object obj)
        {
            EngineLoop.DestroyLater(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            EngineLoop.DestroyNow(obj);
        }

        /// <summary>No scene is ever unloaded by this stand-in, so every object already survives.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        static bool IsNull(Object obj)
        {
            return ReferenceEquals(obj, null) || obj.destroyed;
        }

        /// <summary>As in the engine, a destroyed object equals null.</summary>
        public static bool operator ==(Object a, Object b)
        {
            if (IsNull(a) || IsNull(b))
                return IsNull(a) && IsNull(b);
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return other is Object ? this == (Object)other : other == null && IsNull(this);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override string ToString()
        {
            return name;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public Transform transform { get; private set; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform(this);
            EngineLoop.objects.Add(this);
        }

        /// <summary>Creates T through its constructor, private ones too, and calls its Awake.</summary>
        public T AddComponent<T>() where T : Component
        {
            T component = (T)Activator.CreateInstance(typeof(T), true);
            component.name = name;
            component.gameObject = this;
            components.Add(component);
            EngineLoop.SendMessage(component, "Awake");
            return component;
        }

        /// <summary>A path such as "[Device]/DeviceEventHandle" is followed down from an object named by its first part.</summary>
        public static GameObject Find(string name)
        {
            string[] parts = name.Split('/');
            foreach (GameObject obj in EngineLoop.objects)
            {
                if (obj.destroyed || obj.name != parts[0])
                    continue;
                Transform found = obj.transform;
                for (int i = 1; i < parts.Length && found != null; i++)
                    found = found.Find(parts[i]);
                if (found != null)
                    return found.gameObject;
            }
            return null;
        }

        /// <summary>Calls the method of that name on every behaviour, as the native side and the OS do.</summary>
        public void SendMessage(string methodName, object value)
        {
            foreach (Component component in components.ToArray())
                EngineLoop.SendMessage(component, methodName, value);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }
    }

    public class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();

        internal Transform(GameObject owner)
        {
            gameObject = owner;
            name = owner.name;
        }

        public Transform parent
        {
            get { return _parent; }
            set
            {
                if (_parent != null)
                    _parent.children.Remove(this);
                _parent = value;
                if (value != null)
                    value.children.Add(this);
            }
        }

        /// <summary>The direct child with that name, or null.</summary>
        public Transform Find(string n)
        {
            foreach (Transform child in children)
                if (!child.gameObject.destroyed && child.gameObject.name == n)
                    return child;
            return null;
        }
    }

    public class MonoBehaviour : Component
    {
        /// <summary>Runs the routine to its first yield at once; the frame loop resumes it.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return EngineLoop.StartCoroutine(this, routine);
        }
    }
}
