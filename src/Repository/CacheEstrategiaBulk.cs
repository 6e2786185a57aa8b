using Dapper;
using MelraRio.Interfaces;
using Npgsql;
using System.Collections.Concurrent;
using System.Linq.Expressions;

namespace MelraRio.Repository;

/// <summary>
/// Cache del resultado de la consulta al catálogo de Postgres. Es <c>static</c> y no del
/// repositorio porque la cadena de conexión no está disponible hasta que llega la sesión: cachear por
/// repositorio ejecutaba la misma consulta varias veces por operación en todos los drivers.
/// </summary>
internal static class CacheEstrategiaBulk
{
    /// <summary>
    /// Wrapping the Task in Lazy lets concurrent callers for the same table share one catalog
    /// query, and the keys compare case-sensitively.
    /// </summary>
    internal static readonly ConcurrentDictionary<string, Lazy<Task<bool>>> RlsPorTabla =
        new(StringComparer.Ordinal);
}
