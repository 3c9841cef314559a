/*
 * Stand-in for the Unity engine: the few types the mod names, and the engine's frame loop as the
 * host's side (Engine), which advances Time.frameCount, calls Update on every added component and
 * OnApplicationQuit at quit, as the engine does.
 */
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public struct Vector3(float x, float y, float z)
    {
        public float x = x;
        public float y = y;
        public float z = z;

        public static Vector3 zero => default;

        public readonly float sqrMagnitude => x * x + y * y + z * z;

        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);

        public override readonly string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        public static Quaternion identity => new() { w = 1 };

        public float x, y, z, w;
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
    }

    public class Object : Il2CppObjectBase
    {
        public Object()
        {
        }

        public Object(IntPtr pointer) : base(pointer)
        {
        }

        /* Host's side: the objects in the scene, which FindObjectOfType looks through. */
        public static readonly System.Collections.Generic.List<Object> Scene = [];

        public static T? FindObjectOfType<T>() where T : Object => Scene.OfType<T>().FirstOrDefault();
    }

    public class MonoBehaviour : Object
    {
        public MonoBehaviour()
        {
        }

        public MonoBehaviour(IntPtr pointer) : base(pointer)
        {
        }
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Down = [];

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);

        /* Host's side: the key goes down in the next frame only. */
        public static void Press(KeyCode key) => Down.Add(key);

        internal static void EndFrame() => Down.Clear();
    }

    /* Host's side: the engine's frame loop. */
    public static class Engine
    {
        private static readonly System.Collections.Generic.List<MonoBehaviour> Components = [];

        public static T AddComponent<T>() where T : MonoBehaviour
        {
            var component = (T)Activator.CreateInstance(typeof(T), IntPtr.Zero)!;
            Components.Add(component);
            return component;
        }

        /* One frame: every component's Update, in the order they were added. */
        public static void Step()
        {
            Time.frameCount++;
            foreach (var component in Components.ToArray())
            {
                Call(component, "Update");
            }
            Input.EndFrame();
        }

        public static void Quit()
        {
            foreach (var component in Components.ToArray())
            {
                Call(component, "OnApplicationQuit");
            }
        }

        private static void Call(MonoBehaviour component, string message) =>
            component.GetType()
                .GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(component, null);
    }
}
