namespace AlbeDor.WebCore
{
    /// <summary>
    /// The signed-in cloud session that the API classes call through: the user, the account and the
    /// servers of the current connection. The login code sets User, Account and CurAcsSvrInfo.
    /// </summary>
    public static class Acs
    {
        public static AcsUser User { get; set; }

        public static AcsAccount Account { get; set; }

        public static AcsSvrInfo CurAcsSvrInfo { get; set; }

        /// <summary>
        /// True once a user and an account are signed in and the core server's address is known.
        /// </summary>
        public static bool Connected => User != null && Account != null && CoreApiCall != null;

        public static ApiCall CoreApiCall => CurAcsSvrInfo?.CoreApiCall;

        public static ApiCall AppApiCall => CurAcsSvrInfo?.AppApiCall;
    }
}
