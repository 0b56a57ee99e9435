using System;
using System.Collections.Generic;
using AppServer;
using AppServerBridge;
using Xunit;

/// <summary>The stand-in application server, in-process on a free loopback port, with one user.</summary>
public class ServerFixture : IDisposable
{
    public static readonly object[] Login = { "ana", "clave" };

    public readonly NetTcpHost Host;

    public ServerFixture() : this(0) { }

    protected ServerFixture(int idleSeconds) =>
        Host = new NetTcpHost(0, new Dictionary<string, string> { ["ana"] = "clave" }, idleSeconds);

    /// <summary>The component as a desktop program sets it up: pointed at the server, not logged in.</summary>
    public KPnEntcp Open()
    {
        var bridge = new KPnEntcp();
        bridge.Set_Appserver("localhost", Host.Port.ToString());
        return bridge;
    }

    public KPnEntcp Connect()
    {
        KPnEntcp bridge = Open();
        Assert.Equal(0, bridge.ProgramLogin(Login, out _, out _));
        return bridge;
    }

    public void Dispose() => Host.Dispose();
}
