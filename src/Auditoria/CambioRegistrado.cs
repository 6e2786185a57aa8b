using Newtonsoft.Json.Linq;

namespace MelraRio.Auditoria;

/// <summary>Un cambio leído del historial o para importar.</summary>
public sealed class CambioRegistrado
{
    /// <summary>Secuencia del historial.</summary>
    public long Id { get; init; }

    /// <summary>Fecha del cambio.</summary>
    public DateTime Fecha { get; init; }

    /// <summary>Transacción que lo provocó.</summary>
    public long Txid { get; init; }

    /// <summary>Inquilino del registro.</summary>
    public string Inquilino { get; init; }

    /// <summary>Tabla del registro.</summary>
    public string Tabla { get; init; } = "";

    /// <summary>Identificador serializado del registro.</summary>
    public string RegistroId { get; init; } = "";

    /// <summary><c>INSERT</c>, <c>UPDATE</c> o <c>DELETE</c>.</summary>
    public string Operacion { get; init; } = "";

    /// <summary>
    /// Campos cambiados como objeto, <b>con sus tipos</b>: los campos numéricos son números,
    /// los booleanos booleanos y los instantes siguen siendo instantes. No se asuma que los
    /// valores son texto.
    /// </summary>
    public JObject Cambios { get; init; } = new JObject();

    /// <summary>Texto JSON tal como lo registró PostgreSQL.</summary>
    /// <remarks>
    /// El reflejo en <see cref="Cambios"/> puede no conservar con exactitud todos los valores
    /// (por ejemplo, números fuera del rango de <c>decimal</c>). Para el reflejo fiel, usa
    /// <see cref="CambiosJson"/> tal cual.
    /// </remarks>
    public string CambiosJson { get; init; } = "{}";

    /// <summary>Actor, o <c>null</c>.</summary>
    public string Actor { get; init; }

    /// <summary>Motivo, o <c>null</c>.</summary>
    public string Motivo { get; init; }

    /// <summary>Correlación, o <c>null</c>.</summary>
    public string Correlacion { get; init; }

    /// <summary>Rol de base de datos efectivo cuando se registró.</summary>
    public string RolBd { get; init; } = "";
}
