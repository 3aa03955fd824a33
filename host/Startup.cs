using SocketIO;
using UnityEngine;

namespace RalraVik.Host
{
    /// <summary>What the player has set up before the first scene: the socket to the server and the saved login.</summary>
    public static class Startup
    {
        /// <summary>
        /// Points the session at the server: a kept "SocketIOComponents" object holds the socket with
        /// the server's address, the HTTP calls use the same address, and the token is saved as the
        /// login scene would have left it.
        /// </summary>
        public static void Configure(string server, string token)
        {
            server = server.TrimEnd('/');
            RalraVikGlobals.ApiBaseUrl = server;
            RalraVikGlobals.AuthToken = token;
            var sockets = new GameObject("SocketIOComponents");
            Object.DontDestroyOnLoad(sockets);
            sockets.AddComponent<SocketIOComponent>().url = server;
        }
    }
}
