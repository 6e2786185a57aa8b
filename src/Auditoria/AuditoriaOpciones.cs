using System.Text.RegularExpressions;

namespace MelraRio.Auditoria;

/// <summary>Opciones del paquete de auditoría.</summary>
/// <remarks>
/// Todos los valores configurables se interpolan como identificadores en el SQL, así que
/// <see cref="Validar"/> restringe cada uno a un identificador o clave válido: aunque el origen
/// sea configuración de la aplicación, se valida para no convertir el motor en inyección SQL.
/// No guarda credenciales.
/// </remarks>
public sealed class AuditoriaOpciones
{
    /// <summary>
    /// PostgreSQL truncates identifiers to 63 bytes, so the first character plus {0,62} caps names
    /// at 63; \z rejects a trailing newline that $ would allow.
    /// </summary>
    private static readonly Regex PatronIdentificador = new Regex(
        @"^[a-z_][a-z0-9_]{0,62}\z", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Exactly one dot: "app.tenant_id" passes, while "tenant_id" or "a.b.c" fail, matching the
    /// prefix.name form of custom GUC settings.
    /// </summary>
    private static readonly Regex PatronClave = new Regex(
        @"^[a-z_][a-z0-9_]*\.[a-z_][a-z0-9_]*\z", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Roles reservados de PostgreSQL que no pueden usarse como rol de aplicación.</summary>
    private static readonly HashSet<string> RolesReservados = new HashSet<string>
    {
        "public", "current_user", "current_role", "session_user", "none",
    };

    /// <summary>Esquema del historial. Por defecto <c>public</c>.</summary>
    public string Esquema { get; set; } = "public";

    /// <summary>Columna de inquilino esperada en las tablas auditadas. Por defecto <c>tenant_id</c>.</summary>
    public string ColumnaInquilino { get; set; } = "tenant_id";

    /// <summary>GUC del inquilino. Por defecto <c>app.tenant_id</c>.</summary>
    public string ClaveInquilino { get; set; } = "app.tenant_id";

    /// <summary>GUC del actor. Por defecto <c>app.usuario_id</c>.</summary>
    public string ClaveActor { get; set; } = "app.usuario_id";

    /// <summary>GUC del motivo. Por defecto <c>app.motivo</c>.</summary>
    public string ClaveMotivo { get; set; } = "app.motivo";

    /// <summary>GUC de la correlación. Por defecto <c>app.correlacion</c>.</summary>
    public string ClaveCorrelacion { get; set; } = "app.correlacion";

    /// <summary>Rol de aplicación. Obligatorio: no tiene valor por defecto.</summary>
    /// <remarks>Debe coincidir con el rol de aplicación del motor. Un valor incorrecto se detecta
    /// al aplicar la migración (<c>42704</c>), no aquí: no se consulta la base en este método.</remarks>
    public string RolAplicacion { get; set; }

    /// <summary>
    /// Exige un actor no vacío en cada escritura. Por defecto <c>false</c>.
    /// </summary>
    public bool ExigirActor { get; set; }

    /// <summary>Comprueba que todos los valores configurables sean válidos.</summary>
    public void Validar()
    {
        Identificador(Esquema, nameof(Esquema));
        Identificador(RolAplicacion, nameof(RolAplicacion));
        // Rejects names such as "public" or "pg_monitor"; the check runs after Identificador so
        // RolAplicacion is known to be non-null here.
        if (RolesReservados.Contains(RolAplicacion) || RolAplicacion.StartsWith("pg_", StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "RolAplicacion no puede ser '" + RolAplicacion + "': es un nombre de rol reservado de PostgreSQL.",
                nameof(RolAplicacion));
        }

        // Every property below ends up inside the migration SQL by plain text replacement, so none
        // may be skipped here.
        Identificador(ColumnaInquilino, nameof(ColumnaInquilino));
        Clave(ClaveInquilino, nameof(ClaveInquilino));
        Clave(ClaveActor, nameof(ClaveActor));
        Clave(ClaveMotivo, nameof(ClaveMotivo));
        Clave(ClaveCorrelacion, nameof(ClaveCorrelacion));
    }

    private static void Identificador(string valor, string propiedad)
    {
        if (valor is null || !PatronIdentificador.IsMatch(valor))
        {
            throw new ArgumentException(
                propiedad + " no es un identificador válido (minúsculas, dígitos y '_', máximo 63 caracteres).",
                propiedad);
        }
    }

    private static void Clave(string valor, string propiedad)
    {
        if (valor is null || !PatronClave.IsMatch(valor))
        {
            throw new ArgumentException(
                propiedad + " no es una clave GUC válida; debe tener la forma 'prefijo.nombre' en minúsculas.",
                propiedad);
        }
    }
}
