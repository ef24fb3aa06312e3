// Stand-in for the Unity engine: namespace anchors until their types are written.
namespace UnityEngine { internal static class Anchor { } }
namespace UnityEngine.UI { internal static class Anchor { } }
namespace UnityEngine.Rendering { internal static class Anchor { } }
namespace UnityEngine.Audio { internal static class Anchor { } }
namespace UnityEngine.SceneManagement { internal static class Anchor { } }
namespace TMPro { internal static class Anchor { } }
