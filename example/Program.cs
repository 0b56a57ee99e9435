// Does what a desktop program does with the component through COM: points it at the application
// server, logs in, runs a few calls and prints each result.
// Usage: dotnet run --project example -- <host> <port> <user> <password> [<program code>]
using System;
using AppServerBridge;

if (args.Length < 4)
{
    Console.Error.WriteLine("usage: Example <host> <port> <user> <password> [<program code>]");
    return 2;
}

var bridge = new KPnEntcp();
bridge.Set_Appserver(args[0], args[1]);
// A refused login returns 1; an unreachable server returns 0 with the failure's text.
if (bridge.ProgramLogin(new object[] { args[2], args[3] }, out object user, out string error) != 0 || error != "")
{
    Console.WriteLine("Login failed: " + error);
    return 1;
}
Console.WriteLine("Logged in as: " + string.Join(", ", (object[])user));
Console.WriteLine("Server date: " + bridge.BuscarFechaServidor());

foreach (object[] statement in new[]
{
    new object[] { "CREATE TABLE IF NOT EXISTS CLIENTES (codigo INTEGER, nombre TEXT)" },
    new object[] { "INSERT INTO CLIENTES VALUES (@p1, @p2), (@p3, @p4)", 1, "Ana Pérez", 2, "Luis Gómez" },
})
{
    int result = bridge.EjecutarSQL(statement, out _, out error);
    Console.WriteLine($"EjecutarSQL {statement[0]}: {result} {error}");
}

Console.WriteLine("Providers: " + bridge.AS_GetProviderNames());
object parameters = DBNull.Value, owner = null;
object[] rows = (object[])bridge.AS_GetRecords("CLIENTES", -1, out int count, 0, "", ref parameters, ref owner);
Console.WriteLine($"CLIENTES, {count} rows:");
foreach (object[] row in rows)
    Console.WriteLine("  " + string.Join(" | ", row));

string program = args.Length > 4 ? args[4] : "EJEMPLO";
bridge.ActualizarSalidas(program);
Console.WriteLine("Exit recorded for program " + program);
bridge.Dispose();
return 0;
