/*
 * Checks a PostgreSQL setup for row level security when it starts, and runs the check once per
 * connection string. ValidarUnaVezAsync caches one lazy task per string, and ValidarAsync runs the
 * checks enabled in the options in turn: the connection string flags, the role's attributes,
 * tables the role owns without FORCE, and the current_setting keys read by policies. Each finding
 * goes through ActuarSegunNivel, which ignores it, logs a warning or throws, as its level says.
 * Errors while reading the catalogs are logged, and startup continues.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace MelraRio.Rls;

/// <summary>
/// Valida una sola vez por cadena de conexión que la base de datos cumple los
/// requisitos de RLS: rol sin privilegios para saltarse políticas, políticas
/// protegidas frente a la recirculación de conexiones, y GUCs pendientes de
/// usar. Detecta en arranque una configuración que, en producción, se
/// manifiesta como "cero filas" o como un error 500 intermitente sin pista
/// alguna.
/// </summary>
public sealed class PgRlsValidadorArranque
{
    private readonly PgRlsOptions _opciones;
    private readonly ILogger<PgRlsValidadorArranque> _logger;

    /// <summary>
    /// Keyed by the exact connection string. With ExecutionAndPublication, concurrent callers for
    /// the same string share one running task, and a task that succeeded is never run again.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<Task>> _validaciones =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Captures the key name in the group clave. It accepts an optional cast on the literal, as in
    /// 'app.x'::text, and an optional true or false second argument. Keys that contain a single
    /// quote never match.
    /// </summary>
    private static readonly Regex PatronCurrentSetting = new(
        @"\bcurrent_setting\s*\(\s*'(?<clave>[^']+)'(?:\s*::\s*[\w.""]+)?(?:\s*,\s*(?:true|false))?\s*\)",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex PatronNullif = new(
        @"\bnullif\s*\(",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Anchored at the start of the text after a current_setting match. It needs a closing
    /// parenthesis and then a cast, as in the deparsed form "(current_setting('app.x'::text,
    /// true))::integer". The two-word "character varying" comes first in the alternation so that it
    /// is captured whole and not just as "character".
    /// </summary>
    private static readonly Regex PatronCastPosterior = new(
        @"^\s*\)\s*::\s*(?<tipo>character\s+varying|[\w.""]+)",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public PgRlsValidadorArranque(
        PgRlsOptions opciones,
        ILogger<PgRlsValidadorArranque> logger)
    {
        _opciones = opciones;
        _logger = logger;
    }

    public async Task ValidarUnaVezAsync(
        NpgsqlConnection conexion,
        string cadenaConexion,
        CancellationToken ct)
    {
        // The factory captures the connection and token of the first caller for this string. Later
        // callers await that same task, whatever connection or token they pass.
        var validacion = _validaciones.GetOrAdd(cadenaConexion, _ => new Lazy<Task>(
            () => ValidarAsync(conexion, cadenaConexion, ct),
            LazyThreadSafetyMode.ExecutionAndPublication));

        try
        {
            await validacion.Value;
        }
        catch
        {
            // Removing by the key-value pair deletes the entry only if it still holds this same
            // Lazy, so an entry that another caller has since added stays. After a failure the
            // next call validates again.
            _validaciones.TryRemove(new KeyValuePair<string, Lazy<Task>>(cadenaConexion, validacion));
            throw;
        }
    }

    private async Task ValidarAsync(
        NpgsqlConnection conexion,
        string cadenaConexion,
        CancellationToken ct)
    {
        // The connection string check runs first and needs no round trip. A throw from any step
        // stops the steps after it.
        if (_opciones.ValidarCadenaConexion)
            ValidarCadenaConexion(cadenaConexion);

        if (_opciones.ValidarRol)
            await ValidarRolAsync(conexion, ct);

        if (_opciones.TablasRlsSinForce != NivelAvisoRls.Ignorar)
            await ValidarTablasSinForceAsync(conexion, ct);

        // Policies are read once and feed both the nullif check and the key check.
        if (_opciones.PoliticasSinNullif != NivelAvisoRls.Ignorar ||
            _opciones.ClavesSinPolitica != NivelAvisoRls.Ignorar)
        {
            await ValidarPoliticasAsync(conexion, ct);
        }
    }

    private static void ValidarCadenaConexion(string cadenaConexion)
    {
        // When Multiplexing is on, statements are not tied to one physical connection.
        // NoResetOnClose keeps the pool from resetting session state when a connection is
        // returned.
        var builder = new NpgsqlConnectionStringBuilder(cadenaConexion);

        if (builder.Multiplexing)
        {
            throw new PgRlsConfiguracionException(
                "RLS no admite Multiplexing=true porque el estado de sesión no permanece " +
                "asociado de forma estable a una conexión lógica.");
        }

        if (builder.NoResetOnClose)
        {
            throw new PgRlsConfiguracionException(
                "RLS no admite No Reset On Close=true: el GUC del inquilino permanecería en la " +
                "conexión física y lo heredaría la siguiente petición, provocando una fuga de " +
                "datos entre inquilinos.");
        }
    }

    /// <summary>
    /// Un superusuario o un rol con BYPASSRLS ignora las políticas RLS:
    /// se comprueban ambos atributos.
    /// </summary>
    private async Task ValidarRolAsync(NpgsqlConnection conexion, CancellationToken ct)
    {
        const string sql = "SELECT rolsuper, rolbypassrls FROM pg_roles WHERE rolname = current_user";

        await using var comando = new NpgsqlCommand(sql, conexion);
        await using var lector = await comando.ExecuteReaderAsync(ct);

        // With no row for current_user, this throws whatever level RolPrivilegiado has.
        if (!await lector.ReadAsync(ct))
            throw new PgRlsConfiguracionException("No se pudo obtener el rol actual desde pg_roles.");

        // Either attribute alone is enough to bypass the policies.
        var privilegiado = lector.GetBoolean(0) || lector.GetBoolean(1);

        if (privilegiado)
        {
            ActuarSegunNivel(
                _opciones.RolPrivilegiado,
                "El rol actual es superusuario o tiene BYPASSRLS e ignora todas las políticas; RLS no protegería ningún dato.");
        }
    }

    /// <summary>
    /// Una tabla con RLS activado cuyo propietario no ha recibido
    /// ALTER TABLE ... FORCE ROW LEVEL SECURITY no protege nada cuando la
    /// conexión usa ese mismo rol —caso normal en una API—, porque el
    /// propietario ignora sus propias políticas.
    /// </summary>
    private async Task ValidarTablasSinForceAsync(NpgsqlConnection conexion, CancellationToken ct)
    {
        // Only tables owned by current_user that have RLS enabled but not forced are listed. They
        // are sorted so that the message lists them in a stable order.
        const string sql = """
            SELECT n.nspname || '.' || c.relname
            FROM pg_class c
            JOIN pg_namespace n ON n.oid = c.relnamespace
            WHERE c.relrowsecurity
              AND NOT c.relforcerowsecurity
              AND c.relowner = (SELECT oid FROM pg_roles WHERE rolname = current_user)
            ORDER BY 1
            """;

        var tablas = new List<string>();

        try
        {
            await using var comando = new NpgsqlCommand(sql, conexion);
            await using var lector = await comando.ExecuteReaderAsync(ct);

            while (await lector.ReadAsync(ct))
            {
                var nombre = lector.GetString(0);

                // Allowed entries are compared against the "schema.table" text built by the query.
                if (!_opciones.TablasSinForcePermitidas.Contains(nombre))
                    tablas.Add(nombre);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Un rol sin permiso para leer el catálogo no debería impedir
            // arrancar la aplicación. Se avisa y se continúa.
            _logger.LogWarning(
                ex,
                "No se pudo comprobar en pg_class si existen tablas RLS propias sin FORCE ROW LEVEL SECURITY; la aplicación continuará");
            // A failed catalog read ends this check with no finding. Cancellation is not caught
            // and propagates to the caller.
            return;
        }

        if (tablas.Count == 0)
            return;

        var mensaje = "El propietario de una tabla ignora sus propias políticas salvo que se ejecute " +
                      "ALTER TABLE ... FORCE ROW LEVEL SECURITY. Tablas detectadas: " +
                      string.Join(", ", tablas) + ". " +
                      "Si es deliberado, añade cada tabla a TablasSinForcePermitidas.";

        ActuarSegunNivel(_opciones.TablasRlsSinForce, mensaje);
    }

    private async Task ValidarPoliticasAsync(NpgsqlConnection conexion, CancellationToken ct)
    {
        // With a comma-separated list, has_table_privilege is true if any one of the privileges is
        // held, so the check covers policies on tables the role can use in at least one way.
        const string sql = """
            SELECT n.nspname,
                   c.relname,
                   p.polname,
                   pg_get_expr(p.polqual, p.polrelid),
                   pg_get_expr(p.polwithcheck, p.polrelid)
            FROM pg_policy p
            JOIN pg_class c ON c.oid = p.polrelid
            JOIN pg_namespace n ON n.oid = c.relnamespace
            WHERE has_table_privilege(c.oid, 'SELECT, INSERT, UPDATE, DELETE')
            ORDER BY n.nspname, c.relname, p.polname
            """;

        var politicas = new List<Politica>();

        try
        {
            await using var comando = new NpgsqlCommand(sql, conexion);
            await using var lector = await comando.ExecuteReaderAsync(ct);

            while (await lector.ReadAsync(ct))
            {
                // The name "schema.table.policy" is the form matched against
                // PoliticasSinNullifPermitidas. A USING or WITH CHECK column is null when the
                // policy lacks that clause.
                politicas.Add(new Politica(
                    $"{lector.GetString(0)}.{lector.GetString(1)}.{lector.GetString(2)}",
                    lector.IsDBNull(3) ? null : lector.GetString(3),
                    lector.IsDBNull(4) ? null : lector.GetString(4)));
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Un script ejecutado con un rol sin permiso para leer pg_policy
            // no debería impedir arrancar la aplicación. Se avisa y se continúa.
            _logger.LogWarning(
                ex,
                "No se pudieron leer los catálogos de políticas para comprobar las claves y el uso de nullif; la aplicación continuará");
            return;
        }

        // Materialized because the regex-based iterator would otherwise run again for each query
        // below.
        var apariciones = politicas.SelectMany(ExtraerApariciones).ToList();

        if (_opciones.PoliticasSinNullif != NivelAvisoRls.Ignorar)
        {
            // Distinct is needed because the same policy and key can match in both USING and WITH
            // CHECK, or more than once in one clause.
            var sinNullif = apariciones
                .Where(aparicion =>
                    aparicion.CastInseguro && !aparicion.ProtegidaConNullif &&
                    !_opciones.PoliticasSinNullifPermitidas.Contains(aparicion.Politica))
                .Select(aparicion => $"{aparicion.Politica} (clave {aparicion.Clave})")
                .Distinct(StringComparer.Ordinal)
                .ToList();

            if (sinNullif.Count > 0)
            {
                var mensaje =
                    "Tras DISCARD ALL el GUC personalizado vale cadena vacía, no NULL, por lo que " +
                    "current_setting('clave', true)::integer o ::uuid lanza SQLSTATE 22P02 en cada " +
                    "consulta de una conexión reciclada sin contexto. Cada aparición debe usar " +
                    "nullif(current_setting('clave', true), '')::tipo. Políticas y claves " +
                    "detectadas: " + string.Join(", ", sinNullif) + ".";

                ActuarSegunNivel(_opciones.PoliticasSinNullif, mensaje);
            }
        }

        // Only the key check remains after this point, so ignoring it ends the method.
        if (_opciones.ClavesSinPolitica == NivelAvisoRls.Ignorar)
            return;

        // Key names are compared without regard to case in both directions.
        var clavesPermitidas = _opciones.ClavesPermitidas.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var clavesReferenciadas = apariciones.Select(aparicion => aparicion.Clave).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Clave que la librería fija pero ninguna política lee. Indica,
        // casi siempre, una errata: por ejemplo app.entidad en vez de
        // app.entidad_id, y en producción se manifiesta como «cero filas».
        var escritasSinLector = _opciones.ClavesPermitidas
            .Where(clave => !clavesReferenciadas.Contains(clave) &&
                            !_opciones.ClavesSinPoliticaPermitidas.Contains(clave))
            .OrderBy(clave => clave, StringComparer.Ordinal)
            .ToList();

        // Clave que alguna política lee pero la librería no puede fijar.
        // Puede ser legítimo (una GUC propia de la aplicación ajena a este
        // paquete) o un error tipográfico; si es deliberado se permite.
        var leidasSinEscritor = apariciones
            .Where(aparicion =>
                !clavesPermitidas.Contains(aparicion.Clave) &&
                !_opciones.ClavesSinPoliticaPermitidas.Contains(aparicion.Clave))
            .GroupBy(aparicion => aparicion.Clave, StringComparer.OrdinalIgnoreCase)
            .OrderBy(grupo => grupo.Key, StringComparer.OrdinalIgnoreCase)
            .Select(grupo =>
                grupo.Key + " (" +
                string.Join(", ", grupo.Select(x => x.Politica).Distinct(StringComparer.Ordinal)) + ")")
            .ToList();

        // Both lists are combined into one message and handled at the single level
        // ClavesSinPolitica.
        if (escritasSinLector.Count == 0 && leidasSinEscritor.Count == 0)
            return;

        var mensajes = new List<string>();

        if (escritasSinLector.Count > 0)
        {
            mensajes.Add(
                "La librería fijará estas variables y ninguna política las lee: " +
                string.Join(", ", escritasSinLector) +
                ". Esto suele indicar una errata, por ejemplo app.entidad en vez de app.entidad_id, " +
                "y en producción se manifiesta como \"cero filas\", no como un error.");
        }

        if (leidasSinEscritor.Count > 0)
        {
            mensajes.Add(
                "Estas políticas leerán variables que la librería nunca fija: " +
                string.Join("; ", leidasSinEscritor) + ".");
        }

        ActuarSegunNivel(_opciones.ClavesSinPolitica, string.Join(" ", mensajes));
    }

    private static IEnumerable<Aparicion> ExtraerApariciones(Politica politica)
    {
        // Qual is the USING clause and WithCheck the WITH CHECK clause. Each one is scanned on its
        // own, and null or empty clauses are skipped.
        foreach (var expresion in new[] { politica.Qual, politica.WithCheck })
        {
            if (string.IsNullOrEmpty(expresion))
                continue;

            foreach (Match aparicion in PatronCurrentSetting.Matches(expresion))
            {
                // The unsafe cast applies to the call's own result, so it runs before any nullif
                // around the call and that nullif does not protect it.
                var castInseguro = TieneCastInseguro(expresion, aparicion);
                yield return new Aparicion(
                    politica.Nombre,
                    aparicion.Groups["clave"].Value,
                    castInseguro,
                    !castInseguro && EstaDentroDeNullif(expresion, aparicion.Index));
            }
        }
    }

    private static bool TieneCastInseguro(string expresion, Match aparicion)
    {
        // Only the text after the call is examined, so a cast written on the literal inside the
        // call does not count.
        var restante = expresion[(aparicion.Index + aparicion.Length)..];
        var match = PatronCastPosterior.Match(restante);

        if (!match.Success)
            return false;

        // Double quotes are removed so that a quoted "text" counts as text.
        var tipo = match.Groups["tipo"].Value.Replace("\"", string.Empty, StringComparison.Ordinal);

        // Casts to text, varchar or character varying are treated as harmless because an empty
        // string stays valid for them. Any other type, such as integer or uuid, counts as unsafe.
        return !tipo.Equals("text", StringComparison.OrdinalIgnoreCase) &&
               !tipo.Equals("varchar", StringComparison.OrdinalIgnoreCase) &&
               !tipo.Equals("character varying", StringComparison.OrdinalIgnoreCase);
    }

    private static bool EstaDentroDeNullif(string expresion, int posicion)
    {
        // Only nullif calls that begin before the occurrence can enclose it, and one enclosing
        // call is enough. For "(NULLIF(current_setting('app.x'::text, true), ''::text))::integer",
        // the NULLIF closes after ''::text, beyond the occurrence, so it is protected.
        foreach (Match match in PatronNullif.Matches(expresion[..posicion]))
        {
            var apertura = expresion.IndexOf('(', match.Index);
            var cierre = BuscarCierreParentesis(expresion, apertura);

            // A nullif with no closing parenthesis is treated as enclosing whatever follows it.
            if (cierre < 0 || cierre > posicion)
                return true;
        }

        return false;
    }

    private static int BuscarCierreParentesis(string expresion, int apertura)
    {
        // Scanning starts on the opening parenthesis itself, so the depth becomes 1 at once and
        // returns to 0 on its matching closing one.
        int profundidad = 0;
        bool enCadena = false;
        bool enIdentificador = false;

        for (int i = apertura; i < expresion.Length; i++)
        {
            var caracter = expresion[i];

            if (enCadena)
            {
                // A doubled single quote is an escaped quote inside a string literal and does not
                // end it, so both characters are skipped.
                if (caracter == '\'' && i + 1 < expresion.Length && expresion[i + 1] == '\'')
                {
                    i++;
                    continue;
                }

                if (caracter == '\'')
                    enCadena = false;

                continue;
            }

            if (enIdentificador)
            {
                // A doubled double quote inside a quoted identifier is likewise an escape, so
                // parentheses inside identifiers are not counted either.
                if (caracter == '"' && i + 1 < expresion.Length && expresion[i + 1] == '"')
                {
                    i++;
                    continue;
                }

                if (caracter == '"')
                    enIdentificador = false;

                continue;
            }

            // Outside strings and identifiers, only quotes and parentheses change the state, and
            // all other characters are passed over.
            if (caracter == '\'')
            {
                enCadena = true;
            }
            else if (caracter == '"')
            {
                enIdentificador = true;
            }
            else if (caracter == '(')
            {
                profundidad++;
            }
            else if (caracter == ')')
            {
                profundidad--;

                if (profundidad == 0)
                    return i;
            }
        }

        // Returns -1 when the text ends before the depth returns to 0.
        return -1;
    }

    private void ActuarSegunNivel(NivelAvisoRls nivel, string mensaje)
    {
        switch (nivel)
        {
            case NivelAvisoRls.Ignorar:
                break;

            case NivelAvisoRls.Avisar:
                // The message goes in as a template argument, so braces in policy text are not
                // read as placeholders.
                _logger.LogWarning("{MensajeRls}", mensaje);
                break;

            case NivelAvisoRls.Fallar:
                throw new PgRlsConfiguracionException(mensaje);

            default:
                // Any value outside the three known levels is refused instead of being silently
                // ignored.
                throw new PgRlsConfiguracionException(
                    $"El nivel de aviso RLS '{nivel}' no es válido.");
        }
    }

    private sealed record Politica(string Nombre, string? Qual, string? WithCheck);

    /// <summary>
    /// ProtegidaConNullif is only true when CastInseguro is false, because ExtraerApariciones sets
    /// it that way.
    /// </summary>
    private sealed record Aparicion(
        string Politica,
        string Clave,
        bool CastInseguro,
        bool ProtegidaConNullif);
}
