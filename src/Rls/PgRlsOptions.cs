using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace MelraRio.Rls
{
    /// <summary>
    /// Opciones compartidas por la infraestructura RLS de PostgreSQL.
    /// </summary>
    public sealed class PgRlsOptions
    {
        /// <summary>
        /// Anchored with \z, not $, so a trailing newline cannot pass; only lowercase ASCII
        /// letters, digits and underscores on each side of a single dot, e.g. "app.tenant_id"
        /// passes, "App.Id" or "app.a.b" fail.
        /// </summary>
        private static readonly Regex PatronClave = new Regex(
            @"^[a-z_][a-z0-9_]*\.[a-z_][a-z0-9_]*\z",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Obtiene o establece la estrategia de contexto RLS.
        /// </summary>
        public EstrategiaContextoRls Estrategia { get; set; }

        /// <summary>
        /// Obtiene una colección que contiene representaciones de cadena de todas las claves RLS permitidas.
        /// </summary>
        public ISet<string> ClavesPermitidas { get; } =
            new HashSet<string>(System.StringComparer.Ordinal);

        /// <summary>
        /// Indica si se debe validar la cadena de conexión.
        /// </summary>
        public bool ValidarCadenaConexion { get; set; } = true;

        /// <summary>
        /// Indica si se debe validar el rol de la conexión.
        /// </summary>
        public bool ValidarRol { get; set; } = true;

        /// <summary>
        /// Indica el nivel de aviso ante un rol privilegiado.
        /// </summary>
        public NivelAvisoRls RolPrivilegiado { get; set; } = NivelAvisoRls.Fallar;

        /// <summary>
        /// Devuelve la severidad de las tablas con RLS habilitado pero sin FORCE.
        /// </summary>
        public NivelAvisoRls TablasRlsSinForce { get; set; } = NivelAvisoRls.Avisar;

        /// <summary>
        /// Indica el nivel de aviso de las políticas que incluyen políticas sin protección NULLIF.
        /// </summary>
        public NivelAvisoRls PoliticasSinNullif { get; set; } = NivelAvisoRls.Avisar;

        /// <summary>
        /// Devuelve la severidad de las claves sin política RLS.
        /// </summary>
        public NivelAvisoRls ClavesSinPolitica { get; set; } = NivelAvisoRls.Avisar;

        /// <summary>
        /// Obtiene las tablas que no deben ser incluidas en las comprobaciones de FORCE.
        /// </summary>
        public ISet<string> TablasSinForcePermitidas { get; } =
            new HashSet<string>(System.StringComparer.Ordinal);

        /// <summary>
        /// Devuelve una colección de cadenas que contiene todas las políticas NULLIF permitidas.
        /// </summary>
        public ISet<string> PoliticasSinNullifPermitidas { get; } =
            new HashSet<string>(System.StringComparer.Ordinal);

        /// <summary>
        /// Obtiene las claves exentas de la comprobación de políticas.
        /// </summary>
        public ISet<string> ClavesSinPoliticaPermitidas { get; } =
            new HashSet<string>(System.StringComparer.Ordinal);

        /// <summary>
        /// Obtiene o establece el nivel de registro para las consultas sin inquilino.
        /// </summary>
        public LogLevel NivelLogSinInquilino { get; set; } = LogLevel.Debug;

        /// <summary>
        /// Valida la configuración.
        /// </summary>
        public void Validar()
        {
            // An empty whitelist is rejected outright rather than meaning "allow everything".
            if (ClavesPermitidas.Count == 0)
            {
                throw new PgRlsConfiguracionException("La lista de claves RLS permitidas no puede estar vacía.");
            }

            foreach (var clave in ClavesPermitidas)
            {
                // The set is ordinal and allows a null entry, so null has to be checked here
                // before IndexOf.
                if (clave == null)
                {
                    throw new PgRlsConfiguracionException("Las claves GUC RLS permitidas no pueden ser nulas.");
                }

                // A key starting with a dot gives index 0, so the prefix stays empty and the regex
                // rejects it.
                var idPunto = clave.IndexOf('.', System.StringComparison.Ordinal);
                var prefijo = idPunto > 0 ? clave.Substring(0, idPunto) : string.Empty;
                // Any prefix of exactly "pg" or starting with "pg_" is refused even when the
                // pattern matches, e.g. "pg_foo.bar" fails while "pgx.bar" passes.
                if (!PatronClave.IsMatch(clave) || prefijo == "pg" || prefijo.StartsWith("pg_", System.StringComparison.Ordinal))
                {
                    // Validation stops at the first bad key, so later invalid keys are only
                    // reported after this one is corrected.
                    throw new PgRlsConfiguracionException(
                        $"La clave GUC RLS '{clave}' no es válida. Debe tener exactamente un punto, usar minúsculas y no emplear el prefijo reservado 'pg'.");
                }
            }
        }
    }
}
