/*
 * Holds GroupResult, a set of hover, activation and edit flags with a rectangle, and Icons,
 * strings of one private-use code point each.
 */
namespace ReConfig.UI
{
    public struct GroupResult
    {
        public bool Hovered;
        public bool Active;
        public bool Deactivated;
        public bool Edited;
        public bool Activated;
        public RectF Rect;
    }

    public static class Icons
    {
        public const string Cancel = "\uF00D", Ok = "\uF00C", Search = "\uF002", Undo = "\uF0E2",
            Refresh = "\uF021", Folder = "\uF114", File = "\uF016", Floppy = "\uF0C7",
            Plus = "\uF067", Minus = "\uF068", Warning = "\uF071", Info = "\uF129",
            Question = "\uF128", Cog = "\uF013", Keyboard = "\uF11C", Copy = "\uF0C5",
            Pencil = "\uF040", Eye = "\uF06E", Exclamation = "\uF12A", Bars = "\uF0C9",
            Circle = "\uF111", CircleO = "\uF10C", Plug = "\uF1E6", Lock = "\uF023";

        /// <summary>
        /// Every icon constant above lies in this range; for example, F1E6 is between F000 and
        /// F8FF.
        /// </summary>
        public const int First = 0xF000, Last = 0xF8FF;
    }
}
