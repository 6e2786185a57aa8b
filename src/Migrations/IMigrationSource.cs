namespace MelraRio.Migrations;

/// <summary>Fuente de las líneas de un script de migración SQL.</summary>
public interface IMigrationSource
{
    /// <summary>Devuelve las líneas del script en orden.</summary>
    IAsyncEnumerable<string> ReadLinesAsync(CancellationToken ct = default);
}
