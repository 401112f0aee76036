namespace EvleDor.Core.Ai.Providers
{
    /// <summary>
    /// The signed-in Microsoft session the sign-in engine borrows tokens from. The host registers
    /// it once it has one; until then engines built for sign-in report it unavailable.
    /// </summary>
    public static class EngineSignIn
    {
        private static volatile ITokenSource _current;

        /// <summary>Null until a host registers its session.</summary>
        public static ITokenSource Current
        {
            get { return _current; }
        }

        /// <summary>The latest registration wins.</summary>
        public static void Register(ITokenSource signIn)
        {
            _current = signIn;
        }
    }
}
