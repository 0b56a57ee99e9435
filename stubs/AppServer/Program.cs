// Stand-in for the application server: starts the net.tcp host on 127.0.0.1.
// Usage: AppServer <port> <user>:<password> [<user>:<password>…] [--idle <seconds>]
using System;
using System.Linq;
using System.Threading;
using AppServer;

int idleAt = Array.IndexOf(args, "--idle");
int idle = idleAt > 0 ? int.Parse(args[idleAt + 1]) : 0;
var users = args.Skip(1).Take((idleAt < 0 ? args.Length : idleAt) - 1).Select(a => a.Split(':', 2)).ToDictionary(p => p[0], p => p[1]);
using var host = new NetTcpHost(int.Parse(args[0]), users, idle);
Console.WriteLine($"Application server stand-in ready on net.tcp://127.0.0.1:{host.Port}/");
Thread.Sleep(Timeout.Infinite);
