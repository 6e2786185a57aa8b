using MelraRio.Interfaces;

namespace MelraRio.Auditoria;

/// <summary>Historial de cambios de las tablas auditadas.</summary>
public interface IAuditoria
{
    /// <summary>Fija el actor y la correlación de la transacción abierta de <paramref name="sesion"/>.</summary>
    Task EstablecerAsync(IDbSession sesion, string actor, string? correlacion = null, CancellationToken ct = default);

    /// <summary>Fija el motivo de la transacción abierta de <paramref name="sesion"/>.</summary>
    Task EstablecerMotivoAsync(IDbSession sesion, string motivo, CancellationToken ct = default);

    /// <summary>Devuelve los cambios de un registro, del más antiguo al más reciente.</summary>
    Task<IReadOnlyList<CambioRegistrado>> ObtenerHistorialAsync(
        IDbSession sesion, string tabla, string registroId, CancellationToken ct = default);

    /// <summary>Importa cambios al historial en la transacción abierta y devuelve cuántos escribió.</summary>
    Task<long> ImportarHistorialAsync(
        IDbSession sesion, IEnumerable<CambioRegistrado> cambios, CancellationToken ct = default);
}
