namespace SandevistanFX
{
    // Fixed queues for our own renderers, so they can't swap order with each other as materials are rebuilt.
    internal static class RenderOrder
    {
        public const int GradeTint     = 3990;
        public const int GradeGlow     = 3991;
        public const int Afterimage    = 4550;
        private const int OthersBase   = 4000;

        // Maps a player material's own queue (negative treated as 2000, capped at 5000) onto 4000-5000.
        public static int PlayerQueue(int originalQueue)
        {
            if (originalQueue < 0)
                originalQueue = 2000;
            if (originalQueue > 5000)
                originalQueue = 5000;
            // Dividing by 5 keeps the relative order of player materials while putting them all
            // after the grade at 3990-3991.
            return OthersBase + originalQueue / 5;
        }
    }
}
