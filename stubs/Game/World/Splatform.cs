// Stand-in for the game's platform layer namespace (Splatform); own code, written from the plug-in's callers.
namespace Splatform
{
    public struct PlatformUserID
    {
        public string m_platform;
        public string m_userID;
        public PlatformUserID(string platform, string userID) { m_platform = platform; m_userID = userID; }
        public override string ToString() => m_platform == null ? "" : m_platform + "_" + m_userID;
    }
}
