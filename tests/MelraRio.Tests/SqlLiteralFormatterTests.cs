/*
 * Tests whether SqlLiteralFormatter.Format turns CLR, NodaTime and JSON values into SQL text that
 * PostgreSQL reads back as the same value. Each case in Casos is inlined as a literal, cast to its
 * type and compared with IS NOT DISTINCT FROM to the expected value, sent as an Npgsql parameter
 * and cast the same way. The server does the comparison, and because of IS NOT DISTINCT FROM a
 * NULL literal matches a DBNull parameter. The second selected column returns the literal's text
 * form only for the failure message.
 */
using MelraRio.Utils;
using Newtonsoft.Json.Linq;
using NodaTime;
using Npgsql;

namespace MelraRio.Tests;

public class SqlLiteralFormatterTests
{
    /// <summary>
    /// Other cases derive from this value. The Unspecified copy is read as timestamp, while the
    /// local copy and the DateTimeOffset of 01:59:58.123 at +02:00 both name 23:59:58.123 UTC on 9
    /// March and are expected to equal it as timestamptz.
    /// </summary>
    private static readonly DateTime Utc = new(2025, 3, 9, 23, 59, 58, 123, DateTimeKind.Utc);
    /// <summary>
    /// 23:59:58 UTC plus 250 ms; the offset and UTC-zoned variants built from it expect this same
    /// instant.
    /// </summary>
    private static readonly Instant Instante = Instant.FromUtc(2025, 3, 9, 23, 59, 58) + Duration.FromMilliseconds(250);

    /// <summary>The value, the PostgreSQL type its literal is read as, and what Npgsql writes for it, when that differs.</summary>
    public static TheoryData<object?, string, object?> Casos => new()
    {
        { 42, "int", 42 }, { -9_000_000_000L, "bigint", -9_000_000_000L }, { (short)7, "smallint", (short)7 }, { (byte)200, "int", 200 },
        { 12345.678901m, "numeric", 12345.678901m }, { 0.1f, "real", 0.1f }, { 1e-7, "float8", 1e-7 }, { true, "bool", true }, { false, "bool", false },
        { DayOfWeek.Friday, "int", 5 }, { Guid.Parse("8d1c4f0e-2b7a-4c59-9d3e-5f6a7b8c9d0e"), "uuid", Guid.Parse("8d1c4f0e-2b7a-4c59-9d3e-5f6a7b8c9d0e") },
        { new byte[] { 0, 1, 0xAB, 0xFF }, "bytea", new byte[] { 0, 1, 0xAB, 0xFF } },
        { "sin especiales", "text", "sin especiales" }, { "it's C:\\ruta\0fin", "text", "it's C:\\rutafin" },
        { Utc, "timestamptz", Utc }, { DateTime.SpecifyKind(Utc, DateTimeKind.Unspecified), "timestamp", DateTime.SpecifyKind(Utc, DateTimeKind.Unspecified) },
        { Utc.ToLocalTime(), "timestamptz", Utc },
        { new DateOnly(2024, 2, 29), "date", new DateOnly(2024, 2, 29) }, { new TimeOnly(13, 45, 1, 500), "time", new TimeOnly(13, 45, 1, 500) },
        { new TimeSpan(1, 2, 3, 4, 500), "interval", new TimeSpan(1, 2, 3, 4, 500) }, { -new TimeSpan(3, 4, 5, 6), "interval", -new TimeSpan(3, 4, 5, 6) },
        { new DateTimeOffset(2025, 3, 10, 1, 59, 58, 123, TimeSpan.FromHours(2)), "timestamptz", Utc },
        { Instante, "timestamptz", Instante }, { new LocalDateTime(2025, 3, 9, 23, 59, 58), "timestamp", new LocalDateTime(2025, 3, 9, 23, 59, 58) },
        { new LocalDate(2024, 2, 29), "date", new LocalDate(2024, 2, 29) }, { new LocalTime(6, 7, 8), "time", new LocalTime(6, 7, 8) },
        { Instante.WithOffset(Offset.FromHours(-5)), "timestamptz", Instante }, { Instante.InUtc(), "timestamptz", Instante },
        { Duration.FromDays(2) + Duration.FromHours(5), "interval", new TimeSpan(2, 5, 0, 0) },
        { JObject.Parse("""{"a": [1, "x'\\"], "b": null}"""), "jsonb", """{"a": [1, "x'\\"], "b": null}""" },
        { new Dictionary<string, object?> { ["n"] = 1, ["t"] = "o'k" }, "jsonb", """{"n": 1, "t": "o'k"}""" },
        { null, "text", DBNull.Value }, { DBNull.Value, "int", DBNull.Value },
    };

    /// <summary>
    /// Where the expected value differs from the input, it is what PostgreSQL keeps. The string
    /// with a NUL character expects the text without it, a byte of 200 and Friday are read as int
    /// 200 and 5, and two days plus five hours equals TimeSpan(2, 5, 0, 0).
    /// </summary>
    [Theory]
    [MemberData(nameof(Casos))]
    public async Task ElLiteralDevuelveElMismoValor(object? valor, string tipo, object? esperado)
    {
        var constructor = new NpgsqlDataSourceBuilder(BaseDePruebas.Servidor);
        // The NodaTime plugin lets expected NodaTime values be sent as parameters.
        constructor.UseNodaTime();
        await using var fuente = constructor.Build();
        await using var comando = fuente.CreateCommand(
            $"select ({SqlLiteralFormatter.Format(valor)})::{tipo} is not distinct from @esperado::{tipo}, ({SqlLiteralFormatter.Format(valor)})::{tipo}::text");
        // The null-forgiving operator only quiets the compiler: the null case expects
        // DBNull.Value, not null.
        comando.Parameters.AddWithValue("esperado", esperado!);
        await using var lector = await comando.ExecuteReaderAsync();
        await lector.ReadAsync();

        // On failure the message shows the literal and how the server read it as text.
        Assert.True(lector.GetBoolean(0), $"{SqlLiteralFormatter.Format(valor)} se lee como {lector.GetValue(1)}");
    }
}
