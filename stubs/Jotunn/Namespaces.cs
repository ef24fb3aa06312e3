// Stand-in for Jotunn: anchors for namespaces the plug-in imports that hold none of the types it uses.
namespace Jotunn.Extensions { internal static class Anchor { } }
