/*
 * Builds a throwaway PostgreSQL database with a table filtered by tenant and audited by a trigger,
 * then works on it through the service container as a plain application role. First, as the server
 * user, it recreates the database and role, creates `pedidos` under forced RLS, runs the audit
 * migration lines and seeds three rows. Then a scope sets the provider's tenant to "1" before
 * resolving the session, because the session reads the context when it opens a transaction. The
 * RLS filter hides tenant 2's row, and the actor and reason set inside the open transaction are
 * recorded by the trigger on the update. The history is then read in a second transaction.
 */
using Dapper;
using MelraRio.Auditoria;
using MelraRio.Auditoria.Extensions;
using MelraRio.Interfaces;
using MelraRio.Rls;
using MelraRio.Rls.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

// Ejemplo: RLS por inquilino y auditoría sobre el PostgreSQL de scripts/pg-local.sh (o MELRARIO_PG).
const string Nombre = "melrario_ejemplo";
// When MELRARIO_PG is unset, this falls back to the local server on port 55432 as user postgres.
string servidor = Environment.GetEnvironmentVariable("MELRARIO_PG")
    ?? "Host=localhost;Port=55432;Username=postgres;Database=postgres";
// Keeps the server's credentials but targets the new database, so the table, policy and audit
// objects are created by the server user.
string propietario = new NpgsqlConnectionStringBuilder(servidor) { Database = Nombre }.ConnectionString;
string aplicacion = new NpgsqlConnectionStringBuilder(propietario) { Username = Nombre, Password = null }.ConnectionString;

// Each call opens and disposes its own connection with no explicit transaction, so a
// multi-statement text runs as one command.
async Task EjecutarAsync(string cadena, string sql)
{
    await using var conexion = new NpgsqlConnection(cadena);
    await conexion.OpenAsync();
    await conexion.ExecuteAsync(sql);
}

// 1. Como propietario del servidor: base, rol de aplicación, tabla con RLS, auditoría y datos.
Console.WriteLine($"Se crea la base y el rol de aplicación '{Nombre}'.");
// The database is dropped before the role because PostgreSQL refuses to drop a role that still
// holds privileges on objects there. "with (force)" ends lingering sessions so a rerun does not
// fail.
await EjecutarAsync(servidor, $"drop database if exists {Nombre} with (force)");
await EjecutarAsync(servidor, $"drop role if exists {Nombre}");
// NOSUPERUSER and NOBYPASSRLS make the policy apply to this role.
await EjecutarAsync(servidor, $"create role {Nombre} login nosuperuser nobypassrls");
await EjecutarAsync(servidor, $"create database {Nombre}");
// FORCE applies the policy to the table owner too. With the missing_ok flag, current_setting
// yields null for an unset key, and nullif turns '' into null, so an empty or unset tenant
// compares as null and matches no row.
await EjecutarAsync(propietario, $"""
    create table pedidos (id int primary key, tenant_id int not null, descripcion text not null, importe numeric not null);
    alter table pedidos enable row level security;
    alter table pedidos force row level security;
    create policy pedidos_inquilino on pedidos using (tenant_id = nullif(current_setting('app.tenant_id', true), '')::int);
    grant select, insert, update, delete on pedidos to {Nombre};
    """);

// RolAplicacion must name the role created above.
var opciones = new AuditoriaOpciones { RolAplicacion = Nombre };
var lineas = new List<string>();
await foreach (string linea in AuditoriaMigraciones.Fuente(opciones).ReadLinesAsync())
    lineas.Add(linea);
// The script lines are joined with '\n' and run as one text, so statements that span several lines
// stay whole.
await EjecutarAsync(propietario, string.Join('\n', lineas));
// The trigger must come after the migration, which defines public.microorm_auditar. The seeding
// insert follows the trigger, so these three rows are already audited.
await EjecutarAsync(propietario, """
    create trigger auditoria after insert or update or delete on pedidos
        for each row execute function public.microorm_auditar();
    insert into pedidos values (1, 1, 'Sillas', 120.50), (2, 1, 'Mesas', 340), (3, 2, 'Lámparas', 75);
    """);
Console.WriteLine("Tabla 'pedidos' auditada, con 2 pedidos del inquilino 1 y 1 del inquilino 2.");

// 2. Como rol de aplicación, con el contenedor de servicios.
var services = new ServiceCollection();
services.AddLogging();
// Every connection from this data source logs in as the restricted role, so the policy filters all
// of the session's queries.
services.AddSingleton(_ => NpgsqlDataSource.Create(aplicacion));
services.AddMicroOrmRls<ProveedorInquilino>();
services.AddMicroOrmAuditoria(o => o.RolAplicacion = Nombre);
await using var contenedor = services.BuildServiceProvider();

using var scope = contenedor.CreateScope();
// Must run before BeginTransactionAsync, because that is when the session asks the provider for
// the context.
scope.ServiceProvider.GetRequiredService<ProveedorInquilino>().Inquilino = "1";
var sesion = scope.ServiceProvider.GetRequiredService<IPgRlsSession>();
var auditoria = scope.ServiceProvider.GetRequiredService<IAuditoria>();

await sesion.BeginTransactionAsync();
Console.WriteLine("Pedidos que ve el inquilino 1:");
// With app.tenant_id = '1', only ids 1 and 2 come back. Row 3 belongs to tenant 2.
foreach (var (id, inquilino, descripcion, importe) in await sesion.Connection!.QueryAsync<(int, int, string, decimal)>(
             "select id, tenant_id, descripcion, importe from pedidos order by id", transaction: sesion.Transaction))
    Console.WriteLine($"  #{id} inquilino {inquilino}: {descripcion}, {importe}");

// Actor, correlation and reason are set inside the open transaction and before the update, which
// is why the trigger can record them.
await auditoria.EstablecerAsync(sesion, "ana", "peticion-42");
await auditoria.EstablecerMotivoAsync(sesion, "corrección de precio");
await sesion.Connection.ExecuteAsync("update pedidos set importe = 99.90 where id = 1", transaction: sesion.Transaction);
// Committing ends this transaction. The next BeginTransactionAsync reuses the open connection and
// starts a new transaction on it.
await sesion.Transaction!.CommitAsync();
Console.WriteLine("Pedido #1 actualizado por 'ana' (motivo: corrección de precio).");

await sesion.BeginTransactionAsync();
Console.WriteLine("Historial del pedido #1:");
// The history runs from oldest to newest: the seeding INSERT, which set no actor or reason (hence
// the "-" fallbacks), then ana's UPDATE.
foreach (CambioRegistrado cambio in await auditoria.ObtenerHistorialAsync(sesion, "pedidos", "1"))
    Console.WriteLine($"  {cambio.Fecha:u} {cambio.Operacion} por {cambio.Actor ?? "-"} ({cambio.RolBd}), motivo {cambio.Motivo ?? "-"}: {cambio.CambiosJson}");
await sesion.Transaction!.CommitAsync();

/// <summary>Proveedor del ejemplo: el inquilino lo fija quien abre el ámbito.</summary>
internal sealed class ProveedorInquilino : IPgRlsContextProvider
{
    /// <summary>
    /// While this stays null, ObtenerContextoAsync returns null, and DbSession then throws
    /// PgRlsContextoNoResueltoException.
    /// </summary>
    public string? Inquilino { get; set; }

    public ValueTask<PgRlsContext?> ObtenerContextoAsync(CancellationToken ct = default)
        => ValueTask.FromResult(Inquilino is null ? null : PgRlsContext.Con("app.tenant_id", Inquilino));
}
