using System.Runtime.InteropServices;
using System.Threading;
using AppServerBridge;
using Xunit;

/// <summary>The stand-in drops a session that is silent for a second, as a server's session timeout does.</summary>
public class IdleServerFixture : ServerFixture
{
    public IdleServerFixture() : base(1) { }
}

public class ReconnectTests : IClassFixture<IdleServerFixture>
{
    const string Inactivity = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
    readonly IdleServerFixture server;

    public ReconnectTests(IdleServerFixture server) => this.server = server;

    /// <summary>
    /// Two seconds is twice the idle limit, so the server has closed the connection by then.
    /// </summary>
    static void WaitForTheDrop() => Thread.Sleep(2000);

    [Fact]
    public void AfterADroppedSessionSomeCallsReconnectAndOthersReport()
    {
        using KPnEntcp bridge = server.Connect();

        WaitForTheDrop();
        Assert.Equal(0, bridge.EjecutarSQL(new object[] { "SELECT @p1", 7 }, out object rows, out _));
        Assert.Equal(new object[] { new object[] { 7L } }, rows);

        WaitForTheDrop();
        object parameters = 8, owner = null;
        Assert.Equal(new object[] { new object[] { 8L } }, bridge.AS_GetRecords("", -1, out _, 0, "SELECT @p1", ref parameters, ref owner));

        WaitForTheDrop();
        parameters = new object[] { "x" };
        Assert.Throws<COMException>(() => bridge.AS_Execute("", "SELECT @p1", ref parameters, ref owner));
        // Generic is expected to fail with the exception's type name followed directly by the
        // inactivity text.
        string message = Assert.Throws<COMException>(() => bridge.Generic(new object[0], out _)).Message;
        Assert.StartsWith("System.ServiceModel.", message);
        Assert.EndsWith("Exception" + Inactivity, message);
    }
}
