/*
 * An open popup's id and window, with the mouse position and frame at opening.
 */
using ReConfig.Platform;
using ReConfig.UI.Fonts;
using UnityEngine;

namespace ReConfig.UI
{
    internal struct PopupRef
    {
        public uint Id;
        public Vec2 OpenMousePos;
        public int OpenFrame;
        public Window Window;
    }
}
