/*
 * Lists the kinds of value a grid information entry can hold; the enum is serializable so Unity
 * can store it.
 */
namespace UnityEngine.Tilemaps
{
    [System.Serializable]
    internal enum GridInformationType
    {
        Integer, String, Float, Double, UnityObject, Color
    }
}
