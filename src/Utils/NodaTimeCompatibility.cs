using Dapper;
using NodaTime;
using System.Data;

namespace MelraRio.Utils;

/// <summary>
/// Habilita compatibilidad automática entre NodaTime (modelos existentes) y Npgsql 10 (.NET 10).
/// 
/// Npgsql 10 mapea timestamptz → DateTime (UTC), timestamp → DateTime (Unspecified), date → DateOnly, time → TimeOnly.
/// Pero los modelos EntityBase/DtoBase de la gema usan NodaTime.Instant, LocalDateTime, LocalDate, LocalTime.
/// 
/// Este handler de Dapper intercepta las conversiones automáticamente:
///   - DB (DateTime) → Modelo (NodaTime):    DateTime → Instant / LocalDateTime / LocalDate / LocalTime
///   - Modelo (NodaTime) → DB (Parámetros):  Instant → DateTime / LocalDateTime / LocalDate / LocalTime
/// 
/// USO:
///   Llamar NodaTimeCompatibility.EnableDateTimeCompatibility() UNA VEZ al inicio de la aplicación,
///   antes de cualquier query Dapper.
/// </summary>
public static class NodaTimeCompatibility
{
    private static readonly object _lock = new();
    private static bool _configured = false;

    /// <summary>
    /// Configura los type handlers de Dapper para NodaTime ↔ Npgsql DateTime.
    /// Llamar al inicio de la aplicación (antes del primer query).
    /// Thread-safe: solo se configura una vez.
    /// </summary>
    public static void EnableDateTimeCompatibility()
    {
        // The outer check skips the lock once setup is done. The inner check stops a thread that
        // waited on the lock from registering everything again.
        if (_configured) return;
        lock (_lock)
        {
            if (_configured) return;

            // Dapper calls a handler's SetValue only for types outside its built-in type map.
            foreach (Type tipo in new[] { typeof(DateTime), typeof(TimeSpan), typeof(DateOnly), typeof(TimeOnly) })
                SqlMapper.RemoveTypeMap(tipo);

            // --- DB → Modelo: columnas timestamptz/timestamp (DateTime) → NodaTime ---
            SqlMapper.AddTypeHandler(new InstantToDateTimeHandler());
            SqlMapper.AddTypeHandler(new NullableInstantToDateTimeHandler());

            // --- DB → Modelo: columnas time (TimeSpan) → NodaTime ---
            SqlMapper.AddTypeHandler(new NodaTimeToTimeSpanHandler());
            SqlMapper.AddTypeHandler(new NodaTimeToNullableTimeSpanHandler());

            // --- DB → Modelo: date → DateOnly (CenterDeployment.FechaInicioConcesion etc.) ---
            SqlMapper.AddTypeHandler(new DateOnlyParameterHandler());
            SqlMapper.AddTypeHandler(new NullableDateOnlyParameterHandler());
            SqlMapper.AddTypeHandler(new TimeOnlyParameterHandler());
            SqlMapper.AddTypeHandler(new NullableTimeOnlyParameterHandler());

            // Set only after every handler is added, so IsEnabled is not true part-way through
            // registration.
            _configured = true;
        }
    }

    /// <summary>
    /// Comprueba si la compatibilidad ya fue configurada.
    /// </summary>
    public static bool IsEnabled => _configured;
}

// ============================================================
// HANDLERS: DB (DateTime) → Modelo (NodaTime.Instant)
// ============================================================

/// <summary>
/// Convierte Instant (de cualquier tipo DB) → DateTime para columnas timestamptz.
/// SetValue: DateTime → Instant.
/// </summary>
internal sealed class InstantToDateTimeHandler : SqlMapper.TypeHandler<DateTime>
{
    /// <summary>
    /// LocalDateTime and LocalDate come back with Unspecified kind, while Instant and
    /// DateTimeOffset come back as UTC. A DateTime keeps its own Kind. A database null becomes
    /// default(DateTime).
    /// </summary>
    public override DateTime Parse(object value)
    {
        return value switch
        {
            Instant instant => instant.ToDateTimeUtc(),
            LocalDateTime ldt => ldt.ToDateTimeUnspecified(),
            LocalDate ld => ld.ToDateTimeUnspecified(),
            DateTime dt => dt,
            DateTimeOffset dto => dto.UtcDateTime,
            DateOnly d => d.ToDateTime(TimeOnly.MinValue),
            null or DBNull => default,
            _ => throw new InvalidCastException(
                $"No se puede convertir {value.GetType().Name} a DateTime. " +
                $"Valor recibido: {value}")
        };
    }

    public override void SetValue(IDbDataParameter parameter, DateTime value)
    {
        // Unspecified values are taken as already UTC and not shifted: 10:00 Unspecified is sent
        // as 10:00Z. Local values are converted with the machine's time zone.
        var utc = value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
        };
        // The parameter receives an Instant, not the DateTime itself.
        parameter.Value = Instant.FromDateTimeUtc(utc);
    }
}

/// <summary>
/// Convierte Instant? (de cualquier tipo DB) → DateTime? para columnas timestamptz.
/// </summary>
internal sealed class NullableInstantToDateTimeHandler : SqlMapper.TypeHandler<DateTime?>
{
    public override DateTime? Parse(object value)
    {
        return value switch
        {
            null or DBNull => null,
            Instant i => i.ToDateTimeUtc(),
            LocalDateTime ldt => ldt.ToDateTimeUnspecified(),
            LocalDate ld => ld.ToDateTimeUnspecified(),
            DateTime dt => dt,
            DateTimeOffset dto => dto.UtcDateTime,
            DateOnly d => d.ToDateTime(TimeOnly.MinValue),
            _ => throw new InvalidCastException(
                $"No se puede convertir {value.GetType().Name} a DateTime?. " +
                $"Valor recibido: {value}")
        };
    }

    public override void SetValue(IDbDataParameter parameter, DateTime? value)
    {
        if (value.HasValue)
        {
            var utc = value.Value.Kind switch
            {
                DateTimeKind.Utc => value.Value,
                DateTimeKind.Local => value.Value.ToUniversalTime(),
                _ => DateTime.SpecifyKind(value.Value, DateTimeKind.Utc)
            };
            parameter.Value = Instant.FromDateTimeUtc(utc);
        }
        else
        {
            // A null value is sent as DBNull so the column gets SQL NULL.
            parameter.Value = DBNull.Value;
        }
    }
}

// ============================================================
// HANDLERS: DB (TimeSpan) → Modelo (NodaTime.LocalTime)
// ============================================================

/// <summary>
/// Convierte LocalTime (de cualquier tipo DB) → TimeSpan para columnas time.
/// Npgsql devuelve TimeSpan para TIME columns; este handler lo convierte a LocalTime.
/// SetValue: TimeSpan → LocalTime.
/// </summary>
internal sealed class NodaTimeToTimeSpanHandler : SqlMapper.TypeHandler<TimeSpan>
{
    /// <summary>
    /// TickOfDay is time since midnight, so LocalTime 13:30 gives a TimeSpan of 13:30:00.
    /// </summary>
    public override TimeSpan Parse(object value)
    {
        return value switch
        {
            LocalTime lt => new TimeSpan(lt.TickOfDay),
            TimeOnly to => to.ToTimeSpan(),
            TimeSpan ts => ts,
            null or DBNull => default,
            _ => throw new InvalidCastException(
                $"No se puede convertir {value.GetType().Name} a TimeSpan. " +
                $"Valor recibido: {value}")
        };
    }

    public override void SetValue(IDbDataParameter parameter, TimeSpan value)
    {
        // TimeSpan representa duraciones (ej. 12:35:45) no horas del dia.
        // LocalTime solo admite 0-23:59:59, entonces convertir directamente causa error.
        // PostgreSQL time tambien es solo hora del dia (0-24:00:00).
        if (value.TotalHours >= 24 || value < TimeSpan.Zero)
        {
            // Exactly 24:00:00 is rejected too, because its TotalHours is 24.
            throw new ArgumentOutOfRangeException(nameof(value),
                $"TimeSpan {value} excede el rango de PostgreSQL 'time' (0-24 horas). " +
                "Considera usar 'interval' en PostgreSQL para duraciones mayores.");
        }
        // Ticks are read as time since midnight: 12:35:45 becomes LocalTime 12:35:45.
        parameter.Value = LocalTime.FromTicksSinceMidnight(value.Ticks);
    }
}

/// <summary>
/// Convierte LocalTime? (de cualquier tipo DB) → TimeSpan? para columnas time.
/// </summary>
internal sealed class NodaTimeToNullableTimeSpanHandler : SqlMapper.TypeHandler<TimeSpan?>
{
    public override TimeSpan? Parse(object value)
    {
        return value switch
        {
            null or DBNull => null,
            LocalTime lt => new TimeSpan(lt.TickOfDay),
            TimeOnly to => to.ToTimeSpan(),
            TimeSpan ts => ts,
            _ => throw new InvalidCastException(
                $"No se puede convertir {value.GetType().Name} a TimeSpan?. " +
                $"Valor recibido: {value}")
        };
    }

    public override void SetValue(IDbDataParameter parameter, TimeSpan? value)
    {
        if (value.HasValue)
        {
            var ts = value.Value;
            // Same range rule as the non-nullable handler, so negative values and values of 24
            // hours or more throw.
            if (ts.TotalHours >= 24 || ts < TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(value),
                    $"TimeSpan {ts} excede el rango de PostgreSQL 'time' (0-24 horas). " +
                    "Considera usar 'interval' en PostgreSQL para duraciones mayores.");
            }
            parameter.Value = LocalTime.FromTicksSinceMidnight(ts.Ticks);
        }
        else
        {
            parameter.Value = DBNull.Value;
        }
    }
}
