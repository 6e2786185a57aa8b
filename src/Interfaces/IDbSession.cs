using Npgsql;

namespace MelraRio.Interfaces;

/// <summary>Sesión de base de datos: una conexión y su transacción en curso.</summary>
public interface IDbSession : IDisposable
{
    /// <summary>Conexión abierta, o <c>null</c> mientras la sesión no está abierta.</summary>
    NpgsqlConnection? Connection { get; }

    /// <summary>Transacción en curso, o <c>null</c> si no se ha iniciado ninguna.</summary>
    NpgsqlTransaction? Transaction { get; }

    /// <summary>Abre la conexión si hace falta e inicia una transacción.</summary>
    Task BeginTransactionAsync(CancellationToken ct = default);
}
