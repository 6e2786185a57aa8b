/*
 * Implements the audit service on PostgreSQL. It sets actor, correlation and motive as
 * transaction-local settings, reads one record's change history, and imports changes in bulk
 * through a SQL function. The schema name from the options is concatenated into the SQL text,
 * while all data values travel as parameters. Setting values and importing both go through
 * ExigirTransaccion, so they need an open transaction; reading uses the session's transaction only
 * if one exists. History rows carry both a parsed JObject and the raw JSON text, and import
 * prefers the raw text when it is present.
 */
using Dapper;
using MelraRio.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;
using NpgsqlTypes;

namespace MelraRio.Auditoria;

/// <summary>Implementación de <see cref="IAuditoria"/> sobre las tablas del esquema.</summary>
internal sealed class ServicioAuditoria : IAuditoria
{
    private readonly AuditoriaOpciones opciones;

    /// <summary>
    /// The constructor stores the options without validating them; AddMicroOrmAuditoria calls
    /// Validar before it registers them.
    /// </summary>
    public ServicioAuditoria(AuditoriaOpciones opciones)
    {
        this.opciones = opciones;
    }

    /// <summary>
    /// Actor and correlation are set in a single query. A null correlation is sent as an empty
    /// string, which overwrites any correlation set earlier in the same transaction.
    /// </summary>
    public Task EstablecerAsync(IDbSession sesion, string actor, string? correlacion = null, CancellationToken ct = default)
        => FijarAsync(sesion, ct,
            (opciones.ClaveActor, actor),
            (opciones.ClaveCorrelacion, correlacion));

    public Task EstablecerMotivoAsync(IDbSession sesion, string motivo, CancellationToken ct = default)
        => FijarAsync(sesion, ct, (opciones.ClaveMotivo, motivo));

    public async Task<IReadOnlyList<CambioRegistrado>> ObtenerHistorialAsync(
        IDbSession sesion, string tabla, string registroId, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(sesion);

        // Reading does not need a transaction: sesion.Transaction may be null, and the query then
        // runs on the connection alone.
        NpgsqlConnection? conexion = sesion.Connection;
        if (conexion is null) throw new InvalidOperationException("La sesión no está abierta.");

        // The aliases match the property names of Fila so Dapper can map each column. cambios is
        // cast to text so the JSON arrives exactly as PostgreSQL wrote it. Ordering by id returns
        // the changes in the sequence they were recorded.
        string sql = "select id as Id, fecha as Fecha, txid as Txid, inquilino as Inquilino, tabla as Tabla,\n" +
                     "       registro_id as RegistroId, operacion as Operacion, cambios::text as Cambios,\n" +
                     "       actor as Actor, motivo as Motivo, correlacion as Correlacion, rol_bd as RolBd\n" +
                     "from " + opciones.Esquema + ".microorm_historial_cambio\n" +
                     "where tabla = @tabla and registro_id = @registroId\n" +
                     "order by id";

        IEnumerable<Fila> filas = await conexion.QueryAsync<Fila>(
            new CommandDefinition(sql, new { tabla, registroId }, transaction: sesion.Transaction, cancellationToken: ct));

        // Each row keeps the parsed reflection and the untouched text side by side, so callers can
        // fall back on CambiosJson.
        return filas.Select(f => new CambioRegistrado
        {
            Id = f.Id,
            Fecha = f.Fecha,
            Txid = f.Txid,
            Inquilino = f.Inquilino,
            Tabla = f.Tabla,
            RegistroId = f.RegistroId,
            Operacion = f.Operacion,
            Cambios = LeerCambios(f.Cambios),
            CambiosJson = f.Cambios,
            Actor = f.Actor,
            Motivo = f.Motivo,
            Correlacion = f.Correlacion,
            RolBd = f.RolBd,
        }).ToList();
    }

    public async Task<long> ImportarHistorialAsync(
        IDbSession sesion, IEnumerable<CambioRegistrado> cambios, CancellationToken ct = default)
    {
        (NpgsqlConnection conexion, NpgsqlTransaction transaccion) = ExigirTransaccion(sesion);
        ArgumentNullException.ThrowIfNull(cambios);

        // Se serializa el cambio completo (fecha, txid, inquilino, tabla, registro_id,
        // operacion, cambios, actor, motivo, correlación, rol_bd) y la función SQL lo escribe
        // tal cual.
        bool ValidarObjeto(string? json)
        {
            // Only called with non-null text, because the sinJson check below filters out null and
            // empty values first.
            try
            {
                using System.Text.Json.JsonDocument documento = System.Text.Json.JsonDocument.Parse(json!);
                return documento.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object;
            }
            catch (System.Text.Json.JsonException)
            {
                return false;
            }
        }

        // Building the JArray enumerates cambios at once, so every validation exception is thrown
        // before any SQL runs.
        JArray filas = new JArray(cambios.Select(c =>
        {
            // An Unspecified date would be serialized without a zone, which would leave its
            // instant ambiguous once it reaches the database.
            if (c.Fecha.Kind == DateTimeKind.Unspecified)
            {
                throw new ArgumentException(
                    "La fecha de un cambio a importar no indica su zona (DateTimeKind.Unspecified): " +
                    "usa UTC o local.", nameof(cambios));
            }

            JObject fila = new JObject
            {
                ["fecha"] = c.Fecha,
                ["txid"] = c.Txid,
                ["inquilino"] = c.Inquilino,
                ["tabla"] = c.Tabla,
                ["registro_id"] = c.RegistroId,
                ["operacion"] = c.Operacion,
            };

            // Si hay CambiosJson se inserta el texto sin tocarlo, validado antes, para no perder
            // precisión al reinterpretar las cifras; si no, se usan los Cambios tipados.
            bool sinJson = c.CambiosJson == null || c.CambiosJson == "" || c.CambiosJson == "{}";
            // JRaw writes the text verbatim into the output. ValidarObjeto therefore rejects
            // anything that is not a single object; for example, "[1]" or "{" throws
            // ArgumentException. When CambiosJson is "{}" and Cambios is {"a":1}, the value sent
            // is {"a":1}.
            fila["cambios"] = sinJson ? (JToken)c.Cambios! : new JRaw(ValidarObjeto(c.CambiosJson)
                ? c.CambiosJson!
                : throw new ArgumentException(
                    "CambiosJson de un cambio a importar debe ser un único objeto JSON válido.",
                    nameof(cambios)));

            fila["actor"] = c.Actor;
            fila["motivo"] = c.Motivo;
            fila["correlacion"] = c.Correlacion;
            fila["rol_bd"] = c.RolBd;
            return fila;
        }));

        await using NpgsqlCommand comando = new NpgsqlCommand(
            "select " + opciones.Esquema + ".microorm_historial_importar(@filas)", conexion, transaccion);
        // The whole batch travels as one compact jsonb parameter, so one call imports every
        // change.
        comando.Parameters.Add(new NpgsqlParameter("filas", NpgsqlDbType.Jsonb) { Value = filas.ToString(Formatting.None) });

        object? resultado = await comando.ExecuteScalarAsync(ct);
        // The cast requires the function to return a bigint; any other type throws
        // InvalidCastException.
        return (long)resultado!;
    }

    /// <summary>
    /// Parsea los cambios para el reflejo <see cref="CambioRegistrado.Cambios"/>. Primero con
    /// decimales; si el texto no se puede leer así, con double y, si tampoco, devuelve un objeto
    /// vacío para que <see cref="CambioRegistrado.CambiosJson"/> siga siendo la verdad a la que
    /// recurrir.
    /// </summary>
    private static JObject LeerCambios(string json)
    {
        try
        {
            // Decimal is tried first to keep exact precision. Decimal tops out near 7.9e28, so a
            // value such as 1e30 fails here and is read again as double.
            return LeerCambios(json, FloatParseHandling.Decimal);
        }
        catch (JsonReaderException)
        {
            // Un número fuera del rango de decimal se reintenta como double.
            try
            {
                return LeerCambios(json, FloatParseHandling.Double);
            }
            catch (JsonReaderException)
            {
                // When neither reading works, an empty object is returned; the text itself stays
                // available in CambiosJson.
                return new JObject();
            }
        }
    }

    private static JObject LeerCambios(string json, FloatParseHandling decimales)
    {
        using JsonTextReader lector = new JsonTextReader(new StringReader(json))
        {
            DateParseHandling = DateParseHandling.None,
            FloatParseHandling = decimales,
        };

        return JObject.Load(lector);
    }

    /// <summary>Filas tal como salen del tipo SQL: la columna <c>cambios</c> como texto.</summary>
    private sealed class Fila
    {
        /// <summary>
        /// These property names must match the aliases in the SELECT for Dapper's mapping to work.
        /// </summary>
        public long Id { get; set; }
        public DateTime Fecha { get; set; }
        public long Txid { get; set; }
        public string Inquilino { get; set; } = null!;
        public string Tabla { get; set; } = "";
        public string RegistroId { get; set; } = "";
        public string Operacion { get; set; } = "";
        public string Cambios { get; set; } = "{}";
        public string? Actor { get; set; }
        public string? Motivo { get; set; }
        public string? Correlacion { get; set; }
        public string RolBd { get; set; } = "";
    }

    /// <summary>Exige una transacción abierta: el actor y la importación tienen que ser atómicas con ella.</summary>
    private static (NpgsqlConnection Conexion, NpgsqlTransaction Transaccion) ExigirTransaccion(IDbSession sesion)
    {
        ArgumentNullException.ThrowIfNull(sesion);

        // Both the connection and the transaction are required, because the local settings and the
        // import only last as long as that transaction.
        if (sesion.Transaction is null || sesion.Connection is null)
        {
            throw new InvalidOperationException("La auditoría exige una transacción abierta: llama a BeginTransactionAsync antes.");
        }

        return (sesion.Connection, sesion.Transaction);
    }

    /// <summary>Fija varios GUC con <c>set_config</c> local, en una sola consulta.</summary>
    private static async Task FijarAsync(
        IDbSession sesion, CancellationToken ct, params (string Clave, string? Valor)[] pares)
    {
        (NpgsqlConnection conexion, NpgsqlTransaction transaccion) = ExigirTransaccion(sesion);

        DynamicParameters parametros = new DynamicParameters();
        string[] llamadas = new string[pares.Length];

        for (int i = 0; i < pares.Length; i++)
        {
            // The true argument makes each setting local to the transaction, so it reverts at
            // commit or rollback. With two pairs the query is "select set_config(@k0, @v0, true),
            // set_config(@k1, @v1, true)".
            llamadas[i] = $"set_config(@k{i}, @v{i}, true)";
            parametros.Add($"k{i}", pares[i].Clave);
            // A null value becomes an empty string, which clears that key for the rest of the
            // transaction.
            parametros.Add($"v{i}", pares[i].Valor ?? "");
        }

        await conexion.ExecuteAsync(new CommandDefinition(
            "select " + string.Join(", ", llamadas),
            parametros,
            transaction: transaccion,
            cancellationToken: ct));
    }
}
