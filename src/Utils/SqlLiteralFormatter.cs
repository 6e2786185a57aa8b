using System.Collections;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using Newtonsoft.Json.Linq;
using NodaTime;
using NodaTime.Text;

namespace MelraRio.Utils;

/// <summary>
/// Formatea valores .NET como literales SQL PostgreSQL seguros, para las piezas de SQL que
/// se componen como texto fuera de los parámetros.
/// </summary>
/// <remarks>
/// Conversiones:
/// <list type="bullet">
///   <item>
///     <description>
///     Numéricos/bool/guid → formato invariante.
///     </description>
///   </item>
///   <item>
///     <description>
///     Enum → su valor numérico subyacente.
///     </description>
///   </item>
///   <item>
///     <description>
///     Cadena → entre comillas simples. Si contiene comilla simple, backslash o NUL se
///     antepone E'' (escape string constant), se doblan comillas y backslashes y se omiten
///     los NUL.
///     </description>
///   </item>
///   <item>
///     <description>
///     DateTime → literal ISO invariante, con el sufijo de zona del propio valor
///     (<c>Z</c> para UTC, offset para local). Un <c>DateTimeKind.Unspecified</c>
///     se formatea sin zona.
///     </description>
///   </item>
///   <item>
///     <description>
///     DateOnly/TimeOnly/TimeSpan → literal (fecha / hora / intervalo "D days hh:mm:ss.fffffff",
///     con el signo en cada campo) de formato invariante.
///     </description>
///   </item>
///   <item>
///     <description>
///     DateTimeOffset → literal ISO con siete decimales y su offset ("yyyy-MM-ddTHH:mm:ss.fffffffzzz").
///     </description>
///   </item>
///   <item>
///     <description>
///     NodaTime Instant/LocalDateTime/LocalDate/LocalTime/OffsetDateTime/ZonedDateTime
///     → patrón ISO invariante de NodaTime; Duration → intervalo como TimeSpan.
///     </description>
///   </item>
///   <item>
///     <description>
///     byte[] → bytea hexadecimal ('\xHEX').
///     </description>
///   </item>
///   <item>
///     <description>
///     Null/DBNull → NULL.
///     </description>
///   </item>
///   <item>
///     <description>
///     Newtonsoft.Json.Linq.JToken → texto JSON compacto escapado con cast explícito ::jsonb.
///     </description>
///   </item>
///   <item>
///     <description>
///     IDictionary&lt;string,object&gt; → convertido con Newtonsoft.Json.Linq.JObject
///     y emitido como literal jsonb como el caso anterior.
///     </description>
///   </item>
///   <item>
///     <description>
///     Cualquier otro objeto → su conversión a cadena invariante, escapada como texto.
///     </description>
///   </item>
/// </list>
/// </remarks>
public static class SqlLiteralFormatter
{
    /// <summary>
    /// Only for SQL composed as text; order of the switch arms matters, since bool, enum and byte[]
    /// must match before the generic fallback and string before ToString.
    /// </summary>
    public static string Format(object? valor)
    {
        // DBNull is treated as SQL NULL, like a C# null.
        if (valor is null or DBNull) return "NULL";

        // Numbers, booleans and enums are emitted unquoted; every other arm produces a quoted
        // literal, as do NaN and the infinities, which PostgreSQL only reads quoted.
        return valor switch
        {
            true => "true",
            false => "false",
            // Numéricos enteros: formato invariante.
            int or long or short or byte or sbyte or uint or ulong or ushort => Convert.ToString(valor, CultureInfo.InvariantCulture)!,
            decimal d => d.ToString(CultureInfo.InvariantCulture),
            float f => float.IsFinite(f) ? f.ToString("R", CultureInfo.InvariantCulture) : $"'{f.ToString("R", CultureInfo.InvariantCulture)}'",
            double dd => double.IsFinite(dd) ? dd.ToString("R", CultureInfo.InvariantCulture) : $"'{dd.ToString("R", CultureInfo.InvariantCulture)}'",
            Enum e => Convert.ToInt64(e, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture),
            Guid g => $"'{g:D}'",
            byte[] bytes => $"'\\x{Convert.ToHexString(bytes)}'",
            DateTime dt => FormatDateTime(dt),
            DateOnly dateOnly => $"'{dateOnly.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}'",
            TimeOnly timeOnly => $"'{timeOnly.ToString("HH:mm:ss.fffffff", CultureInfo.InvariantCulture)}'",
            TimeSpan timeSpan  => FormatInterval(timeSpan),
            DateTimeOffset dto => $"'{dto.ToString("yyyy-MM-ddTHH:mm:ss.fffffffzzz", CultureInfo.InvariantCulture)}'",
            
            // NodaTime.
            Instant instant => $"'{InstantIso.Format(instant)}'",
            LocalDateTime ldt => $"'{LocalDateTimeIso.Format(ldt)}'",
            LocalDate ld => $"'{LocalDateIso.Format(ld)}'",
            LocalTime lt => $"'{LocalTimeIso.Format(lt)}'",
            OffsetDateTime odt => $"'{OffsetDateTimeIso.Format(odt)}'",
            ZonedDateTime zdt => $"'{OffsetDateTimeIso.Format(zdt.ToOffsetDateTime())}'",
            Duration dur => FormatInterval(dur.ToTimeSpan()),

            // JSON / diccionarios → jsonb explícito.
            JToken token => FormatJsonb(token),
            IDictionary<string, object?> dict => FormatJsonb(JObject.FromObject(dict)),
            
            // Texto y resto: escape estricto.
            string s => EscaparTexto(s),
            _ => EscaparTexto(Convert.ToString(valor, CultureInfo.InvariantCulture) ?? "")
        };
    }

    /// <summary>
    /// The zone suffix follows DateTime.Kind, so the same clock reading can denote different
    /// instants depending on Kind.
    /// </summary>
    private static string FormatDateTime(DateTime dt)
    {
        // DateTimeKind.Utc → "Z".
        // DateTimeKind.Local → offset explícito de la zona del proceso.
        // DateTimeKind.Unspecified → se escribe sin zona y la interpreta el servidor.
        return dt.Kind switch
        {
            DateTimeKind.Utc => "'" + dt.ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture) + "'",
            DateTimeKind.Local => "'" + new DateTimeOffset(dt)
                .ToString("yyyy-MM-ddTHH:mm:ss.fffffffzzz", CultureInfo.InvariantCulture) + "'",
            _ => "'" + dt.ToString("yyyy-MM-ddTHH:mm:ss.fffffff", CultureInfo.InvariantCulture) + "'"
        };
    }

    /// <summary>
    /// Days apart and the sign on each field, as PostgreSQL reads '-1 days -02:03:04'; it misreads
    /// .NET's "c" form, where '1.02:03:04' becomes 1 day 03:32:48.
    /// </summary>
    private static string FormatInterval(TimeSpan ts)
        => $"'{ts.Days.ToString(CultureInfo.InvariantCulture)} days {(ts < TimeSpan.Zero ? "-" : "")}" +
           $"{ts.ToString(@"hh\:mm\:ss\.fffffff", CultureInfo.InvariantCulture)}'";

    // Patrones ISO invariantes de NodaTime.
    private static readonly InstantPattern InstantIso = InstantPattern.ExtendedIso;
    private static readonly LocalDateTimePattern LocalDateTimeIso = LocalDateTimePattern.ExtendedIso;
    private static readonly LocalDatePattern LocalDateIso = LocalDatePattern.Iso;
    private static readonly LocalTimePattern LocalTimeIso = LocalTimePattern.ExtendedIso;
    private static readonly OffsetDateTimePattern OffsetDateTimeIso = OffsetDateTimePattern.ExtendedIso;

    /// <summary>
    /// Compact JSON keeps the literal on one line; it goes through the same text escaping as
    /// strings before the cast.
    /// </summary>
    private static string FormatJsonb(JToken token)
    {
        // Serializa el JSON compacto, lo escapa como texto SQL y añade el cast explícito a jsonb.
        return EscaparTexto(token.ToString(Newtonsoft.Json.Formatting.None)) + "::jsonb";
    }

    /// <summary>
    /// The plain form relies on standard_conforming_strings=on, where a backslash inside '...' is
    /// literal.
    /// </summary>
    public static string EscaparTexto(string texto)
    {
        // Sin comilla simple, backslash ni NUL basta con encerrar el texto entre comillas
        // simples (válido con standard_conforming_strings=on, el valor por defecto).
        if (!ContieneEspeciales(texto))
            return "'" + texto + "'";

        // Escape string constant (E'') para admitir backslash y NUL.
        var sb = new StringBuilder(texto.Length + 8);
        // In E'' strings the backslash is an escape character, so backslashes must be doubled
        // below along with quotes; "it's" becomes E'it''s'.
        sb.Append("E'");
        foreach (var c in texto)
        {
            switch (c)
            {
                // PostgreSQL text cannot hold NUL, so the character is dropped and the literal is
                // shorter than the input.
                case '\0':
                    // NUL no admitido en texto; se omite.
                    continue;
                case '\'':
                    sb.Append("''");
                    break;
                case '\\':
                    sb.Append("\\\\");
                    break;
                default:
                    sb.Append(c);
                    break;
            }
        }

        sb.Append('\'');
        return sb.ToString();
    }

    /// <summary>
    /// Fast check so ordinary text avoids the StringBuilder path.
    /// </summary>
    private static bool ContieneEspeciales(string texto)
    {
        foreach (var c in texto)
            if (c is '\\' or '\'' or '\0')
                return true;

        return false;
    }
}
