// The stand-in for the cloud server: its start.
// dotnet run --project stubs/CloudServer -- --port PORT --root DIR --token TOKEN [--user NAME]
//     [--other-token TOKEN2] [--other-user NAME2] [--poll-ms N] [--quota-gb N]
// Runs until standard input closes or Ctrl-C.
using System;
using System.Threading;

namespace CloudStub
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 0;
            string root = null, token = null, user = "owner", otherToken = null, otherUser = "colleague";
            int pollMs = 5000;
            long quotaGB = 10;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string v = args[i + 1];
                switch (args[i])
                {
                    case "--port": port = int.Parse(v); break;
                    case "--root": root = v; break;
                    case "--token": token = v; break;
                    case "--user": user = v; break;
                    case "--other-token": otherToken = v; break;
                    case "--other-user": otherUser = v; break;
                    case "--poll-ms": pollMs = int.Parse(v); break;
                    case "--quota-gb": quotaGB = long.Parse(v); break;
                    default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
                }
            }
            if (port == 0 || string.IsNullOrEmpty(root) || string.IsNullOrEmpty(token))
            {
                Console.Error.WriteLine("usage: CloudServer --port PORT --root DIR --token TOKEN [--user NAME] [--other-token TOKEN2] [--other-user NAME2] [--poll-ms N] [--quota-gb N]");
                return 2;
            }

            CloudServer server = new CloudServer(port, root, token, user, otherToken, otherUser);
            server.PollMs = pollMs;
            server.QuotaGB = quotaGB;
            server.Start();
            Console.WriteLine("stand-in cloud on http://127.0.0.1:" + port + "/ serving " + server.Root);

            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            Thread stdin = new Thread(() =>
            {
                while (Console.In.ReadLine() != null)
                {
                }
                stop.Set();
            });
            stdin.IsBackground = true;
            stdin.Start();

            stop.WaitOne();
            server.Stop();
            Console.WriteLine("stand-in cloud stopped");
            return 0;
        }
    }
}
