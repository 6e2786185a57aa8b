using Dapper;

namespace MelraRio.Utils;

/// <summary>
/// Habilita compatibilidad directa entre Npgsql 10 (.NET 10) y los modelos existentes.
/// 
/// Npgsql 10 mapea timestamptz → DateTime (UTC), timestamp → DateTime (unspecified),
/// date → DateOnly, time → TimeOnly.
/// 
/// Este handler de Dapper intercepta las conversiones automáticamente:
///   - DB (DateTime/DateOnly/TimeOnly/TimeSpan) → Modelo (NodaTime)
///   - Modelo (NodaTime) → DB (Parámetros): convierte a tipos primitivos que Npgsql acepta
/// 
/// USO:
///   Llamar NpgsqlDateTimeCompatibility.EnableDateTimeCompatibility() UNA VEZ al inicio de la aplicación,
///   antes de cualquier query Dapper.
/// </summary>
public static class NpgsqlDateTimeCompatibility
{
    private static readonly object _lock = new();
    private static bool _configured = false;

    /// <summary>
    /// Configura los type handlers de Dapper para Npgsql 10 ↔ NodaTime.
    /// Llamar al inicio de la aplicación (antes del primer query).
    /// Thread-safe: solo se configura una vez.
    /// </summary>
    public static void EnableDateTimeCompatibility()
    {
        // Same double-checked pattern as NodaTimeCompatibility, but with its own flag. Calling
        // both classes registers both sets of handlers, including the DateOnly and TimeOnly
        // parameter handlers a second time.
        if (_configured) return;
        lock (_lock)
        {
            if (_configured) return;

            // Dapper calls a handler's SetValue only for types outside its built-in type map.
            foreach (Type tipo in new[] { typeof(DateTime), typeof(TimeSpan), typeof(DateOnly), typeof(TimeOnly) })
                SqlMapper.RemoveTypeMap(tipo);

            // --- DB → Modelo: DateTime (timestamptz/timestamp) → DateTime ---
            SqlMapper.AddTypeHandler(new DateOnlyToDateTimeHandler());
            SqlMapper.AddTypeHandler(new DateOnlyToNullableDateTimeHandler());

            // --- DB → Modelo: TimeSpan (time) → TimeSpan ---
            SqlMapper.AddTypeHandler(new TimeOnlyToTimeSpanHandler());
            SqlMapper.AddTypeHandler(new TimeOnlyToNullableTimeSpanHandler());

            // --- DB → Modelo: date → DateOnly / time → TimeOnly ---
            SqlMapper.AddTypeHandler(new DateOnlyParameterHandler());
            SqlMapper.AddTypeHandler(new NullableDateOnlyParameterHandler());
            SqlMapper.AddTypeHandler(new TimeOnlyParameterHandler());
            SqlMapper.AddTypeHandler(new NullableTimeOnlyParameterHandler());

            // Set only after all handlers are added, so IsEnabled is not true part-way through
            // registration.
            _configured = true;
        }
    }

    /// <summary>
    /// Comprueba si la compatibilidad ya fue configurada.
    /// </summary>
    public static bool IsEnabled => _configured;
}
