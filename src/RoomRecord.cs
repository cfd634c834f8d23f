namespace HopSlash
{
    /// <summary>
    /// Player-limit bounds of a room; the same 2..64 range that LobbyRules.ValidateSettings accepts.
    /// </summary>
    public static class RoomRecord
    {
        public const int MinimumLimit = 2;
        public const int MaxMembers = MatchRules.MaximumPlayers;
    }
}
