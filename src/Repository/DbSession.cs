using Dapper;
using MelraRio.Interfaces;
using MelraRio.Rls;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace MelraRio.Repository;

/// <summary>
/// Sesión de base de datos sobre un <see cref="NpgsqlDataSource"/>. Con las piezas de
/// <c>AddMicroOrmRls</c> valida la base una vez por cadena de conexión y fija el contexto RLS del
/// proveedor en cada conexión o transacción, según <see cref="PgRlsOptions.Estrategia"/>.
/// </summary>
public class DbSession : IDbSession, IPgRlsSession
{
    private readonly NpgsqlDataSource fuente;
    private readonly IPgRlsContextProvider? proveedor;
    private readonly PgRlsOptions? opciones;
    private readonly PgRlsValidadorArranque? validador;
    private readonly ILogger<DbSession>? logger;

    /// <summary>Sesión sin RLS.</summary>
    public DbSession(NpgsqlDataSource fuente)
    {
        ArgumentNullException.ThrowIfNull(fuente);
        this.fuente = fuente;
    }

    /// <summary>Sesión con RLS: el contenedor la elige cuando <c>AddMicroOrmRls</c> registró sus piezas.</summary>
    public DbSession(
        NpgsqlDataSource fuente,
        IPgRlsContextProvider proveedor,
        PgRlsOptions opciones,
        PgRlsValidadorArranque validador,
        ILogger<DbSession> logger)
        : this(fuente)
    {
        ArgumentNullException.ThrowIfNull(proveedor);
        ArgumentNullException.ThrowIfNull(opciones);
        ArgumentNullException.ThrowIfNull(validador);
        ArgumentNullException.ThrowIfNull(logger);
        this.proveedor = proveedor;
        this.opciones = opciones;
        this.validador = validador;
        this.logger = logger;
        RlsConfigurado = true;
    }

    /// <summary>Indica si la sesión se construyó con las piezas RLS.</summary>
    public bool RlsConfigurado { get; }

    /// <inheritdoc />
    public NpgsqlConnection? Connection { get; private set; }

    /// <inheritdoc />
    public NpgsqlTransaction? Transaction { get; private set; }

    /// <inheritdoc />
    public async Task BeginTransactionAsync(CancellationToken ct = default)
    {
        if (Connection is null)
        {
            Connection = await fuente.OpenConnectionAsync(ct);

            if (RlsConfigurado)
            {
                await validador!.ValidarUnaVezAsync(Connection, fuente.ConnectionString, ct);

                if (opciones!.Estrategia == EstrategiaContextoRls.Conexion)
                    await FijarContextoAsync(ct);
            }
        }

        Transaction = await Connection.BeginTransactionAsync(ct);

        if (RlsConfigurado && opciones!.Estrategia == EstrategiaContextoRls.Transaccion)
            await FijarContextoAsync(ct);
    }

    /// <summary>
    /// Fija todas las claves permitidas en una sola consulta: la del contexto, o '' si el contexto
    /// no la tiene, para que no sobreviva ningún valor anterior.
    /// </summary>
    private async Task FijarContextoAsync(CancellationToken ct)
    {
        PgRlsContext contexto = await proveedor!.ObtenerContextoAsync(ct)
            ?? throw new PgRlsContextoNoResueltoException();

        string? ajena = contexto.Valores.Keys.FirstOrDefault(clave => !opciones!.ClavesPermitidas.Contains(clave));
        if (ajena is not null)
        {
            throw new PgRlsConfiguracionException(
                $"La clave RLS '{ajena}' del contexto no está en ClavesPermitidas.");
        }

        if (contexto.EstaVacio)
            logger!.Log(opciones!.NivelLogSinInquilino, "Sesión sin inquilino: las claves RLS quedan vacías.");

        string[] claves = opciones!.ClavesPermitidas.ToArray();
        DynamicParameters parametros = new DynamicParameters();
        // Transaccion makes each setting local to the transaction; Conexion keeps it on the
        // connection until the pool resets it.
        parametros.Add("local", opciones.Estrategia == EstrategiaContextoRls.Transaccion);

        for (int i = 0; i < claves.Length; i++)
        {
            parametros.Add($"k{i}", claves[i]);
            parametros.Add($"v{i}", contexto.Valores.GetValueOrDefault(claves[i], ""));
        }

        await Connection!.ExecuteAsync(new CommandDefinition(
            "select " + string.Join(", ", claves.Select((_, i) => $"set_config(@k{i}, @v{i}, @local)")),
            parametros,
            transaction: Transaction,
            cancellationToken: ct));
    }

    /// <summary>Cierra la transacción y la conexión de la sesión.</summary>
    public void Dispose()
    {
        Transaction?.Dispose();
        Connection?.Dispose();
        GC.SuppressFinalize(this);
    }
}
