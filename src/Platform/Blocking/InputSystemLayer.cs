/*
 * Blocks keyboard and mouse input of Unity's Input System package by disabling devices through
 * reflection and enabling them again later. TryCreate resolves the package's types and members
 * once, and returns null when any of them is missing, so the caller can skip this layer. Engage
 * and Maintain both run TurnOffNew, which disables each keyboard or mouse device that is enabled
 * at that moment and records it in _turnedOff. Release enables every recorded device and empties
 * the list. Call and FindDeviceMethod let the same code work whatever optional parameters the
 * enable and disable methods declare.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ReConfig.Platform.Blocking
{
    // Input System (Unity.InputSystem): every enabled keyboard and mouse
    // device is disabled through InputSystem.DisableDevice and enabled again
    // on release. Reflection throughout: the package assembly isn't
    // referenced at compile time.
    internal sealed class InputSystemLayer : IBlockLayer
    {
        readonly PropertyInfo _devices;
        readonly MethodInfo _disable;
        readonly MethodInfo _enable;
        readonly PropertyInfo _enabled;
        readonly Type _keyboard;
        readonly Type _mouse;
        /// <summary>
        /// Devices this layer disabled, in order. Release enables each of them again, so a device
        /// that was already disabled before Engage stays disabled.
        /// </summary>
        readonly List<object> _turnedOff = new List<object>();

        InputSystemLayer(Type inputSystem, Type device, Type keyboard, Type mouse)
        {
            _devices = inputSystem.GetProperty("devices", BindingFlags.Public | BindingFlags.Static);
            _disable = FindDeviceMethod(inputSystem, "DisableDevice", device);
            _enable = FindDeviceMethod(inputSystem, "EnableDevice", device);
            _enabled = device.GetProperty("enabled", BindingFlags.Public | BindingFlags.Instance);
            _keyboard = keyboard;
            _mouse = mouse;
        }

        public static InputSystemLayer TryCreate()
        {
            var asm = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => a.GetName().Name == "Unity.InputSystem");
            if (asm == null) return null;
            var inputSystem = asm.GetType("UnityEngine.InputSystem.InputSystem");
            var device = asm.GetType("UnityEngine.InputSystem.InputDevice");
            var keyboard = asm.GetType("UnityEngine.InputSystem.Keyboard");
            var mouse = asm.GetType("UnityEngine.InputSystem.Mouse");
            if (inputSystem == null || device == null || keyboard == null || mouse == null) return null;
            var layer = new InputSystemLayer(inputSystem, device, keyboard, mouse);
            // _keyboard and _mouse were checked before construction. These four members come from
            // lookups that return null when the loaded package lacks them.
            if (layer._devices == null || layer._disable == null || layer._enable == null || layer._enabled == null)
                return null;
            return layer;
        }

        public string Name { get { return "Input System keyboard and mouse"; } }

        public bool Engage()
        {
            TurnOffNew();
            return true;
        }

        /// <summary>
        /// Repeated calls catch devices connected or re-enabled since the last pass. Devices that
        /// are still disabled fail the enabled test and aren't recorded again.
        /// </summary>
        public void Maintain() { TurnOffNew(); }

        public void Release()
        {
            foreach (var d in _turnedOff)
            {
                // Each enable call is wrapped on its own, so a device that throws doesn't stop the
                // rest from being enabled, and the list is still cleared.
                try { Call(_enable, d); }
                catch (Exception) { }
            }
            _turnedOff.Clear();
        }

        void TurnOffNew()
        {
            var list = _devices.GetValue(null, null) as System.Collections.IEnumerable;
            if (list == null) return;
            List<object> newlyOff = null;
            // Matching devices are collected first and disabled in a second loop, so no disable
            // call runs while the devices enumeration is still in progress.
            foreach (var d in list)
            {
                if (d == null) continue;
                if (!_keyboard.IsInstanceOfType(d) && !_mouse.IsInstanceOfType(d)) continue;
                if (!(bool)_enabled.GetValue(d, null)) continue;
                (newlyOff ?? (newlyOff = new List<object>())).Add(d);
            }
            if (newlyOff == null) return;
            foreach (var d in newlyOff)
            {
                Call(_disable, d);
                _turnedOff.Add(d);
            }
        }

        /// <summary>
        /// Invokes a static device method with the device as first argument and fills any further
        /// parameters. A declared default is passed as is; otherwise a value type gets its zero
        /// value and a reference type gets null. For example, a second bool parameter with no
        /// usable default receives false.
        /// </summary>
        static void Call(MethodInfo m, object device)
        {
            var parameters = m.GetParameters();
            var args = new object[parameters.Length];
            args[0] = device;
            for (var i = 1; i < parameters.Length; i++)
            {
                var def = parameters[i].DefaultValue;
                args[i] = def != null && !(def is DBNull) && !(def is Missing) ? def
                    : parameters[i].ParameterType.IsValueType ? Activator.CreateInstance(parameters[i].ParameterType)
                    : null;
            }
            m.Invoke(null, args);
        }

        /// <summary>
        /// Looks at the public static overloads called name and keeps one whose first parameter is
        /// exactly the device type and whose other parameters are all optional, preferring the
        /// fewest parameters. If overloads with one and with two parameters both qualify, the
        /// one-parameter overload wins; ties keep the first found, and null means none fits.
        /// </summary>
        static MethodInfo FindDeviceMethod(Type inputSystem, string name, Type device)
        {
            MethodInfo best = null;
            foreach (var m in inputSystem.GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                if (m.Name != name) continue;
                var parameters = m.GetParameters();
                if (parameters.Length == 0 || parameters[0].ParameterType != device) continue;
                if (!parameters.Skip(1).All(p => p.IsOptional)) continue;
                if (best == null || parameters.Length < best.GetParameters().Length) best = m;
            }
            return best;
        }
    }
}
