/*
 * Makes the legacy Input class report no input by installing Harmony prefixes on its static query
 * methods the first time Engage runs. PrefixFor chooses a prefix by return type and name, Patch
 * applies it to each match and counts the successes, and Engage reports failure if none took. The
 * prefixes read the static s_blocking flag, which Engage sets and Release clears. The patches
 * therefore stay installed and simply pass through while not blocking. IsActive lets a caller test
 * whether the legacy input path works before using this layer.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ReConfig.Platform.Blocking
{
    // Legacy UnityEngine.Input: answer "nothing pressed" from the narrow
    // query surface while the overlay is open. Which overloads exist
    // differs by Unity version, so every static method this Input class
    // actually declares gets a prefix, matched by return type and name rules.
    internal sealed class LegacyInputLayer : IBlockLayer
    {
        // Read at runtime by Harmony patches on Input's methods.
        static bool s_blocking;

        readonly Harmony _harmony;
        readonly ManualLogSource _log;
        /// <summary>
        /// Patching is attempted at most once; if it patched zero methods, every later Engage
        /// returns false without retrying.
        /// </summary>
        bool _patchTried;
        int _patchedCount;

        public LegacyInputLayer(Harmony harmony, ManualLogSource log)
        {
            _harmony = harmony;
            _log = log;
        }

        /// <summary>
        /// With 12 patched methods this reads "legacy Input Manager (12 methods)".
        /// </summary>
        public string Name { get { return "legacy Input Manager (" + _patchedCount + " methods)"; } }

        public static bool IsActive()
        {
            var getKey = InputType()?.GetMethod("GetKey", BindingFlags.Public | BindingFlags.Static, null,
                new[] { typeof(KeyCode) }, null);
            if (getKey == null) return false;
            // Calling is safer than asking: some newer games strip the legacy
            // module, which throws when invoked and is also "not active".
            try { getKey.Invoke(null, new object[] { (KeyCode)0 }); return true; }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Returns UnityEngine.Input from the first loaded assembly among the legacy input module,
        /// the core module and the UnityEngine assembly, or null if none of them declares it.
        /// </summary>
        static Type InputType()
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                var name = asm.GetName().Name;
                if (name != "UnityEngine.InputLegacyModule" && name != "UnityEngine.CoreModule"
                    && name != "UnityEngine")
                    continue;
                var t = asm.GetType("UnityEngine.Input");
                if (t != null) return t;
            }
            return null;
        }

        public bool Engage()
        {
            if (!_patchTried)
            {
                _patchTried = true;
                _patchedCount = Patch();
            }
            if (_patchedCount == 0) return false;
            s_blocking = true;
            return true;
        }

        public void Maintain()
        {
            // The patches hold for the plugin's lifetime; nothing in-game
            // re-enables this path.
        }

        public void Release()
        {
            s_blocking = false;
        }

        int Patch()
        {
            var count = 0;
            var failures = new List<string>();
            var inputType = InputType();
            if (inputType == null) return 0;
            // DeclaredOnly limits the scan to methods Input itself declares. Non-public ones are
            // included here and then filtered by PrefixFor's name rules.
            foreach (var m in inputType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static
                                                   | BindingFlags.DeclaredOnly))
            {
                var name = PrefixFor(m);
                if (name == null) continue;
                try
                {
                    // Harmony finds the prefix by name on this class, so each string PrefixFor
                    // returns must match a prefix method below exactly.
                    _harmony.Patch(m, prefix: new HarmonyMethod(typeof(LegacyInputLayer), name));
                    count++;
                }
                catch (Exception e)
                {
                    // A failing method is recorded with its exception type and skipped, so the
                    // others still get patched and only successes are counted.
                    failures.Add(m.Name + " (" + e.GetType().Name + ")");
                }
            }
            if (failures.Count > 0)
                _log.LogWarning("Couldn't block some legacy input calls: " + string.Join(", ", failures.ToArray()) + ".");
            return count;
        }

        /// <summary>
        /// Returns the name of the prefix method for m, or null to leave it alone. A bool method
        /// whose name starts with GetKey, GetButton or GetMouseButton matches, so GetKeyDown and
        /// GetMouseButtonUp both get BoolPrefix. Bool properties match only through the getter
        /// names listed in BoolProperties.
        /// </summary>
        static string PrefixFor(MethodInfo m)
        {
            var name = m.Name;
            var t = m.ReturnType;
            // Open generic method definitions and names ending in _Injected are excluded before
            // any other rule is checked.
            if (m.IsGenericMethodDefinition || name.EndsWith("_Injected", StringComparison.Ordinal)) return null;
            if (t == typeof(bool))
            {
                foreach (var p in BoolPrefixes)
                    if (name.StartsWith(p, StringComparison.Ordinal)) return "BoolPrefix";
                return Array.IndexOf(BoolProperties, name) >= 0 ? "BoolPrefix" : null;
            }
            // Float methods need an exact name, so GetAxis and GetAxisRaw match but other
            // float-returning methods don't.
            if (t == typeof(float) && Array.IndexOf(FloatMethods, name) >= 0) return "FloatPrefix";
            if (t == typeof(string) && name == "get_inputString") return "StringPrefix";
            if (t == typeof(Vector2) && name == "get_mouseScrollDelta") return "Vector2Prefix";
            return null;
        }

        /// <summary>
        /// This is a Harmony prefix: returning true runs the original method, and returning false
        /// skips it and hands __result, here false, back to the caller. The three prefixes below
        /// follow the same pattern with 0, an empty string and a zero vector.
        /// </summary>
        static bool BoolPrefix(ref bool __result)
        {
            if (!s_blocking) return true;
            __result = false;
            return false;
        }
        static bool FloatPrefix(ref float __result)
        {
            if (!s_blocking) return true;
            __result = 0f;
            return false;
        }
        static bool StringPrefix(ref string __result)
        {
            if (!s_blocking) return true;
            __result = "";
            return false;
        }
        static bool Vector2Prefix(ref Vector2 __result)
        {
            if (!s_blocking) return true;
            __result = Vector2.zero;
            return false;
        }

        static readonly string[] BoolPrefixes = { "GetKey", "GetButton", "GetMouseButton" };
        static readonly string[] BoolProperties = { "get_anyKey", "get_anyKeyDown" };
        static readonly string[] FloatMethods = { "GetAxis", "GetAxisRaw" };
    }
}
