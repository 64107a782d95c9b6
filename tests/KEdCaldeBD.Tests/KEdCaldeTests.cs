/*
 * Runs end-to-end tests of KEdCalde against a separate server process started under mono. The
 * xUnit class fixture starts one server for the whole test class, and one test starts a
 * short-lived server with a two-second idle limit. Each test opens its own client with
 * Set_Appserver and, through Conectar, logs in as ADMIN, so every client has its own session on
 * the server. All tests share the server's in-memory database, and rows they insert stay there.
 * The inserting tests use key values (100, 200, 201) and company codes (70, 80) that no other
 * assertion reads. Integer columns are expected back as long, as in 1L.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using KEdCaldeBD;
using Xunit;

namespace KEdCaldeBD.Tests
{
    // Starts the stand-in application server with mono on a free port and kills it at the end.
    public sealed class Servidor : IDisposable
    {
        /// <summary>
        /// A field initializer runs before the constructor body, so the port is ready when the
        /// process is started with it on its command line.
        /// </summary>
        public readonly string Puerto = PuertoLibre();
        private readonly Process proceso;

        /// <summary>
        /// 600 seconds is also the server's own idle default when no second argument is given.
        /// </summary>
        public Servidor() : this(600) { }

        internal Servidor(int segundosInactividad)
        {
            // Climbs five folders from the test output to the repository root, then into the
            // server's net48 Debug build, which must already be built.
            string exe = Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/KEdCaldeWCF/bin/Debug/net48/KEdCaldeWCF.exe");
            // Output is redirected so that the constructor can block on the first line the server
            // prints. The server prints that listening line only after its host is open.
            proceso = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {Puerto} {segundosInactividad}") { RedirectStandardOutput = true });
            // A null line means the process closed its output without printing. Throwing keeps the
            // fixture from handing out a port that has no listener.
            if (proceso.StandardOutput.ReadLine() == null)
                throw new InvalidOperationException("the stand-in server did not start");
        }

        public static string PuertoLibre()
        {
            // Port 0 makes the OS choose a free loopback port. Stopping the listener releases that
            // port, and only its number is returned.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int puerto = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return puerto.ToString();
        }

        public void Dispose()
        {
            // The server sleeps forever after it starts, so it has to be killed. Waiting for it to
            // exit makes sure it is gone before the fixture is dropped.
            proceso.Kill();
            proceso.WaitForExit();
        }
    }

    public class KEdCaldeTests : IClassFixture<Servidor>
    {
        private readonly Servidor servidor;
        /// <summary>
        /// Passed by ref as OwnerData to the AS_ calls; no assertion reads it.
        /// </summary>
        private object owner = null;

        public KEdCaldeTests(Servidor servidor)
        {
            this.servidor = servidor;
        }

        /// <summary>
        /// Each call creates a new client, and so a new server session. A failed login makes the
        /// test fail here.
        /// </summary>
        private static KEdCalde Conectar(string puerto)
        {
            var kedCalde = new KEdCalde();
            kedCalde.Set_Appserver("localhost", puerto);
            Assert.Equal(0, kedCalde.ProgramLogin(new object[] { "ADMIN", "kactus" }, out _, out _));
            return kedCalde;
        }

        /// <summary>
        /// sql[0] is the statement and the remaining items are its parameters, bound to its ? marks
        /// in order. A return other than 0 fails the test.
        /// </summary>
        private static object[] Filas(KEdCalde kedCalde, params object[] sql)
        {
            Assert.Equal(0, kedCalde.EjecutarSQL(sql, out object filas, out _));
            return (object[])filas;
        }

        [Fact]
        public void ProgramLogin_ReturnsTheUsersData()
        {
            using var kedCalde = new KEdCalde();
            kedCalde.Set_Appserver("localhost", servidor.Puerto);
            Assert.Equal(0, kedCalde.ProgramLogin(new object[] { "JPEREZ", "clave1" }, out object datos, out string error));
            // The expected row holds the user's code, name and type, in the order the server's
            // login query selects them.
            Assert.Equal(new object[] { "JPEREZ", "Juan Perez", "U" }, (object[])datos);
            Assert.Equal("", error);
        }

        [Fact]
        public void Generic_ReturnsTheCompanyAndItems()
        {
            using var kedCalde = Conectar(servidor.Puerto);
            kedCalde.AsignaEmpresa(new object[] { "EMP01" });
            // Generic returns the number of items sent, here 2. Its output starts with the
            // logged-in user and the company set just before, followed by the items.
            Assert.Equal(2, kedCalde.Generic(new object[] { "a", 5 }, out object salida));
            Assert.Equal(new object[] { "ADMIN", "EMP01", "a", 5 }, (object[])salida);
        }

        [Fact]
        public void BuscarFechaServidor_IsNow()
        {
            using var kedCalde = Conectar(servidor.Puerto);
            var fecha = kedCalde.BuscarFechaServidor();
            // The server answers with its local DateTime.Now on the same machine, so a one-minute
            // margin each side covers the call time.
            Assert.InRange(fecha, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void ActualizarSalidas_AddsARow()
        {
            using var kedCalde = Conectar(servidor.Puerto);
            kedCalde.ActualizarSalidas("NMLIQUID");
            var filas = Filas(kedCalde, "SELECT COD_USUA FROM SALIDAS WHERE COD_PROG = ?", "NMLIQUID");
            // ActualizarSalidas returns nothing, so the row is read back through SQL. The server
            // records the session's user, so the ADMIN login from Conectar is expected.
            Assert.Equal("ADMIN", ((object[])Assert.Single(filas))[0]);
        }

        [Fact]
        public void BuscarPathProgramaArreglo_ReturnsThePaths()
        {
            using var kedCalde = Conectar(servidor.Puerto);
            kedCalde.BuscarPathProgramaArreglo(new object[] { "NMCONTRA", "BIEMPLEA" }, "", "A", "ADMIN", out object paths);
            // One path is returned per code, in the order the codes were sent.
            Assert.Equal(new object[] { @"Nomina\Contratos", @"Basico\Empleados" }, (object[])paths);
        }

        [Fact]
        public void GenerarRMT_StoresTheData()
        {
            using var kedCalde = Conectar(servidor.Puerto);
            // The returned number is the new RMT row's id and is used to find that row. The items
            // are stored joined by '|', so "x", "y" becomes "x|y".
            int id = kedCalde.GenerarRMT(new object[] { "x", "y" });
            var fila = (object[])Assert.Single(Filas(kedCalde, "SELECT COD_USUA, DATOS FROM RMT WHERE ID = ?", id));
            Assert.Equal(new object[] { "ADMIN", "x|y" }, fila);
        }

        [Fact]
        public void EjecutarSQL_InsertsAndSelects()
        {
            using var kedCalde = Conectar(servidor.Puerto);
            // An INSERT yields no rows, so Filas gives an empty array.
            Assert.Empty(Filas(kedCalde, "INSERT INTO EMPLEADOS VALUES (?, ?, ?)", 100, "Eva Ruiz", 70));
            var fila = (object[])Assert.Single(Filas(kedCalde, "SELECT NOM_EMPL FROM EMPLEADOS WHERE COD_EMPR = ?", 70));
            Assert.Equal("Eva Ruiz", fila[0]);
        }

        [Fact]
        public void ReadingAProvider()
        {
            using var kedCalde = Conectar(servidor.Puerto);
            object parametros = new object[0];
            // Count 2 limits the result to the first two rows. With a null CommandText, the test
            // expects the whole table named by ProviderName to be read.
            var filas = (object[])kedCalde.AS_GetRecords("EMPLEADOS", 2, out int recs, 0, null, ref parametros, ref owner);
            Assert.Equal(2, recs);
            Assert.Equal(new object[] { 1L, "Ana Gomez", 10L }, (object[])filas[0]);

            parametros = new object[] { 20 };
            // Count -1 means no limit, and the single ? is bound from parametros.
            filas = (object[])kedCalde.AS_GetRecords("EMPLEADOS", -1, out recs, 0, "SELECT NOM_EMPL FROM EMPLEADOS WHERE COD_EMPR = ?", ref parametros, ref owner);
            Assert.Equal("Marta Diaz", ((object[])Assert.Single(filas))[0]);
            // After the call, parametros is expected back as an empty string instead of the array
            // that was passed in.
            Assert.Equal("", parametros);

            // AS_GetParams is expected to list the table's column names in table order.
            Assert.Equal(new object[] { "COD_EMPL", "NOM_EMPL", "COD_EMPR" }, (object[])kedCalde.AS_GetParams("EMPLEADOS", ref owner));
            // AS_RowRequest matches on the table's first column, so Row 2 selects the row whose
            // COD_EMPL is 2.
            Assert.Equal(new object[] { 2L, "Luis Rojas", 10L }, (object[])kedCalde.AS_RowRequest("EMPLEADOS", 2, 0, ref owner));
        }

        [Fact]
        public void AS_ApplyUpdates_WritesTheRows()
        {
            using var kedCalde = Conectar(servidor.Puerto);
            var delta = new object[] { new object[] { 200, "Pedro Sanz", 80 }, new object[] { 201, "Rosa Vega", 80 } };
            // A batch with no errors is expected to return DBNull.Value, not null.
            Assert.Equal(DBNull.Value, kedCalde.AS_ApplyUpdates("EMPLEADOS", delta, 0, out int errores, ref owner));
            Assert.Equal(0, errores);
            Assert.Equal(2, Filas(kedCalde, "SELECT * FROM EMPLEADOS WHERE COD_EMPR = ?", 80).Length);
        }

        [Fact]
        public void AS_Execute_ReturnsTheRowsChanged()
        {
            using var kedCalde = Conectar(servidor.Puerto);
            object parametros = 10;
            kedCalde.AS_Execute("EMPLEADOS", "UPDATE EMPLEADOS SET NOM_EMPL = NOM_EMPL WHERE COD_EMPR = ?", ref parametros, ref owner);
            // On return, parametros holds the number of rows the UPDATE changed: the two rows of
            // company 10.
            Assert.Equal(2, parametros);
        }

        [Fact]
        public void AS_GetProviderNames_And_AS_DataRequest()
        {
            using var kedCalde = Conectar(servidor.Puerto);
            // Table names come back as one comma-separated string, sorted by name.
            Assert.Equal("EMPLEADOS,PROGRAMAS,RMT,SALIDAS,USUARIOS", kedCalde.AS_GetProviderNames());
            Assert.Equal(new object[] { "a", 1 }, (object[])kedCalde.AS_DataRequest("EMPLEADOS", new object[] { "a", 1 }));
        }

        [Fact]
        public void Dispose_ClosesTheSession()
        {
            var kedCalde = Conectar(servidor.Puerto);
            kedCalde.Dispose();
            // After Dispose, every further call is expected to throw a COMException.
            Assert.Throws<COMException>(() => kedCalde.BuscarFechaServidor());
        }

        [Fact]
        public void FailedLogins()
        {
            using var kedCalde = new KEdCalde();
            kedCalde.Set_Appserver("localhost", servidor.Puerto);
            Assert.Equal(1, kedCalde.ProgramLogin(new object[] { "ADMIN", "mala" }, out _, out string error));
            Assert.Equal("Usuario o clave incorrectos", error);

            // The same client is pointed at a port with no listener. A failed connection is
            // expected to return 0 and put its message in the error text, so callers must check
            // the error as well as the result.
            kedCalde.Set_Appserver("localhost", Servidor.PuertoLibre());
            Assert.Equal(0, kedCalde.ProgramLogin(new object[] { "ADMIN", "kactus" }, out _, out error));
            Assert.Contains("Could not connect", error);
        }

        [Fact]
        public void SqlErrors()
        {
            using var kedCalde = Conectar(servidor.Puerto);
            object parametros = DBNull.Value;
            // Server errors from AS_ calls are expected as a COMException that carries the SQLite
            // message. An empty CommandText reads the table by name, here NADA.
            var ex = Assert.Throws<COMException>(() => kedCalde.AS_GetRecords("NADA", -1, out _, 0, "", ref parametros, ref owner));
            Assert.Contains("no such table: NADA", ex.Message);

            // EjecutarSQL reports the same kind of error as a return of 1, with the message in the
            // error text.
            Assert.Equal(1, kedCalde.EjecutarSQL(new object[] { "SELECT * FROM NADA" }, out _, out string error));
            Assert.Contains("no such table: NADA", error);
        }

        [Fact]
        public void DBNull_IsSentAsOneEmptyItem()
        {
            using var kedCalde = Conectar(servidor.Puerto);
            // DBNull.Value is expected to reach the server as one empty string. That string fills
            // the ? with '', so the condition holds for the three rows with COD_EMPL below 4.
            object parametros = DBNull.Value;
            Assert.Equal(3, ((object[])kedCalde.AS_GetRecords("EMPLEADOS", -1, out _, 0, "SELECT * FROM EMPLEADOS WHERE COD_EMPL < 4 AND ? = ''", ref parametros, ref owner)).Length);
            Assert.Equal(new object[] { "" }, (object[])kedCalde.AS_DataRequest("EMPLEADOS", DBNull.Value));
            // Generic counts that empty string as one item.
            Assert.Equal(1, kedCalde.Generic(DBNull.Value, out object salida));
            // The company is null because this session never called AsignaEmpresa.
            Assert.Equal(new object[] { "ADMIN", null, "" }, (object[])salida);
        }

        [Fact]
        public void AfterTheSessionIdlesOut()
        {
            // This server has a two-second idle limit, so the four-second wait below idles out
            // both sessions.
            using var inactivo = new Servidor(2);
            using var registros = Conectar(inactivo.Puerto);
            var generico = Conectar(inactivo.Puerto);
            Thread.Sleep(4000);

            object parametros = new object[0];
            // registros is expected to keep working after the wait, and ADMIN is still its
            // session's user.
            Assert.Equal(2, ((object[])registros.AS_GetRecords("USUARIOS", -1, out _, 0, "", ref parametros, ref owner)).Length);
            registros.Generic(new object[0], out object sesion);
            Assert.Equal("ADMIN", ((object[])sesion)[0]);
            // generico is left idle the same way and is expected to fail on Generic with the
            // idle-time message.
            var ex = Assert.Throws<COMException>(() => generico.Generic(new object[] { "a" }, out _));
            Assert.Contains("El tiempo de inactividad ha sido superado", ex.Message);
        }
    }
}
