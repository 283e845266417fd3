// A plain stand-in for BoneLib and its BoneMenu, part of the game's host: the hooks are delegates
// that the host invokes, the host sets the player's hands and head, and the host creates the menu's
// root page and presses its elements as BoneMenu's buttons do.
using System;
using System.Collections.Generic;
using System.Numerics;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    // What the game tells of a loaded level; the mod reads nothing of it.
    public struct LevelInfo
    {
    }

    public static class Hooking
    {
        public static Action<GameObject, Hand> OnGrabObject;
        public static Action<Hand> OnReleaseObject;
        public static Action OnUIRigCreated;
        public static Action<LevelInfo> OnLevelLoaded;
    }

    public static class Player
    {
        public static Hand LeftHand;
        public static Hand RightHand;
        public static Transform Head;

        public static GameObject GetObjectInHand(Hand hand) => hand == null ? null : hand.heldObject;
    }
}

namespace BoneLib.BoneMenu
{
    public class Page
    {
        // Null until the host creates the menu.
        public static Page Root;

        public readonly List<Page> Children = new List<Page>();
        public readonly List<Element> Elements = new List<Element>();

        public Page(string name, Color color, int maxElements = 0)
        {
            Name = name;
            Color = color;
            MaxElements = maxElements;
        }

        public string Name { get; }

        public Color Color { get; }

        public int MaxElements { get; }

        public Page GetChildPage(string name) => Children.Find(child => child.Name == name);

        public Page CreatePage(string name, Color color, int maxElements = 0)
        {
            var page = new Page(name, color, maxElements);
            Children.Add(page);
            return page;
        }

        public FunctionElement CreateFunction(string name, Color color, Action callback)
        {
            return Add(new FunctionElement(name, color, callback));
        }

        public BoolElement CreateBool(string name, Color color, bool value, Action<bool> callback)
        {
            return Add(new BoolElement(name, color, value, callback));
        }

        public NumberElement<float> CreateFloat(string name, Color color, float value, float increment, float min, float max, Action<float> callback)
        {
            return Add(new NumberElement<float>(name, color, value, increment, min, max, callback));
        }

        public NumberElement<int> CreateInt(string name, Color color, int value, int increment, int min, int max, Action<int> callback)
        {
            return Add(new NumberElement<int>(name, color, value, increment, min, max, callback));
        }

        private T Add<T>(T element) where T : Element
        {
            Elements.Add(element);
            return element;
        }
    }

    public abstract class Element
    {
        protected Element(string name, Color color)
        {
            Name = name;
            Color = color;
        }

        public string Name { get; }

        public Color Color { get; }

        // The host's press: up steps a number up, otherwise down.
        public abstract void Press(bool up);
    }

    public class FunctionElement : Element
    {
        private readonly Action callback;

        public FunctionElement(string name, Color color, Action callback) : base(name, color)
        {
            this.callback = callback;
        }

        public override void Press(bool up) => callback?.Invoke();
    }

    public class BoolElement : Element
    {
        private readonly Action<bool> callback;

        public BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color)
        {
            Value = value;
            this.callback = callback;
        }

        public bool Value { get; private set; }

        public override void Press(bool up)
        {
            Value = !Value;
            callback?.Invoke(Value);
        }
    }

    // A float or int element: a press steps it by its increment within its bounds.
    public class NumberElement<T> : Element where T : INumber<T>
    {
        private readonly T increment;
        private readonly T min;
        private readonly T max;
        private readonly Action<T> callback;

        public NumberElement(string name, Color color, T value, T increment, T min, T max, Action<T> callback) : base(name, color)
        {
            Value = value;
            this.increment = increment;
            this.min = min;
            this.max = max;
            this.callback = callback;
        }

        public T Value { get; private set; }

        public override void Press(bool up)
        {
            Value = T.Clamp(Value + (up ? increment : -increment), min, max);
            callback?.Invoke(Value);
        }
    }
}
