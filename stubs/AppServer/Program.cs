// Stand-in for the application server, which these machines lack: it serves IKGnPatagWCF over
// net.tcp on 127.0.0.1. Start: dotnet run --project stubs/AppServer -- PORT [IDLE_SECONDS]
using System;
using System.Threading;

using var server = new AppServer.Server(int.Parse(args[0]), args.Length > 1 ? int.Parse(args[1]) : 600, Console.Out);
Thread.Sleep(Timeout.Infinite);
