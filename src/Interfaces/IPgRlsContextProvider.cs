using MelraRio.Rls;

namespace MelraRio.Interfaces;

/// <summary>Proveedor del contexto RLS de la operación en curso, implementado por el consumidor.</summary>
public interface IPgRlsContextProvider
{
    /// <summary>
    /// Devuelve el contexto RLS, <see cref="PgRlsContext.SinInquilino"/> para una petición legítima
    /// sin inquilino, o <c>null</c> si no se pudo resolver.
    /// </summary>
    ValueTask<PgRlsContext?> ObtenerContextoAsync(CancellationToken ct = default);
}
