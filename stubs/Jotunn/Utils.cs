// Stand-in for Jotunn.Utils: the NetworkCompatibility attribute and its enums.
namespace Jotunn.Utils
{
public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
public enum VersionStrictness { None, Major, Minor, Patch }
[System.AttributeUsage(System.AttributeTargets.Class)] public sealed class NetworkCompatibility : System.Attribute { public NetworkCompatibility(CompatibilityLevel enforce, VersionStrictness strictness) { EnforceModOnClients = enforce; VersionStrictness = strictness; } public CompatibilityLevel EnforceModOnClients { get; } public VersionStrictness VersionStrictness { get; } }
}
