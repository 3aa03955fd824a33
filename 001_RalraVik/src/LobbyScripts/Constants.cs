namespace LobbyScripts
{
    public static class Constants
    {
        /// <summary>The server's HTTP address; the same setting as RalraVikGlobals.ApiBaseUrl.</summary>
        public static string MAINURL
        {
            get { return RalraVikGlobals.ApiBaseUrl; }
        }
    }
}
