// Stand-in for the Unity engine: namespace anchors until their types are written.
namespace UnityEngine { internal static class Anchor { } }
