// The game server stand-in for the tests and the console start, not the real server.
using System;
using System.Globalization;
using System.IO;

namespace GameServer
{
    /// <summary>Console start: runs the stand-in server until Ctrl+C or SIGTERM.</summary>
    public static class Program
    {
        /// <summary>
        /// Options: <c>--port N</c> (or GAMESERVER_PORT, default 5080) and
        /// <c>--start-balance B</c> (or GAMESERVER_START_BALANCE, default 1000).
        /// </summary>
        public static int Main(string[] args)
        {
            int port;
            double startBalance;
            try
            {
                port = int.Parse(Setting(args, "--port", "GAMESERVER_PORT") ?? GameServerHost.DefaultPort.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                var balance = Setting(args, "--start-balance", "GAMESERVER_START_BALANCE");
                startBalance = balance == null ? GameServerHost.DefaultStartBalance : double.Parse(balance, CultureInfo.InvariantCulture);
            }
            catch (FormatException e)
            {
                Console.Error.WriteLine("GameServer: " + e.Message + " Usage: GameServer [--port N] [--start-balance B]");
                return 2;
            }

            GameServerHost started;
            try
            {
                started = GameServerHost.Start(port, startBalance, GameModules.CreateAll());
            }
            catch (IOException e)
            {
                // Mostly "address already in use": one line is enough to act on.
                Console.Error.WriteLine("GameServer: cannot listen on 127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + ": " + e.Message);
                return 1;
            }
            using (var host = started)
            {
                Console.WriteLine("Game server stand-in listening on " + host.BaseUrl + " (socket.io at /socket.io/, start balance " +
                                  startBalance.ToString(CultureInfo.InvariantCulture) + ")");
                host.WaitForShutdown();
            }
            return 0;
        }

        /// <summary>"--name value" or "--name=value" from the command line, else the environment variable, else null.</summary>
        private static string Setting(string[] args, string name, string environmentVariable)
        {
            for (var i = 0; i < args.Length; i++)
            {
                if (args[i] == name)
                {
                    if (i + 1 >= args.Length) throw new FormatException(name + " needs a value.");
                    return args[i + 1];
                }
                if (args[i].StartsWith(name + "=", StringComparison.Ordinal)) return args[i].Substring(name.Length + 1);
            }
            var value = Environment.GetEnvironmentVariable(environmentVariable);
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
    }
}
