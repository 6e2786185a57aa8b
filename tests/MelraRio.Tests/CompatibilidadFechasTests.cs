/*
 * Round-trip tests of date and time types through Dapper with the compatibility handlers from
 * MelraRio.Utils, once with plain Npgsql and once with NodaTime. Dapper's handlers are shared by
 * the whole process, so both tests belong to a collection that never runs in parallel. Each test
 * resets the handlers before enabling its own. The helper writes a row into a temporary table and
 * reads it back, and each test compares the result with Esperada and checks that out-of-range
 * TimeSpan values are refused.
 */
using Dapper;
using MelraRio.Utils;
using Npgsql;

namespace MelraRio.Tests;

/// <summary>Dapper's handlers are process-wide: these tests run alone and start from Dapper's own.</summary>
[CollectionDefinition(nameof(ManejadoresDeDapper), DisableParallelization = true)]
public class ManejadoresDeDapper;

[Collection(nameof(ManejadoresDeDapper))]
public class CompatibilidadFechasTests
{
    /// <summary>
    /// The row mixes a UTC DateTime for timestamptz, a zoneless DateTime for timestamp, and a
    /// TimeSpan stored in a time column, each also in a nullable form.
    /// </summary>
    public record Fila
    {
        public DateTime Instante { get; set; }
        public DateTime Local { get; set; }
        public TimeSpan Duracion { get; set; }
        public TimeOnly Hora { get; set; }
        public DateOnly Dia { get; set; }
        public DateTime? InstanteNulo { get; set; }
        public TimeSpan? DuracionNula { get; set; }
        public TimeOnly? HoraNula { get; set; }
        public DateOnly? DiaNulo { get; set; }
        public DateTime? LocalNulo { get; set; }
    }

    /// <summary>
    /// 23:59:59 is the largest whole-second TimeSpan a time column holds, and 2024-02-29 checks a
    /// leap day. The three null members check that nulls survive the trip.
    /// </summary>
    private static readonly Fila Esperada = new()
    {
        Instante = new DateTime(2025, 6, 30, 22, 15, 30, DateTimeKind.Utc),
        Local = new DateTime(2025, 1, 2, 3, 4, 5),
        Duracion = new TimeSpan(23, 59, 59),
        Hora = new TimeOnly(7, 45),
        Dia = new DateOnly(2024, 2, 29),
        InstanteNulo = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc),
        DuracionNula = new TimeSpan(0, 0, 1),
        HoraNula = null,
        DiaNulo = null,
        LocalNulo = null,
    };

    private static async Task<Fila> IdaYVueltaAsync(NpgsqlDataSource fuente, Fila fila)
    {
        await using var conexion = await fuente.OpenConnectionAsync();
        // A temp table lives only on this connection, and the connection is disposed at the end,
        // so every call starts with an empty table.
        await conexion.ExecuteAsync("""
            create temp table fechas (instante timestamptz, local timestamp, duracion time, hora time, dia date,
                                      instante_nulo timestamptz, duracion_nula time, hora_nula time, dia_nulo date, local_nulo timestamp)
            """);
        await conexion.ExecuteAsync(
            "insert into fechas values (@Instante, @Local, @Duracion, @Hora, @Dia, @InstanteNulo, @DuracionNula, @HoraNula, @DiaNulo, @LocalNulo)", fila);
        // The aliases map the snake_case columns to the property names. Single-word columns
        // already match because Dapper compares names without regard to case.
        return await conexion.QuerySingleAsync<Fila>("""
            select instante, local, duracion, hora, dia, instante_nulo as InstanteNulo, duracion_nula as DuracionNula,
                   hora_nula as HoraNula, dia_nulo as DiaNulo, local_nulo as LocalNulo
            from fechas
            """);
    }

    [Fact]
    public async Task Npgsql_IdaYVueltaDeFechasYHoras()
    {
        // Resets first so that handlers left by the other test do not affect this one.
        SqlMapper.ResetTypeHandlers();
        NpgsqlDateTimeCompatibility.EnableDateTimeCompatibility();
        await using var fuente = NpgsqlDataSource.Create(BaseDePruebas.Servidor);

        Assert.Equal(Esperada, await IdaYVueltaAsync(fuente, Esperada));
        // TimeSpan values of 24 hours or below zero do not fit a time column, and the write throws
        // ArgumentOutOfRangeException.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => IdaYVueltaAsync(fuente, Esperada with { Duracion = TimeSpan.FromHours(24) }));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => IdaYVueltaAsync(fuente, Esperada with { DuracionNula = TimeSpan.FromMinutes(-1) }));
    }

    [Fact]
    public async Task NodaTime_IdaYVueltaDeFechasYHoras()
    {
        SqlMapper.ResetTypeHandlers();
        NodaTimeCompatibility.EnableDateTimeCompatibility();
        // The handlers write every DateTime as an Instant, which a timestamp column reads in the session's zone.
        var constructor = new NpgsqlDataSourceBuilder(BaseDePruebas.Servidor + ";Timezone=UTC");
        // Registers Npgsql's NodaTime plugin on this data source only.
        constructor.UseNodaTime();
        await using var fuente = constructor.Build();

        Assert.Equal(Esperada, await IdaYVueltaAsync(fuente, Esperada));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => IdaYVueltaAsync(fuente, Esperada with { Duracion = TimeSpan.FromHours(24) }));
    }
}
