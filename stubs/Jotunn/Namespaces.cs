// Stand-in for Jotunn: namespace anchors until their types are written.
namespace Jotunn.Configs { internal static class Anchor { } }
namespace Jotunn.Entities { internal static class Anchor { } }
namespace Jotunn.Extensions { internal static class Anchor { } }
namespace Jotunn.Managers { internal static class Anchor { } }
namespace Jotunn.Utils { internal static class Anchor { } }
