// Plays the Delphi client: logs in, asks the server's date and runs one SQL statement.
// Arguments: host port user password sql
using System;
using KEdCaldeBD;

var kedCalde = new KEdCalde();
kedCalde.Set_Appserver(args[0], args[1]);
// A server that can't be reached still returns 0 and puts the message in error, so both are
// checked.
if (kedCalde.ProgramLogin(new object[] { args[2], args[3] }, out object usuario, out string error) != 0 || error != "")
{
    Console.WriteLine(error);
    return;
}
Console.WriteLine("Usuario: " + string.Join(", ", (object[])usuario));
Console.WriteLine("Fecha del servidor: " + kedCalde.BuscarFechaServidor());
if (kedCalde.EjecutarSQL(new object[] { args[4] }, out object filas, out error) != 0)
    Console.WriteLine(error);
else
    foreach (object[] fila in (object[])filas)
        Console.WriteLine(string.Join(" | ", fila));
kedCalde.Dispose();
