// A plain stand-in for Unity's XR input (UnityEngine.XR), part of the game's host: a node has no
// valid device until the host connects a controller there, and the host presses its buttons.
using System.Collections.Generic;

namespace UnityEngine.XR
{
    public enum XRNode
    {
        LeftHand,
        RightHand
    }

    public struct InputFeatureUsage<T>
    {
        public InputFeatureUsage(string name)
        {
            this.name = name;
        }

        public string name { get; }
    }

    public static class CommonUsages
    {
        public static readonly InputFeatureUsage<bool> secondaryButton = new InputFeatureUsage<bool>("SecondaryButton");
    }

    public class InputDevice
    {
        private readonly Dictionary<string, bool> buttons = new Dictionary<string, bool>();

        public bool isValid { get; internal set; }

        // The host's hand on the controller.
        public void SetFeatureValue(InputFeatureUsage<bool> usage, bool value)
        {
            buttons[usage.name] = value;
        }

        public bool TryGetFeatureValue(InputFeatureUsage<bool> usage, out bool value)
        {
            // Any usage reads true on a valid device here; Unity gives false for usages the device
            // lacks.
            value = isValid && buttons.TryGetValue(usage.name, out bool pressed) && pressed;
            return isValid;
        }
    }

    public static class InputDevices
    {
        private static readonly Dictionary<XRNode, InputDevice> connected = new Dictionary<XRNode, InputDevice>();

        public static InputDevice GetDeviceAtXRNode(XRNode node)
        {
            return connected.TryGetValue(node, out InputDevice device) ? device : new InputDevice();
        }

        // The host connects a new controller at the node, replacing any before it.
        public static InputDevice Connect(XRNode node)
        {
            var device = new InputDevice { isValid = true };
            connected[node] = device;
            return device;
        }
    }
}
