/*
 * Blocks keyboard and mouse input in Rewired by switching off every enabled keyboard and mouse
 * controller map of every player, reached through reflection. TryCreate scans loaded assemblies
 * for one that exposes ReInput and a ControllerType enum with Keyboard and Mouse values. Engage
 * and Maintain both run TurnOff, which walks ReInput.players.AllPlayers and asks each player's
 * controllers.maps for all maps of each of the two controller types. It disables and records the
 * maps that are still enabled, and Release enables the recorded maps again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ReConfig.Platform.Blocking
{
    // Rewired: turn the keyboard and mouse maps' enabled flag off on every
    // player (reversible on release), without touching joystick maps.
    // Reflection throughout: Rewired isn't referenced at compile time.
    internal sealed class RewiredLayer : IBlockLayer
    {
        readonly PropertyInfo _isReady;
        readonly PropertyInfo _players;
        /// <summary>
        /// Boxed Keyboard and Mouse values of the ControllerType enum, each passed in turn as the
        /// argument to GetAllMaps.
        /// </summary>
        readonly object[] _controllerTypes;
        /// <summary>
        /// Resolved lazily from the first maps object seen and then reused for every player;
        /// _enabled is cached the same way from the first map.
        /// </summary>
        MethodInfo _getAllMaps;
        PropertyInfo _enabled;
        readonly List<object> _turnedOff = new List<object>();

        RewiredLayer(Type reInput, Type controllerType)
        {
            _isReady = reInput.GetProperty("isReady", BindingFlags.Public | BindingFlags.Static);
            _players = reInput.GetProperty("players", BindingFlags.Public | BindingFlags.Static);
            // TryCreate checks both names with Enum.IsDefined before calling this constructor, so
            // these parses find their values.
            _controllerTypes = new[] { Enum.Parse(controllerType, "Keyboard"), Enum.Parse(controllerType, "Mouse") };
        }

        public static RewiredLayer TryCreate()
        {
            // The assembly's name varies between Rewired versions, so match
            // its prefix.
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (!asm.GetName().Name.StartsWith("Rewired", StringComparison.Ordinal)) continue;
                Type reInput, controllerType;
                // A lookup that throws for one assembly moves the search on to the next candidate
                // instead of ending it.
                try { reInput = asm.GetType("Rewired.ReInput"); controllerType = asm.GetType("Rewired.ControllerType"); }
                catch (Exception) { continue; }
                if (reInput == null || controllerType == null || !controllerType.IsEnum
                    || !Enum.IsDefined(controllerType, "Keyboard") || !Enum.IsDefined(controllerType, "Mouse"))
                    continue;
                var layer = new RewiredLayer(reInput, controllerType);
                if (layer._isReady == null || layer._players == null) continue;
                return layer;
            }
            return null;
        }

        public string Name { get { return "Rewired keyboard and mouse maps"; } }

        public bool Engage()
        {
            TurnOff();
            return true;
        }

        /// <summary>
        /// Repeated passes catch maps added or re-enabled since the last one, such as those of a
        /// newly joined player. Maps that are still off fail IsEnabled and aren't recorded again.
        /// </summary>
        public void Maintain() { TurnOff(); }

        public void Release()
        {
            foreach (var map in _turnedOff)
            {
                // Each map is enabled inside its own try, so one failure doesn't stop the rest,
                // and the list is cleared afterwards.
                try { SetEnabled(map, true); }
                catch (Exception) { }
            }
            _turnedOff.Clear();
        }

        void TurnOff()
        {
            var ready = _isReady.GetValue(null, null);
            // Players and maps are only touched once ReInput reports ready. A null or non-bool
            // value counts as not ready.
            if (!(ready is bool) || !(bool)ready)
                return;
            var players = Member(_players.GetValue(null, null), "AllPlayers") as System.Collections.IEnumerable;
            if (players == null) return;
            foreach (var player in players)
            {
                var maps = Member(Member(player, "controllers"), "maps");
                if (maps == null) continue;
                var getAllMaps = _getAllMaps ??
                    (_getAllMaps = maps.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                        .FirstOrDefault(m => m.Name == "GetAllMaps" && !m.IsGenericMethodDefinition
                            && m.GetParameters().Length == 1
                            && m.GetParameters()[0].ParameterType == _controllerTypes[0].GetType()));
                if (getAllMaps == null) continue;
                foreach (var type in _controllerTypes)
                {
                    var subset = getAllMaps.Invoke(maps, new[] { type }) as System.Collections.IEnumerable;
                    if (subset == null) continue;
                    foreach (var map in subset)
                    {
                        if (map == null || !IsEnabled(map)) continue;
                        SetEnabled(map, false);
                        _turnedOff.Add(map);
                    }
                }
            }
        }

        /// <summary>
        /// Reads a public instance property called name, falling back to a public field of that
        /// name. A null target or a missing member yields null, so a chain such as
        /// Member(Member(player, "controllers"), "maps") stops quietly at the first gap.
        /// </summary>
        static object Member(object target, string name)
        {
            if (target == null) return null;
            var type = target.GetType();
            var p = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            if (p != null) return p.GetValue(target, null);
            var f = type.GetField(name, BindingFlags.Public | BindingFlags.Instance);
            return f == null ? null : f.GetValue(target);
        }

        /// <summary>
        /// Caches the first public, writable bool property called enabled. If the map type has
        /// none, IsEnabled reports false and SetEnabled does nothing, so no map is ever recorded.
        /// </summary>
        PropertyInfo EnabledProperty(object map)
        {
            return _enabled ?? (_enabled = map.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(p => p.Name == "enabled" && p.PropertyType == typeof(bool) && p.CanWrite));
        }

        bool IsEnabled(object map)
        {
            var p = EnabledProperty(map);
            return p != null && (bool)p.GetValue(map, null);
        }

        void SetEnabled(object map, bool value)
        {
            var p = EnabledProperty(map);
            if (p != null) p.SetValue(map, value, null);
        }
    }
}
