/*
 * Dapper type handlers that map PostgreSQL date and time values to .NET types in both directions:
 * Parse converts whatever the provider returns for a column into the handler's target type, and
 * SetValue fills a command parameter from that type. The first four handlers target DateTime and
 * TimeSpan, turning DateOnly, DateTimeOffset and TimeOnly readings into them. On write, they
 * narrow a TimeSpan to a TimeOnly typed as time. The last four target DateOnly and TimeOnly, also
 * accept NodaTime readings, and always stamp the parameter with a date or time type, even for
 * null. Each nullable and non-nullable pair shares the same conversions and differs only in how
 * null is read and written.
 */
using System.Data;
using Dapper;
using Npgsql;
using NpgsqlTypes;

namespace MelraRio.Utils;

/// <summary>
/// Type handlers de Dapper que leen valores de fecha y hora como <see cref="DateTime"/> y
/// <see cref="TimeSpan"/> (y sus variantes anulables), aceptando también <see cref="DateOnly"/>,
/// <see cref="DateTimeOffset"/> y <see cref="TimeOnly"/>.
/// </summary>
/// <remarks>
/// En lectura, <c>null</c> y <see cref="DBNull"/> dan el valor por defecto (o <c>null</c> en las
/// variantes anulables); cualquier otro tipo no previsto lanza <see cref="InvalidCastException"/>.
/// En escritura, un <see cref="TimeSpan"/> fuera del rango de PostgreSQL <c>time</c> (0-24 horas)
/// lanza <see cref="ArgumentOutOfRangeException"/>.
/// </remarks>
internal sealed class DateOnlyToDateTimeHandler : SqlMapper.TypeHandler<DateTime>
{
    public override DateTime Parse(object value)
    {
        // DateOnly becomes midnight of that day. DateTimeOffset keeps its clock time and drops the
        // offset, so 10:00+02:00 reads as 10:00, not 08:00 UTC. A null reading yields
        // DateTime.MinValue rather than failing.
        return value switch
        {
            DateOnly date => date.ToDateTime(TimeOnly.MinValue),
            DateTime dateTime => dateTime,
            DateTimeOffset offset => offset.DateTime,
            DBNull or null => default,
            _ => throw new InvalidCastException(
                $"No se puede convertir {value.GetType().Name} a DateTime. " +
                $"Si usas UseNodaTime(), llama a NodaTimeCompatibility.EnableDateTimeCompatibility() " +
                $"en lugar de NpgsqlDateTimeCompatibility. Valor recibido: {value}")
        };
    }

    public override void SetValue(IDbDataParameter parameter, DateTime value)
    {
        // No DbType is set here, so the provider chooses the parameter type from the value itself.
        parameter.Value = value;
    }
}

internal sealed class DateOnlyToNullableDateTimeHandler : SqlMapper.TypeHandler<DateTime?>
{
    public override DateTime? Parse(object value)
    {
        // Null is matched first so a missing value becomes null instead of a default date; the
        // remaining arms convert as in the non-nullable handler.
        return value switch
        {
            null or DBNull => null,
            DateOnly date => date.ToDateTime(TimeOnly.MinValue),
            DateTime dateTime => dateTime,
            DateTimeOffset offset => offset.DateTime,
            _ => throw new InvalidCastException(
                $"No se puede convertir {value.GetType().Name} a DateTime?. " +
                $"Si usas UseNodaTime(), llama a NodaTimeCompatibility.EnableDateTimeCompatibility() " +
                $"en lugar de NpgsqlDateTimeCompatibility. Valor recibido: {value}")
        };
    }

    public override void SetValue(IDbDataParameter parameter, DateTime? value)
    {
        // Null is written as DBNull.Value with no type set, unlike the DateOnly and TimeOnly
        // handlers below.
        parameter.Value = value.HasValue ? value.Value : DBNull.Value;
    }
}

internal sealed class TimeOnlyToTimeSpanHandler : SqlMapper.TypeHandler<TimeSpan>
{
    public override TimeSpan Parse(object value)
    {
        // A null reading yields TimeSpan.Zero, which cannot be told apart from a stored midnight.
        return value switch
        {
            TimeOnly time => time.ToTimeSpan(),
            TimeSpan timeSpan => timeSpan,
            DBNull or null => default,
            _ => throw new InvalidCastException(
                $"No se puede convertir {value.GetType().Name} a TimeSpan. " +
                $"Valor recibido: {value}")
        };
    }

    public override void SetValue(IDbDataParameter parameter, TimeSpan value)
    {
        // A time column only holds values from 00:00 up to just under 24:00. For example,
        // 23:59:59.9999999 passes, while 1.02:00:00 (TotalHours 26) or any negative span is
        // rejected here with a message pointing to interval, before TimeOnly.FromTimeSpan could
        // fail on it.
        if (value.TotalHours >= 24 || value < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(value),
                $"TimeSpan {value} excede el rango de PostgreSQL 'time' (0-24 horas). " +
                $"Considera usar 'interval' en PostgreSQL para duraciones mayores.");
        }

        // Se envía como TimeOnly con DbType.Time para columnas 'time'.
        parameter.Value = TimeOnly.FromTimeSpan(value);
        // Setting DbType.Time binds the value as a time parameter rather than leaving the type to
        // inference.
        parameter.DbType = DbType.Time;
    }
}

internal sealed class TimeOnlyToNullableTimeSpanHandler : SqlMapper.TypeHandler<TimeSpan?>
{
    public override TimeSpan? Parse(object value)
    {
        // The conversions are the same as in the non-nullable handler, but null reads as null
        // instead of TimeSpan.Zero.
        return value switch
        {
            null or DBNull => null,
            TimeOnly time => time.ToTimeSpan(),
            TimeSpan timeSpan => timeSpan,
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
            // This is the same range rule as TimeOnlyToTimeSpanHandler: from 0 up to, but not
            // including, 24 hours.
            if (ts.TotalHours >= 24 || ts < TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(value),
                    $"TimeSpan {ts} excede el rango de PostgreSQL 'time' (0-24 horas). " +
                    $"Considera usar 'interval' en PostgreSQL para duraciones mayores.");
            }

            // Se envía como TimeOnly con DbType.Time para columnas 'time'.
            parameter.Value = TimeOnly.FromTimeSpan(ts);
            parameter.DbType = DbType.Time;
        }
        else
        {
            // A null value skips the range check and goes out as DBNull with no type set.
            parameter.Value = DBNull.Value;
        }
    }
}

/// <summary>
/// Type handlers de Dapper para <see cref="DateOnly"/> y <see cref="TimeOnly"/> (y sus variantes
/// anulables). En escritura fijan el tipo del parámetro, también para nulos: <c>NpgsqlDbType.Date</c>
/// o <c>NpgsqlDbType.Time</c> con Npgsql, <see cref="DbType.Date"/> o <see cref="DbType.Time"/> con
/// otros proveedores.
/// </summary>
/// <remarks>
/// En lectura, <see cref="DateOnly"/> acepta también <see cref="DateTime"/>, <see cref="DateTimeOffset"/>,
/// <c>NodaTime.LocalDate</c> y <c>NodaTime.LocalDateTime</c>; <see cref="TimeOnly"/> acepta también
/// <see cref="TimeSpan"/>, <see cref="DateTime"/> y <c>NodaTime.LocalTime</c>.
/// </remarks>
internal sealed class DateOnlyParameterHandler : SqlMapper.TypeHandler<DateOnly>
{
    public override DateOnly Parse(object value)
    {
        // Only the calendar date is kept: a DateTime or NodaTime LocalDateTime loses its time of
        // day, and a DateTimeOffset is cut in its own offset. So a value at 23:00-05:00 keeps its
        // local day rather than the next UTC day. A null reading yields DateOnly's default rather
        // than failing.
        return value switch
        {
            DateOnly date => date,
            DateTime dateTime => DateOnly.FromDateTime(dateTime),
            DateTimeOffset offset => DateOnly.FromDateTime(offset.DateTime),
            NodaTime.LocalDate nodaDate => new DateOnly(nodaDate.Year, nodaDate.Month, nodaDate.Day),
            NodaTime.LocalDateTime nodaDateTime => new DateOnly(nodaDateTime.Year, nodaDateTime.Month, nodaDateTime.Day),
            DBNull or null => default,
            _ => throw new InvalidCastException(
                $"No se puede convertir {value.GetType().Name} a DateOnly. " +
                $"Valor recibido: {value}")
        };
    }

    public override void SetValue(IDbDataParameter parameter, DateOnly value)
    {
        parameter.Value = value;
        // On an NpgsqlParameter the Npgsql-specific type is set so the value binds as date; any
        // other provider gets the generic DbType.Date.
        if (parameter is NpgsqlParameter p)
            p.NpgsqlDbType = NpgsqlDbType.Date;
        else
            parameter.DbType = DbType.Date;
    }
}

internal sealed class NullableDateOnlyParameterHandler : SqlMapper.TypeHandler<DateOnly?>
{
    public override DateOnly? Parse(object value)
    {
        return value switch
        {
            null or DBNull => null,
            DateOnly date => date,
            DateTime dateTime => DateOnly.FromDateTime(dateTime),
            DateTimeOffset offset => DateOnly.FromDateTime(offset.DateTime),
            NodaTime.LocalDate nodaDate => new DateOnly(nodaDate.Year, nodaDate.Month, nodaDate.Day),
            NodaTime.LocalDateTime nodaDateTime => new DateOnly(nodaDateTime.Year, nodaDateTime.Month, nodaDateTime.Day),
            _ => throw new InvalidCastException(
                $"No se puede convertir {value.GetType().Name} a DateOnly?. " +
                $"Valor recibido: {value}")
        };
    }

    public override void SetValue(IDbDataParameter parameter, DateOnly? value)
    {
        if (value.HasValue)
        {
            parameter.Value = value.Value;
            if (parameter is NpgsqlParameter p)
                p.NpgsqlDbType = NpgsqlDbType.Date;
            else
                parameter.DbType = DbType.Date;
        }
        else
        {
            // Null is still typed as date, so the parameter carries a definite type even without a
            // value.
            parameter.Value = DBNull.Value;
            if (parameter is NpgsqlParameter p)
                p.NpgsqlDbType = NpgsqlDbType.Date;
            else
                parameter.DbType = DbType.Date;
        }
    }
}

internal sealed class TimeOnlyParameterHandler : SqlMapper.TypeHandler<TimeOnly>
{
    public override TimeOnly Parse(object value)
    {
        // A TimeSpan goes through TimeOnly.FromTimeSpan, which throws for negative spans or spans
        // of 24 hours or more. A DateTime keeps only its time of day. A NodaTime LocalTime maps by
        // its ticks since midnight, since both types count 100-nanosecond ticks.
        return value switch
        {
            TimeOnly time => time,
            TimeSpan timeSpan => TimeOnly.FromTimeSpan(timeSpan),
            DateTime dateTime => TimeOnly.FromDateTime(dateTime),
            NodaTime.LocalTime nodaTime => new TimeOnly(nodaTime.TickOfDay),
            DBNull or null => default,
            _ => throw new InvalidCastException(
                $"No se puede convertir {value.GetType().Name} a TimeOnly. " +
                $"Valor recibido: {value}")
        };
    }

    public override void SetValue(IDbDataParameter parameter, TimeOnly value)
    {
        parameter.Value = value;
        // As with DateOnly, the Npgsql type Time is set when the parameter is an NpgsqlParameter,
        // and DbType.Time otherwise.
        if (parameter is NpgsqlParameter p)
            p.NpgsqlDbType = NpgsqlDbType.Time;
        else
            parameter.DbType = DbType.Time;
    }
}

internal sealed class NullableTimeOnlyParameterHandler : SqlMapper.TypeHandler<TimeOnly?>
{
    public override TimeOnly? Parse(object value)
    {
        // Null is matched before the conversion arms, so an absent value reads as null, not
        // midnight.
        return value switch
        {
            null or DBNull => null,
            TimeOnly time => time,
            TimeSpan timeSpan => TimeOnly.FromTimeSpan(timeSpan),
            DateTime dateTime => TimeOnly.FromDateTime(dateTime),
            NodaTime.LocalTime nodaTime => new TimeOnly(nodaTime.TickOfDay),
            _ => throw new InvalidCastException(
                $"No se puede convertir {value.GetType().Name} a TimeOnly?. " +
                $"Valor recibido: {value}")
        };
    }

    public override void SetValue(IDbDataParameter parameter, TimeOnly? value)
    {
        if (value.HasValue)
        {
            parameter.Value = value.Value;
            if (parameter is NpgsqlParameter p)
                p.NpgsqlDbType = NpgsqlDbType.Time;
            else
                parameter.DbType = DbType.Time;
        }
        else
        {
            parameter.Value = DBNull.Value;
            // The null branch sets the same type as the value branch, so the parameter is typed
            // time either way.
            if (parameter is NpgsqlParameter p)
                p.NpgsqlDbType = NpgsqlDbType.Time;
            else
                parameter.DbType = DbType.Time;
        }
    }
}
