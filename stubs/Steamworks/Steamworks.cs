// Stand-in for Steamworks' CSteamID and SteamUser: a plain local account id, no sign-in.
namespace Steamworks
{
    /// <summary>A Steam account id.</summary>
    public struct CSteamID
    {
        public ulong m_SteamID;

        public CSteamID(ulong id)
        {
            m_SteamID = id;
        }

        public override string ToString() => m_SteamID.ToString();
    }

    public static class SteamUser
    {
        /// <summary>The local account's id. A setting the host may change; there is no sign-in.</summary>
        public static ulong LocalId = 76561198000000001UL;

        /// <summary>
        /// Always LocalId here; Steamworks asks the running Steam client.
        /// </summary>
        public static CSteamID GetSteamID() => new CSteamID(LocalId);
    }
}
