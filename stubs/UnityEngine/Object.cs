// Stand-in for the Unity engine (not Unity's code): objects and behaviours. A MonoBehaviour's
// messages (Awake, Update, OnGUI, ...) are called by GameLoop, as Unity calls them.
namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61,
    }

    public class Object
    {
        public string name { get; set; }
        public HideFlags hideFlags { get; set; }

        /// <summary>Nothing here holds native resources, so there is nothing to free.</summary>
        public static void Destroy(Object obj) { }
    }

    public class MonoBehaviour : Object
    {
        public bool useGUILayout { get; set; } = true;
    }
}
