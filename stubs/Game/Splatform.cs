// Stand-in for the game platform library Splatform (platform user ids).
using System;
namespace Splatform
{
    public readonly struct PlatformUserID : IEquatable<PlatformUserID>
    {
        public static readonly PlatformUserID None = default;
        public readonly string m_platform;
        public readonly string m_userID;
        public PlatformUserID(string platform, string userID) { m_platform = platform; m_userID = userID; }
        public PlatformUserID(string platformAndUserID) { int i = platformAndUserID?.IndexOf('_') ?? -1; m_platform = i > 0 ? platformAndUserID.Substring(0, i) : null; m_userID = i > 0 ? platformAndUserID.Substring(i + 1) : null; }
        public bool IsValid => !string.IsNullOrEmpty(m_platform) && !string.IsNullOrEmpty(m_userID);
        public static bool operator ==(PlatformUserID a, PlatformUserID b) => a.m_platform == b.m_platform && a.m_userID == b.m_userID;
        public static bool operator !=(PlatformUserID a, PlatformUserID b) => !(a == b);
        public bool Equals(PlatformUserID other) => this == other;
        public override bool Equals(object obj) => obj is PlatformUserID o && this == o;
        public override int GetHashCode() => (m_platform ?? "").GetHashCode() ^ (m_userID ?? "").GetHashCode();
        public override string ToString() => IsValid ? m_platform + "_" + m_userID : "None";
    }
}
