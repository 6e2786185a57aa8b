using MelraRio.Interfaces;
using MelraRio.Rls;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace MelraRio.Tests;

/// <summary>
/// A throwaway database and a plain LOGIN role (NOSUPERUSER, NOBYPASSRLS) of the same name, on the
/// server that scripts/pg-local.sh starts; MELRARIO_PG points elsewhere. The database holds
/// <c>datos</c>, a tenant table under ENABLE and FORCE RLS with a nullif policy on app.tenant_id.
/// </summary>
public sealed class BaseDePruebas : IAsyncDisposable
{
    public static readonly string Servidor = Environment.GetEnvironmentVariable("MELRARIO_PG")
        ?? "Host=localhost;Port=55432;Username=postgres;Database=postgres";

    private BaseDePruebas(string nombre)
    {
        Rol = nombre;
        Admin = new NpgsqlConnectionStringBuilder(Servidor) { Database = nombre }.ConnectionString;
        App = new NpgsqlConnectionStringBuilder(Servidor) { Database = nombre, Username = nombre, Password = null }.ConnectionString;
    }

    public string Rol { get; }

    /// <summary>The server's superuser, on this database.</summary>
    public string Admin { get; }

    /// <summary>The plain role, on this database.</summary>
    public string App { get; }

    public static async Task<BaseDePruebas> CrearAsync()
    {
        var db = new BaseDePruebas("melrario_" + Guid.NewGuid().ToString("N")[..12]);
        await EjecutarAsync(Servidor, $"create database {db.Rol}");
        await EjecutarAsync(Servidor, $"create role {db.Rol} login nosuperuser nobypassrls");
        await db.EjecutarAsync($"""
            create table datos (id int primary key, tenant_id int not null, nombre text, activo bool, importe numeric);
            alter table datos enable row level security;
            alter table datos force row level security;
            create policy datos_inquilino on datos
                using (tenant_id = nullif(current_setting('app.tenant_id', true), '')::int);
            grant select, insert, update, delete on datos to {db.Rol};
            insert into datos values (1, 1, 'uno-a', true, 1), (2, 1, 'uno-b', false, 2), (3, 2, 'dos', true, 3);
            """);
        return db;
    }

    public Task EjecutarAsync(string sql) => EjecutarAsync(Admin, sql);

    private static async Task EjecutarAsync(string cadena, string sql)
    {
        await using var conexion = new NpgsqlConnection(cadena);
        await conexion.OpenAsync();
        await using var comando = new NpgsqlCommand(sql, conexion);
        await comando.ExecuteNonQueryAsync();
    }

    /// <summary>A container joined as a caller joins it: logging, the data source, then <paramref name="registrar"/>.</summary>
    public static ServiceProvider Contenedor(string cadena, Action<IServiceCollection> registrar, ILoggerProvider? logs = null)
    {
        var services = new ServiceCollection();
        services.AddLogging(b => { if (logs is not null) b.AddProvider(logs); });
        services.AddSingleton(_ => NpgsqlDataSource.Create(cadena));
        registrar(services);
        return services.BuildServiceProvider();
    }

    public async ValueTask DisposeAsync()
    {
        await EjecutarAsync(Servidor, $"drop database if exists {Rol} with (force)");
        await EjecutarAsync(Servidor, $"drop role if exists {Rol}");
    }
}

/// <summary>Provider of the tests: the scope's caller sets its context.</summary>
public sealed class ProveedorPrueba : IPgRlsContextProvider
{
    public PgRlsContext? Contexto { get; set; }

    public ValueTask<PgRlsContext?> ObtenerContextoAsync(CancellationToken ct = default) => ValueTask.FromResult(Contexto);
}

/// <summary>Keeps the warnings that the loggers write.</summary>
public sealed class AvisosCapturados : ILoggerProvider, ILogger
{
    public List<string> Avisos { get; } = [];

    public ILogger CreateLogger(string categoria) => this;

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    public bool IsEnabled(LogLevel nivel) => true;

    public void Log<TState>(LogLevel nivel, EventId id, TState state, Exception? ex, Func<TState, Exception?, string> formato)
    {
        if (nivel == LogLevel.Warning)
            lock (Avisos) Avisos.Add(formato(state, ex));
    }

    public void Dispose() { }
}
