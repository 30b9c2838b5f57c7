/*
 * Stand-in for the Unity engine (assembly UnityEngine): only the members that the plugin and the
 * other stand-ins call. Objects compare equal to null once destroyed, as in Unity. Components get
 * Awake when added; the host runs Start with SendMessage, as Unity's first frame does, and sets
 * Time.frameCount and Camera.main, which the engine would keep.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
#pragma warning disable 660, 661
    public class Object
    {
        bool destroyed;

        public static bool operator ==(Object a, Object b)
        {
            if (ReferenceEquals(b, null)) return ReferenceEquals(a, null) || a.destroyed;
            if (ReferenceEquals(a, null)) return b.destroyed;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        /// <summary>
        /// Runs OnDestroy of the object's components and marks them and the object destroyed.
        /// </summary>
        public static void Destroy(Object obj)
        {
            var go = obj as GameObject;
            var components = go is null ? new List<Component> { (Component)obj } : go.components;
            foreach (var component in components.ToArray())
            {
                component.Message("OnDestroy");
                component.destroyed = true;
            }
            obj.destroyed = true;
        }
    }
#pragma warning restore 660, 661

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }

        internal void Message(string name)
        {
            var method = GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, Type.EmptyTypes, null);
            if (method != null) method.Invoke(this, null);
        }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject()
        {
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        /// <summary>
        /// Creates the component on this object and runs its Awake.
        /// </summary>
        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            components.Add(component);
            component.Message("Awake");
            return component;
        }

        /// <summary>
        /// Calls the named method on every component that has one.
        /// </summary>
        public void SendMessage(string methodName)
        {
            foreach (var component in components.ToArray()) component.Message(methodName);
        }
    }

    public class Transform : Component
    {
        public Vector3 position { get; set; }
        public Vector3 forward { get; }
        public Quaternion rotation { get; }
        public Quaternion localRotation { get; }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x; this.y = y; this.z = z;
        }

        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
    }

    public struct Quaternion { }

    public class Mesh : Object
    {
        public int vertexCount { get; set; }
    }

    public class CapsuleCollider : Component
    {
        public float radius { get; set; }
    }

    public class Camera : Behaviour
    {
        public static Camera main { get; set; }
    }

    public static class Time
    {
        public static int frameCount { get; set; }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) { return a > b ? a : b; }
        public static float Abs(float f) { return Math.Abs(f); }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrderAttribute : Attribute
    {
        public DefaultExecutionOrderAttribute(int order) { }
    }
}
