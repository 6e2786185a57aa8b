/*
 * Integration tests of the audit package on a fresh database from BaseDePruebas. InstalarAsync
 * runs the migration as the superuser, attaches the trigger to `datos` and builds a container with
 * RLS and auditing. AbrirAsync then gives each scope a session for tenant "1". The tests cover
 * installation in another schema and the rejection of bad options, a recorded insert-update-delete
 * history, importing changes and reading them back, and the refusals for a call without a
 * transaction, a date without a zone, JSON that is not an object, and a missing actor when one is
 * required.
 */
using MelraRio.Auditoria;
using MelraRio.Auditoria.Extensions;
using MelraRio.Interfaces;
using MelraRio.Migrations;
using MelraRio.Rls;
using MelraRio.Rls.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Npgsql;

namespace MelraRio.Tests;

public class AuditoriaTests
{
    /// <summary>Applies the source as a caller does: its lines, run as one text by the schema's owner.</summary>
    private static async Task AplicarAsync(string cadena, IMigrationSource fuente)
    {
        // The lines are gathered and joined with '\n' into a single command, the same way the
        // example program applies the script.
        var lineas = new List<string>();
        await foreach (var linea in fuente.ReadLinesAsync())
            lineas.Add(linea);

        await using var conexion = new NpgsqlConnection(cadena);
        await conexion.OpenAsync();
        await using var comando = new NpgsqlCommand(string.Join('\n', lineas), conexion);
        await comando.ExecuteNonQueryAsync();
    }

    /// <summary>A database with the audit package installed and <c>datos</c> audited, and its container.</summary>
    private static async Task<(BaseDePruebas Db, ServiceProvider Sp)> InstalarAsync(bool exigirActor = false)
    {
        var db = await BaseDePruebas.CrearAsync();
        await AplicarAsync(db.Admin, AuditoriaMigraciones.Fuente(new AuditoriaOpciones { RolAplicacion = db.Rol, ExigirActor = exigirActor }));
        // Created only after the migration, which defines the trigger function.
        await db.EjecutarAsync("create trigger auditoria after insert or update or delete on datos for each row execute function public.microorm_auditar()");
        var sp = BaseDePruebas.Contenedor(db.App, s => s
            .AddMicroOrmRls<ProveedorPrueba>()
            .AddMicroOrmAuditoria(o => { o.RolAplicacion = db.Rol; o.ExigirActor = exigirActor; }));
        return (db, sp);
    }

    /// <summary>
    /// The tenant is set before the session is resolved. With transaccion false the session stays
    /// unopened: Connection and Transaction are both null.
    /// </summary>
    private static async Task<IDbSession> AbrirAsync(IServiceScope scope, bool transaccion = true)
    {
        scope.ServiceProvider.GetRequiredService<ProveedorPrueba>().Contexto = PgRlsContext.Con("app.tenant_id", "1");
        var sesion = scope.ServiceProvider.GetRequiredService<IPgRlsSession>();
        if (transaccion)
            await sesion.BeginTransactionAsync();
        return sesion;
    }

    private static async Task EjecutarAsync(IDbSession sesion, string sql)
    {
        // The command is bound to the session's connection and transaction, so it sees the tenant
        // context and the audit settings made on that transaction.
        await using var comando = new NpgsqlCommand(sql, sesion.Connection, sesion.Transaction);
        await comando.ExecuteNonQueryAsync();
    }

    [Fact]
    public async Task Instalacion_EnOtroEsquema_RolInexistente_YOpcionesInvalidas()
    {
        await using var db = await BaseDePruebas.CrearAsync();
        await db.EjecutarAsync("create schema historial");
        await AplicarAsync(db.Admin, AuditoriaMigraciones.Fuente(new AuditoriaOpciones { Esquema = "historial", RolAplicacion = db.Rol }));

        // The server rejects the unknown role while applying the script, with SQLSTATE 42704
        // (undefined_object).
        var error = await Assert.ThrowsAsync<PostgresException>(() =>
            AplicarAsync(db.Admin, AuditoriaMigraciones.Fuente(new AuditoriaOpciones { RolAplicacion = "rol_que_no_existe" })));
        Assert.Equal("42704", error.SqlState);

        // Each bad value must be rejected twice with ArgumentException before any SQL runs: by
        // Fuente and by AddMicroOrmAuditoria.
        foreach (Action<AuditoriaOpciones> malas in new Action<AuditoriaOpciones>[]
                 {
                     o => o.Esquema = "Historial-1",
                     o => o.RolAplicacion = "public",
                     o => o.ClaveActor = "actor",
                 })
        {
            // A fresh, valid options object on each pass means only one bad value is tested at a
            // time.
            var opciones = new AuditoriaOpciones { RolAplicacion = db.Rol };
            malas(opciones);
            Assert.Throws<ArgumentException>(() => AuditoriaMigraciones.Fuente(opciones));
            Assert.Throws<ArgumentException>(() => new ServiceCollection().AddMicroOrmAuditoria(o => { o.RolAplicacion = db.Rol; malas(o); }));
        }
    }

    [Fact]
    public async Task RegistraYLeeElHistorialDeUnRegistro()
    {
        var (db, sp) = await InstalarAsync();
        await using var _ = db;
        await using var __ = sp;
        var auditoria = sp.GetRequiredService<IAuditoria>();

        using (var scope = sp.CreateScope())
        {
            var sesion = await AbrirAsync(scope);
            // Set once, actor, reason and correlation apply to all three statements that follow in
            // the same transaction.
            await auditoria.EstablecerAsync(sesion, "ana", "corr-7");
            await auditoria.EstablecerMotivoAsync(sesion, "alta de prueba");
            await EjecutarAsync(sesion, "insert into datos values (10, 1, 'diez', true, 2.5)");
            await EjecutarAsync(sesion, "update datos set nombre = 'DIEZ' where id = 10");
            await EjecutarAsync(sesion, "delete from datos where id = 10");
            await sesion.Transaction!.CommitAsync();
        }

        // Reading happens in a new scope, so it uses a fresh session and transaction after the
        // commit.
        using (var scope = sp.CreateScope())
        {
            var historial = await auditoria.ObtenerHistorialAsync(await AbrirAsync(scope), "datos", "10");

            Assert.Equal(["INSERT", "UPDATE", "DELETE"], historial.Select(c => c.Operacion));
            Assert.All(historial, c =>
            {
                Assert.Equal(("1", "ana", "alta de prueba", "corr-7", db.Rol), (c.Inquilino, c.Actor, c.Motivo, c.Correlacion, c.RolBd));
                Assert.Equal(historial[0].Txid, c.Txid);
            });
            // The INSERT stores the whole row. The text follows jsonb's key order (shorter keys
            // first, then by bytes), and numbers and booleans keep their JSON types.
            Assert.Equal("""{"id": 10, "activo": true, "nombre": "diez", "importe": 2.5, "tenant_id": 1}""", historial[0].CambiosJson);
            Assert.Equal(JTokenType.Integer, historial[0].Cambios["id"]!.Type);
            Assert.Equal(JTokenType.Boolean, historial[0].Cambios["activo"]!.Type);
            Assert.Equal(2.5m, historial[0].Cambios.Value<decimal>("importe"));
            // The UPDATE stores only the column that changed.
            Assert.Equal("""{"nombre": "DIEZ"}""", historial[1].CambiosJson);
            // The DELETE stores the row as it was, with nombre already 'DIEZ'.
            Assert.Equal("DIEZ", historial[2].Cambios.Value<string>("nombre"));
        }
    }

    [Fact]
    public async Task ImportaCambiosYLosLeeDeVuelta()
    {
        var (db, sp) = await InstalarAsync();
        await using var _ = db;
        await using var __ = sp;
        var auditoria = sp.GetRequiredService<IAuditoria>();
        var fecha = new DateTime(2024, 3, 5, 8, 30, 15, DateTimeKind.Utc);
        using var scope = sp.CreateScope();
        var sesion = await AbrirAsync(scope);

        // The two entries supply their changes in different ways, one as CambiosJson text and one
        // as a Cambios JObject, and both must round-trip.
        var escritos = await auditoria.ImportarHistorialAsync(sesion,
        [
            new CambioRegistrado { Fecha = fecha, Txid = 99, Inquilino = "1", Tabla = "datos", RegistroId = "50", Operacion = "INSERT",
                                   CambiosJson = """{"importe": 12.50, "activo": false}""", Actor = "migrador", RolBd = "antiguo" },
            new CambioRegistrado { Fecha = fecha.AddMinutes(1), Txid = 100, Inquilino = "1", Tabla = "datos", RegistroId = "50", Operacion = "UPDATE",
                                   Cambios = new JObject { ["nombre"] = "nuevo", ["id"] = 50 }, Motivo = "corrección", RolBd = "antiguo" },
        ]);

        // The return value counts the rows written: 2 here.
        Assert.Equal(2, escritos);
        var historial = await auditoria.ObtenerHistorialAsync(sesion, "datos", "50");
        Assert.Equal([fecha, fecha.AddMinutes(1)], historial.Select(c => c.Fecha));
        // The imported Actor and Txid are kept as given, and Motivo stays null because none was
        // supplied.
        Assert.Equal(("migrador", null, 99L), (historial[0].Actor, historial[0].Motivo, historial[0].Txid));
        // The jsonb text reorders the keys but keeps the 12.50 scale.
        Assert.Equal("""{"activo": false, "importe": 12.50}""", historial[0].CambiosJson);
        Assert.Equal(("nuevo", 50L, "corrección"), (historial[1].Cambios.Value<string>("nombre"), historial[1].Cambios.Value<long>("id"), historial[1].Motivo));
    }

    [Fact]
    public async Task SinTransaccion_FechaSinZona_JsonQueNoEsObjeto_YActorExigido()
    {
        var (db, sp) = await InstalarAsync(exigirActor: true);
        await using var _ = db;
        await using var __ = sp;
        var auditoria = sp.GetRequiredService<IAuditoria>();
        var cambio = new CambioRegistrado { Fecha = DateTime.UtcNow, Inquilino = "1", Tabla = "datos", RegistroId = "1", Operacion = "INSERT" };

        using (var scope = sp.CreateScope())
        {
            // On a session that has no transaction, both EstablecerAsync and
            // ImportarHistorialAsync throw InvalidOperationException.
            var cerrada = await AbrirAsync(scope, transaccion: false);
            await Assert.ThrowsAsync<InvalidOperationException>(() => auditoria.EstablecerAsync(cerrada, "ana"));
            await Assert.ThrowsAsync<InvalidOperationException>(() => auditoria.ImportarHistorialAsync(cerrada, [cambio]));

            await cerrada.BeginTransactionAsync();
            // A date built without DateTimeKind.Utc (Unspecified here) is rejected as an argument.
            await Assert.ThrowsAsync<ArgumentException>(() => auditoria.ImportarHistorialAsync(cerrada,
                [new CambioRegistrado { Fecha = new DateTime(2024, 1, 1), Inquilino = "1", Operacion = "INSERT" }]));
            // "[1]" is valid JSON but not an object, so it is rejected.
            await Assert.ThrowsAsync<ArgumentException>(() => auditoria.ImportarHistorialAsync(cerrada,
                [new CambioRegistrado { Fecha = DateTime.UtcNow, Inquilino = "1", CambiosJson = "[1]" }]));

            // Because ExigirActor was installed, the trigger refuses a change made without an
            // actor, and its message names "actor".
            var error = await Assert.ThrowsAsync<PostgresException>(() => EjecutarAsync(cerrada, "update datos set nombre = 'x' where id = 1"));
            Assert.Contains("actor", error.MessageText);
        }

        using (var scope = sp.CreateScope())
        {
            // Once an actor is set in the transaction, the same update goes through.
            var sesion = await AbrirAsync(scope);
            await auditoria.EstablecerAsync(sesion, "ana");
            await EjecutarAsync(sesion, "update datos set nombre = 'x' where id = 1");
        }
    }
}
