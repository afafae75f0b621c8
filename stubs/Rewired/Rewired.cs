// Stand-in for Rewired (assembly Rewired_Core), not its code: the members that the plug-in's
// RewiredLayer reaches by reflection. One player is there from the start, with a keyboard, a mouse and
// a joystick map, each of which can be switched off through its enabled flag.
using System.Collections.Generic;
using System.Linq;

namespace Rewired
{
    public enum ControllerType { Keyboard = 0, Mouse = 1, Joystick = 2 }

    public sealed class ControllerMap
    {
        public ControllerMap(ControllerType controllerType) { this.controllerType = controllerType; }

        public ControllerType controllerType { get; }
        public bool enabled { get; set; } = true;
    }

    public sealed class Player
    {
        public sealed class ControllerHelper
        {
            public MapHelper maps { get; } = new MapHelper();
        }

        public sealed class MapHelper
        {
            private readonly List<ControllerMap> _maps = new List<ControllerMap>
            {
                new ControllerMap(ControllerType.Keyboard), new ControllerMap(ControllerType.Mouse),
                new ControllerMap(ControllerType.Joystick),
            };

            public IEnumerable<ControllerMap> GetAllMaps(ControllerType controllerType)
            {
                return _maps.Where(m => m.controllerType == controllerType).ToList();
            }
        }

        public ControllerHelper controllers { get; } = new ControllerHelper();
    }

    public static class ReInput
    {
        public sealed class PlayerHelper
        {
            public IList<Player> AllPlayers { get; } = new List<Player> { new Player() };
        }

        public static bool isReady => true;
        public static PlayerHelper players { get; } = new PlayerHelper();
    }
}
