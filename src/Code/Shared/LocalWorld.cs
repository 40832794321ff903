namespace Code.Shared
{
    /// this client's current world; StyleId is the art it shows, which
    /// may stand in for another game's world
    public static class LocalWorld
    {
        public static GameType Game { get; private set; }
        /// server id of the ground entity the player stands on
        public static byte StandingServerId;

        public static GameType? ViewOverride;
        public static byte? ViewServerIdOverride;
        /// the world whose art is drawn
        public static byte StyleId => (byte)(ViewOverride ?? Game);

        public static void Set(GameType game) => Game = game;
    }
}
