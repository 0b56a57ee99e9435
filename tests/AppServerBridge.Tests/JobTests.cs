using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using AppServerBridge;
using Xunit;

public class JobTests : IClassFixture<ServerFixture>
{
    readonly ServerFixture server;

    public JobTests(ServerFixture server) => this.server = server;

    static object[] Sql(KPnEntcp bridge, params object[] statementAndValues)
    {
        Assert.Equal(0, bridge.EjecutarSQL(statementAndValues, out object rows, out string error));
        Assert.Equal("", error);
        return (object[])rows;
    }

    [Fact]
    public void ProgramLoginAcceptsAKnownUserAndPassesOnTheRefusal()
    {
        using KPnEntcp bridge = server.Open();

        Assert.Equal(1, bridge.ProgramLogin(new object[] { "ana", "otra" }, out object refused, out string error));
        Assert.Empty((object[])refused);
        Assert.Contains("clave", error);

        Assert.Equal(0, bridge.ProgramLogin(ServerFixture.Login, out object user, out error));
        Assert.Equal(new object[] { "ana" }, user);
        Assert.Equal("", error);

        // A bare string in place of the array is expected to throw a COMException rather than
        // return a code.
        Assert.Throws<COMException>(() => bridge.ProgramLogin("ana", out _, out _));
    }

    [Fact]
    public void ProgramLoginToAPortWhereNothingListensReturnsZeroAndTheFailure()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        using var bridge = new KPnEntcp();
        bridge.Set_Appserver("localhost", port.ToString());
        int result = bridge.ProgramLogin(ServerFixture.Login, out object dataOut, out string error);

        // Unlike a refusal, the unreachable case yields 0, with a dataOut of the integer 0 rather
        // than an array and the port named in the error text.
        Assert.Equal(0, result);
        Assert.Equal(0, dataOut);
        Assert.Contains(port.ToString(), error);
    }

    [Fact]
    public void ReadsAProvider()
    {
        using KPnEntcp bridge = server.Connect();
        Sql(bridge, "CREATE TABLE LECTURA (codigo, nombre)");
        Sql(bridge, "INSERT INTO LECTURA VALUES (@p1, @p2), (@p3, @p4)", 1, "uno", 2, "dos");
        object owner = "dueño";

        Assert.Contains("LECTURA", ((string)bridge.AS_GetProviderNames()).Split(','));
        Assert.Equal(new object[] { "codigo", "nombre" }, bridge.AS_GetParams("LECTURA", ref owner));

        object parameters = DBNull.Value;
        object rows = bridge.AS_GetRecords("LECTURA", 1, out int count, 0, null, ref parameters, ref owner);
        Assert.Equal(new object[] { new object[] { 1L, "uno" } }, rows);
        Assert.Equal(1, count);
        Assert.Equal("", parameters);

        parameters = DBNull.Value;
        // A DBNull parameter arrives as one empty text bound to @p1, so SELECT @p1 gives one row
        // holding "". A scalar 5 arrives as a single value and comes back as 5L.
        Assert.Equal(new object[] { new object[] { "" } }, bridge.AS_GetRecords("LECTURA", -1, out _, 0, "SELECT @p1", ref parameters, ref owner));
        parameters = 5;
        Assert.Equal(new object[] { new object[] { 5L } }, bridge.AS_GetRecords("LECTURA", -1, out _, 0, "SELECT @p1", ref parameters, ref owner));
        Assert.Equal("", parameters);

        Assert.Equal(new object[] { new object[] { 2L, "dos" } }, bridge.AS_RowRequest("LECTURA", 2, 0, ref owner));
        // AS_DataRequest echoes the provider name ahead of the data, and DBNull data again arrives
        // as one empty text.
        Assert.Equal(new object[] { "LECTURA", "" }, bridge.AS_DataRequest("LECTURA", DBNull.Value));
        Assert.Equal(new object[] { "LECTURA", "a", 1 }, bridge.AS_DataRequest("LECTURA", new object[] { "a", 1 }));
        Assert.Equal("dueño", owner);
    }

    [Fact]
    public void WritesAProviderWithApplyUpdates()
    {
        using KPnEntcp bridge = server.Connect();
        Sql(bridge, "CREATE TABLE ESCRITURA (codigo INTEGER PRIMARY KEY, nombre TEXT NOT NULL)");
        object owner = null;

        object none = bridge.AS_ApplyUpdates("ESCRITURA", new object[] { new object[] { 1, "uno" }, new object[] { 2, "dos" } }, 0, out int errors, ref owner);
        Assert.Equal(DBNull.Value, none);
        Assert.Equal(0, errors);

        // MaxErrors -1 sets no limit, so all three rows are tried. Row 1 repeats a key, row 3 has
        // a null name and only row 4 goes in, which gives two messages in row order. With
        // MaxErrors 0 the loop would stop at the first failure, because 1 > 0.
        object[] failed = (object[])bridge.AS_ApplyUpdates("ESCRITURA",
            new object[] { new object[] { 1, "otra vez" }, new object[] { 3, null }, new object[] { 4, "cuatro" } }, -1, out errors, ref owner);
        Assert.Equal(2, errors);
        Assert.Contains("UNIQUE", (string)failed[0]);
        Assert.Contains("NOT NULL", (string)failed[1]);

        object parameters = DBNull.Value;
        Assert.Equal(new object[] { new object[] { 1L, "uno" }, new object[] { 2L, "dos" }, new object[] { 4L, "cuatro" } },
            bridge.AS_GetRecords("ESCRITURA", -1, out _, 0, "", ref parameters, ref owner));
    }

    [Fact]
    public void ExecutesACommandWithParameters()
    {
        using KPnEntcp bridge = server.Connect();
        Sql(bridge, "CREATE TABLE EJECUCION (valor)");
        object parameters = new object[] { "a", "b" }, owner = null;

        bridge.AS_Execute("EJECUCION", "INSERT INTO EJECUCION VALUES (@p1), (@p2)", ref parameters, ref owner);

        Assert.Equal(new object[] { new object[] { "a" }, new object[] { "b" } }, Sql(bridge, "SELECT valor FROM EJECUCION ORDER BY valor"));
        Assert.Equal(new object[] { "a", "b" }, parameters);
    }

    [Fact]
    public void GenericSendsAnArrayOrDBNullAsEmptyText()
    {
        using KPnEntcp bridge = server.Connect();

        // Generic returns the item count and prefixes the session's user and company. This session
        // never called AsignaEmpresa, so the company is null.
        Assert.Equal(2, bridge.Generic(new object[] { "x", 2 }, out object dataOut));
        Assert.Equal(new object[] { "ana", null, "x", 2 }, dataOut);
        // DBNull goes out as one empty-text item, so the count is 1.
        Assert.Equal(1, bridge.Generic(DBNull.Value, out dataOut));
        Assert.Equal(new object[] { "ana", null, "" }, dataOut);
    }

    [Fact]
    public void BuscarFechaServidorReturnsTheServersTime()
    {
        using KPnEntcp bridge = server.Connect();
        DateTime before = DateTime.Now;

        Assert.InRange(bridge.BuscarFechaServidor(), before, DateTime.Now);
    }

    [Fact]
    public void ActualizarSalidasRecordsTheProgramForTheUser()
    {
        using KPnEntcp bridge = server.Connect();

        bridge.ActualizarSalidas("NOM001");
        bridge.ActualizarSalidas("NOM002");

        // SALIDAS is shared by every session, so the LIKE filter and the ordering keep the check
        // to the two rows written here.
        Assert.Equal(new object[] { new object[] { "ana", "NOM001" }, new object[] { "ana", "NOM002" } },
            Sql(bridge, "SELECT usuario, programa FROM SALIDAS WHERE programa LIKE @p1 ORDER BY programa", "NOM%"));
    }

    [Fact]
    public void BuscarPathProgramaArregloReturnsOnePathPerProgram()
    {
        using KPnEntcp bridge = server.Connect();

        bridge.BuscarPathProgramaArreglo(new object[] { "NOM001", "CON002" }, "-v", "A", "ana", out object paths);

        Assert.Equal(new object[] { "programas/NOM001.exe -v", "programas/CON002.exe -v" }, paths);
    }

    [Fact]
    public void GenerarRMTStoresTheItemsAndReturnsTheRow()
    {
        using KPnEntcp bridge = server.Connect();

        int first = bridge.GenerarRMT(new object[] { "a", "b" });
        int second = bridge.GenerarRMT(new object[] { "c" });

        // GenerarRMT returns the new rowid and stores the items joined with |, so the two ids pick
        // out exactly these rows.
        Assert.Equal(new object[] { new object[] { "ana", "a|b" }, new object[] { "ana", "c" } },
            Sql(bridge, "SELECT usuario, datos FROM RMT WHERE rowid IN (@p1, @p2) ORDER BY rowid", first, second));
    }

    [Fact]
    public void AsignaEmpresaSetsTheSessionsCompany()
    {
        using KPnEntcp bridge = server.Connect();
        using KPnEntcp other = server.Connect();

        // The company is held per AppServerService, that is per connection, so a second bridge for
        // the same user still sees null.
        bridge.AsignaEmpresa(new object[] { "EMP01" });

        bridge.Generic(new object[0], out object dataOut);
        Assert.Equal(new object[] { "ana", "EMP01" }, dataOut);
        other.Generic(new object[0], out dataOut);
        Assert.Equal(new object[] { "ana", null }, dataOut);
    }

    [Fact]
    public void EjecutarSQLReturnsTheRowsOrTheError()
    {
        using KPnEntcp bridge = server.Connect();
        Sql(bridge, "CREATE TABLE CONSULTA (codigo, nombre)");
        Sql(bridge, "INSERT INTO CONSULTA VALUES (@p1, @p2), (@p3, @p4)", 1, "uno", 2, null);

        Assert.Equal(new object[] { new object[] { 1L, "uno" }, new object[] { 2L, null } }, Sql(bridge, "SELECT * FROM CONSULTA ORDER BY codigo"));

        Assert.Equal(1, bridge.EjecutarSQL(new object[] { "SELECT * FROM NO_EXISTE" }, out object rows, out string error));
        Assert.Empty((object[])rows);
        Assert.Contains("no such table", error);
    }

    [Fact]
    public void AServerFaultReachesTheCallerAsACOMException()
    {
        using KPnEntcp bridge = server.Open();

        Assert.Contains("ProgramLogin", Assert.Throws<COMException>(() => bridge.BuscarFechaServidor()).Message);
        Assert.Contains("ProgramLogin", Assert.Throws<COMException>(() => bridge.AS_GetProviderNames()).Message);

        Assert.Equal(0, bridge.ProgramLogin(ServerFixture.Login, out _, out _));
        Assert.Contains("SALIDAS", ((string)bridge.AS_GetProviderNames()).Split(','));
    }

    [Fact]
    public void DisposeClosesTheChannel()
    {
        // The bridge is not in a using block, because the test disposes it itself and then expects
        // a later call to surface ObjectDisposedException inside a COMException.
        KPnEntcp bridge = server.Connect();

        bridge.Dispose();

        Assert.Contains("ObjectDisposedException", Assert.Throws<COMException>(() => bridge.Generic(new object[0], out _)).Message);
    }
}
