namespace MelraRio.Rls;

/// <summary>
/// Base de los errores del lado RLS de PostgreSQL.
/// </summary>
public class PgRlsException : Exception
{
    /// <summary>
    /// Base type, so callers can catch every RLS failure with one handler.
    /// </summary>
    public PgRlsException(string mensaje) : base(mensaje) { }

    public PgRlsException(string mensaje, Exception inner) : base(mensaje, inner) { }
}

/// <summary>
/// Configuración RLS inválida.
/// </summary>
public sealed class PgRlsConfiguracionException : PgRlsException
{
    public PgRlsConfiguracionException(string mensaje) : base(mensaje) { }

    public PgRlsConfiguracionException(string mensaje, Exception inner) : base(mensaje, inner) { }
}

/// <summary>
/// El proveedor de contexto RLS no resolvió ningún contexto. Un contexto ausente nunca se
/// interpreta como acceso global ni sin inquilino.
/// </summary>
public sealed class PgRlsContextoNoResueltoException : PgRlsException
{
    /// <summary>
    /// Raised when a provider returns null: an empty context must be requested explicitly through
    /// SinInquilino, never inferred from a missing one.
    /// </summary>
    public PgRlsContextoNoResueltoException()
        : base("El IPgRlsContextProvider devolvió null. Para una petición legítima sin " +
               "inquilino debe devolver PgRlsContext.SinInquilino.") { }

    public PgRlsContextoNoResueltoException(string mensaje) : base(mensaje) { }

    public PgRlsContextoNoResueltoException(string mensaje, Exception inner) : base(mensaje, inner) { }
}
