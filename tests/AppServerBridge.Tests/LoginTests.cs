using System.Net;
using System.Net.Sockets;
using AppServerBridge;
using Xunit;

public class UnreachableServerTests
{
    [Fact]
    public void ProgramLoginToAPortWhereNothingListensReturnsZeroAndTheFailure()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        using var bridge = new KPnEntcp();
        bridge.Set_Appserver("localhost", port.ToString());
        int result = bridge.ProgramLogin(new object[] { "ana", "clave" }, out object dataOut, out string error);

        Assert.Equal(0, result);
        Assert.Equal(0, dataOut);
        Assert.Contains(port.ToString(), error);
    }
}
