// A plain stand-in for the Unity engine (UnityEngine), part of the game's host. Objects, transforms
// and their maths do their work; nothing is drawn or heard, so renderers, meshes, fonts, shaders and
// audio only hold what is set on them. The host sets Time each frame.
using System;
using System.Collections.Generic;
using System.Globalization;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Numerics = System.Numerics;

namespace UnityEngine
{
    public class Object
    {
        // What DontDestroyOnLoad kept, for the host to read.
        public static readonly List<Object> KeptOnLoad = new List<Object>();

        public string name;

        public static void DontDestroyOnLoad(Object target)
        {
            if (!KeptOnLoad.Contains(target))
                KeptOnLoad.Add(target);
        }
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            activeSelf = true;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public bool activeSelf { get; private set; }

        public void SetActive(bool value)
        {
            activeSelf = value;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);

            // A TextMesh is drawn by the MeshRenderer that Unity adds with it.
            if (component is TextMesh && GetComponent<MeshRenderer>() == null)
                AddComponent<MeshRenderer>();

            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (Component component in components)
            {
                if (component is T match)
                    return match;
            }

            return null;
        }

        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            var found = new List<T>();
            CollectComponents(found, includeInactive);
            return new Il2CppArrayBase<T>(found.ToArray());
        }

        private void CollectComponents<T>(List<T> found, bool includeInactive) where T : Component
        {
            if (!includeInactive && !activeSelf)
                return;

            foreach (Component component in components)
            {
                if (component is T match)
                    found.Add(match);
            }

            foreach (Transform child in transform.children)
                child.gameObject.CollectComponents(found, includeInactive);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get; private set; }

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        /// <summary>
        /// This keeps the world position and rotation but never adjusts localScale, whereas Unity
        /// also tries to keep the world scale when reparenting.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;

            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);

            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            var scaled = new Vector3(point.x * localScale.x, point.y * localScale.y, point.z * localScale.z);
            Vector3 inParent = localPosition + localRotation * scaled;
            return parent == null ? inParent : parent.TransformPoint(inParent);
        }

        /// <summary>
        /// This is private here, while Unity's Transform.InverseTransformPoint is public.
        /// </summary>
        private Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = parent == null ? point : parent.InverseTransformPoint(point);
            Vector3 local = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }
    }

    public class Rigidbody : Component
    {
        public float mass = 1f;
        public Vector3 velocity;
    }

    public enum TextAnchor
    {
        UpperLeft
    }

    public enum TextAlignment
    {
        Left
    }

    public class TextMesh : Component
    {
        public string text = "";
        public Color color = new Color(1f, 1f, 1f);
        public Font font;
        public TextAnchor anchor;
        public TextAlignment alignment;
        public int fontSize;
        public float characterSize = 1f;
        public bool richText = true;
    }

    public class Renderer : Component
    {
        public Material sharedMaterial;
    }

    public class MeshRenderer : Renderer
    {
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] positions = new Vector3[0];

        public bool useWorldSpace = true;
        public bool loop;
        public float startWidth;
        public float endWidth;
        public Color startColor;
        public Color endColor;

        public int positionCount
        {
            get => positions.Length;
            set => Array.Resize(ref positions, value);
        }

        public void SetPosition(int index, Vector3 position)
        {
            positions[index] = position;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Mesh : Object
    {
        public Vector3[] vertices;
        public int[] triangles;

        // Nothing is drawn here, so there are no normals or bounds to keep.
        public void RecalculateNormals()
        {
        }

        public void RecalculateBounds()
        {
        }
    }

    public class Shader : Object
    {
        // Every shader is at hand here: nothing is drawn with it.
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; }

        public Color color = new Color(1f, 1f, 1f);
    }

    public class Font : Object
    {
        public Material material;

        // The first of the names stands for the font found.
        public static Font CreateDynamicFontFromOSFont(string[] fontNames, int size) => new Font { name = fontNames[0] };
    }

    public class AudioClip : Object
    {
        private float[] data;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            // The frequency and stream arguments are ignored, and the clip only holds
            // lengthSamples times channels floats. In Unity, the frequency sets how long the clip
            // plays.
            return new AudioClip { name = name, data = new float[lengthSamples * channels] };
        }

        public void SetData(float[] samples, int offsetSamples)
        {
            Array.Copy(samples, 0, data, offsetSamples, Math.Min(samples.Length, data.Length - offsetSamples));
        }
    }

    public class AudioSource : Component
    {
        public bool playOnAwake = true;
        public bool loop;
        public float spatialBlend;
        public float volume = 1f;
        public AudioClip clip;

        // How many clips PlayOneShot played, for the host to report.
        public int oneShotsPlayed { get; private set; }

        // Nothing plays here, so there is nothing to stop.
        public void Stop()
        {
        }

        /// <summary>
        /// Only a count is kept and the clip is never looked at, where Unity would play it.
        /// </summary>
        public void PlayOneShot(AudioClip played)
        {
            oneShotsPlayed++;
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b) : this(r, g, b, 1f)
        {
        }

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 one => new Vector3(1f, 1f, 1f);

        public static Vector3 up => new Vector3(0f, 1f, 0f);

        public float sqrMagnitude => x * x + y * y + z * z;

        public float magnitude => (float)Math.Sqrt(sqrMagnitude);

        public Vector3 normalized
        {
            get
            {
                float length = magnitude;
                return length > 1e-5f ? new Vector3(x / length, y / length, z / length) : new Vector3();
            }
        }

        public static Vector3 Lerp(Vector3 a, Vector3 b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:0.00}, {1:0.00}, {2:0.00})", x, y, z);
        }

        internal Numerics.Vector3 ToNumerics() => new Numerics.Vector3(x, y, z);
    }

    public struct Quaternion
    {
        private const float DegreesToRadians = (float)(Math.PI / 180.0);

        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        // Unity turns about z, then x, then y: the order of roll, pitch and yaw.
        public static Quaternion Euler(float x, float y, float z)
        {
            return From(Numerics.Quaternion.CreateFromYawPitchRoll(y * DegreesToRadians, x * DegreesToRadians, z * DegreesToRadians));
        }

        public static Quaternion Inverse(Quaternion rotation) => From(Numerics.Quaternion.Inverse(rotation.ToNumerics()));

        // +Z turns to forward and +Y as near to upwards as it can.
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            // Normalize of a zero forward divides by zero here, while Unity returns the identity
            // rotation for a zero viewing vector.
            Numerics.Vector3 axisZ = Numerics.Vector3.Normalize(forward.ToNumerics());
            Numerics.Vector3 axisX = Numerics.Vector3.Normalize(Numerics.Vector3.Cross(upwards.ToNumerics(), axisZ));
            Numerics.Vector3 axisY = Numerics.Vector3.Cross(axisZ, axisX);

            var matrix = new Numerics.Matrix4x4(
                axisX.X, axisX.Y, axisX.Z, 0f,
                axisY.X, axisY.Y, axisY.Z, 0f,
                axisZ.X, axisZ.Y, axisZ.Z, 0f,
                0f, 0f, 0f, 1f);
            return From(Numerics.Quaternion.CreateFromRotationMatrix(matrix));
        }

        public static Quaternion operator *(Quaternion lhs, Quaternion rhs) => From(lhs.ToNumerics() * rhs.ToNumerics());

        public static Vector3 operator *(Quaternion rotation, Vector3 point)
        {
            Numerics.Vector3 turned = Numerics.Vector3.Transform(point.ToNumerics(), rotation.ToNumerics());
            return new Vector3(turned.X, turned.Y, turned.Z);
        }

        private Numerics.Quaternion ToNumerics() => new Numerics.Quaternion(x, y, z, w);

        private static Quaternion From(Numerics.Quaternion rotation) => new Quaternion(rotation.X, rotation.Y, rotation.Z, rotation.W);
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;

        public static float Max(float a, float b) => Math.Max(a, b);

        public static int Min(int a, int b) => Math.Min(a, b);

        public static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);

        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);

        public static float Round(float f) => (float)Math.Round(f);

        public static int RoundToInt(float f) => (int)Math.Round(f);

        public static int FloorToInt(float f) => (int)Math.Floor(f);

        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);

        public static float Sin(float f) => (float)Math.Sin(f);

        public static float Cos(float f) => (float)Math.Cos(f);

        public static float MoveTowards(float current, float target, float maxDelta)
        {
            if (Math.Abs(target - current) <= maxDelta)
                return target;

            return current + Math.Sign(target - current) * maxDelta;
        }
    }

    public static class Time
    {
        /// <summary>
        /// These are plain writable fields for the host to set, whereas in Unity they are read-only
        /// values set by the engine.
        /// </summary>
        public static float unscaledTime;
        public static float unscaledDeltaTime;
    }

    public static class Random
    {
        private static readonly System.Random generator = new System.Random();

        public static float Range(float minInclusive, float maxInclusive)
        {
            // NextDouble stays below 1, so maxInclusive is never returned, unlike Unity's float
            // Range, which can return the maximum.
            return minInclusive + (float)generator.NextDouble() * (maxInclusive - minInclusive);
        }
    }
}
