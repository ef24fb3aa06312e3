// Stand-in for BepInEx: namespace anchors until their types are written.
namespace BepInEx { internal static class Anchor { } }
namespace BepInEx.Configuration { internal static class Anchor { } }
