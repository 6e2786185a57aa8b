using System.Reflection;
using MelraRio.Migrations;

namespace MelraRio.Auditoria;

/// <summary>Migraciones de esquema del paquete de auditoría.</summary>
public static class AuditoriaMigraciones
{
    /// <summary>Recurso embebido con el SQL de auditoría.</summary>
    private const string Recurso = "MelraRio.Auditoria.auditoria.sql";

    /// <summary>Fuente de las migraciones de auditoría, adaptada a <paramref name="opciones"/>.</summary>
    public static IMigrationSource Fuente(AuditoriaOpciones opciones)
    {
        ArgumentNullException.ThrowIfNull(opciones);
        // The options are validated before the embedded resource is opened, so a bad name fails
        // fast even when the resource is missing.
        opciones.Validar();

        using Stream flujo = typeof(AuditoriaMigraciones).Assembly.GetManifestResourceStream(Recurso)
            ?? throw new InvalidOperationException("No se encuentra el recurso embebido '" + Recurso + "'.");
        using StreamReader lector = new StreamReader(flujo);

        return Fuente(opciones, lector.ReadToEnd());
    }

    /// <summary>
    /// Internal overload that takes the SQL text directly; it validates again because callers can
    /// reach it without passing through the public overload.
    /// </summary>
    internal static IMigrationSource Fuente(AuditoriaOpciones opciones, string sql)
    {
        ArgumentNullException.ThrowIfNull(opciones);
        ArgumentNullException.ThrowIfNull(sql);
        opciones.Validar();

        // Sustitución textual de los marcadores: nombres de objeto e identificadores controlados
        // por las opciones validadas, nunca por entrada de usuario en tiempo de ejecución.
        sql = sql.Replace("{{esquema}}", opciones.Esquema, StringComparison.Ordinal)
                 .Replace("{{rol_aplicacion}}", opciones.RolAplicacion, StringComparison.Ordinal)
                 .Replace("{{columna_inquilino}}", opciones.ColumnaInquilino, StringComparison.Ordinal)
                 .Replace("{{clave_inquilino}}", opciones.ClaveInquilino, StringComparison.Ordinal)
                 .Replace("{{clave_actor}}", opciones.ClaveActor, StringComparison.Ordinal)
                 .Replace("{{clave_motivo}}", opciones.ClaveMotivo, StringComparison.Ordinal)
                 .Replace("{{clave_correlacion}}", opciones.ClaveCorrelacion, StringComparison.Ordinal)
                 .Replace("{{exigir_actor}}", opciones.ExigirActor ? "true" : "false", StringComparison.Ordinal);

        // Splitting on '\n' and trimming '\r' accepts both LF and CRLF scripts, so a resource
        // saved with Windows line endings yields the same lines.
        string[] lineas = sql.Split('\n')
            .Select(l => l.TrimEnd('\r'))
            .ToArray();

        return new FuenteEnMemoria(lineas);
    }

    /// <summary>Fuente de migraciones en memoria.</summary>
    internal sealed class FuenteEnMemoria(string[] lineas) : IMigrationSource
    {
        private readonly string[] contenido = lineas;

        /// <summary>
        /// The lines are already in memory; the await only satisfies the async iterator shape, and
        /// cancellation is checked before each line is yielded.
        /// </summary>
        public async IAsyncEnumerable<string> ReadLinesAsync(
            [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
        {
            foreach (string linea in contenido)
            {
                ct.ThrowIfCancellationRequested();
                yield return linea;
            }

            await Task.CompletedTask;
        }
    }
}
