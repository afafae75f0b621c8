// Stand-in for Unity's Input System package (assembly Unity.InputSystem), not its code: the members
// that the plug-in's InputSystemLayer reaches by reflection. A keyboard and a mouse are there from the
// start, and disabling a device turns its enabled flag off until it is enabled again.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public class InputDevice
    {
        public bool enabled { get; internal set; } = true;
    }

    public class Keyboard : InputDevice
    {
    }

    public class Mouse : InputDevice
    {
    }

    public static class InputSystem
    {
        private static readonly List<InputDevice> s_devices = new List<InputDevice> { new Keyboard(), new Mouse() };

        public static IReadOnlyList<InputDevice> devices => s_devices;

        public static void DisableDevice(InputDevice device, bool keepSendingNoiseOrSyncEvents = false)
        {
            device.enabled = false;
        }

        public static void EnableDevice(InputDevice device)
        {
            device.enabled = true;
        }
    }
}
