using System.Collections.ObjectModel;

namespace MelraRio.Rls;

/// <summary>
/// Contenido del contexto RLS de PostgreSQL de una operación, como pares clave/valor.
/// <c>MelraRio</c> no conoce de antemano las claves concretas de cada dominio.
/// </summary>
/// <remarks>
/// Es inmutable y de valor: las claves y los valores no pueden ser nulos, las claves se ordenan
/// de forma ordinal y determinista (así dos instancias con el mismo contenido producen la misma
/// <see cref="Huella"/>, independientemente del orden en que se construyeron), y el contenido
/// se expone envuelto en <see cref="ReadOnlyDictionary{TKey,TValue}"/>. Si una clave se repite,
/// prevalece el último valor.
/// </remarks>
public sealed class PgRlsContext : IEquatable<PgRlsContext>
{
    /// <summary>Pares clave/valor del contexto, en orden ordinal de clave.</summary>
    public IReadOnlyDictionary<string, string> Valores { get; }

    /// <summary>Indica si el contexto no tiene ninguna clave (p. ej. <see cref="SinInquilino"/>).</summary>
    public bool EstaVacio => Valores.Count == 0;

    /// <summary>
    /// Representación canónica del contexto: claves y valores en orden ordinal, cada uno
    /// precedido de su longitud. Es la base de la igualdad y del código hash.
    /// </summary>
    internal string Huella { get; }

    /// <summary>
    /// Construye un contexto a partir de pares clave/valor.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="valores"/> es null.</exception>
    /// <exception cref="ArgumentException">
    /// Alguna clave o valor es nulo.
    /// </exception>
    public PgRlsContext(IEnumerable<KeyValuePair<string, string>> valores)
    {
        ArgumentNullException.ThrowIfNull(valores);

        // Ordinal sorting makes the fingerprint independent of input order and of the current
        // culture, so equal contents always compare equal.
        var ordenados = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var par in valores)
        {
            // Null keys or values are rejected here rather than deferred, so every stored pair can
            // be measured and joined below.
            if (par.Key is null)
                throw new ArgumentException("Las claves del contexto RLS no pueden ser nulas.", nameof(valores));
            if (par.Value is null)
                throw new ArgumentException("Los valores del contexto RLS no pueden ser nulos.", nameof(valores));

            // The indexer overwrites on a repeated key, so the last value wins instead of throwing
            // as Add would.
            ordenados[par.Key] = par.Value;
        }

        Valores = new ReadOnlyDictionary<string, string>(ordenados);
        // Each key and value carries its length prefix, so a value containing ';' or '=' cannot
        // collide with another split; ("a","b") gives "1:a=1:b".
        Huella = string.Join(';', ordenados.Select(par =>
            $"{par.Key.Length}:{par.Key}={par.Value.Length}:{par.Value}"));
    }

    /// <summary>Contexto con una única pareja clave/valor.</summary>
    public static PgRlsContext Con(string clave, string valor)
        => new([new KeyValuePair<string, string>(clave, valor)]);

    /// <summary>Contexto con varias parejas clave/valor.</summary>
    public static PgRlsContext Con(params (string Clave, string Valor)[] pares)
    {
        // Validates the array itself; null elements inside it are rejected by the constructor.
        ArgumentNullException.ThrowIfNull(pares);
        return new PgRlsContext(pares.Select(par => new KeyValuePair<string, string>(par.Clave, par.Valor)));
    }

    /// <summary>
    /// Contexto explícito "sin inquilino", sin ninguna clave: la petición es legítima y no
    /// afecta a un inquilino concreto.
    /// </summary>
    public static PgRlsContext SinInquilino { get; } = new([]);

    /// <inheritdoc />
    public bool Equals(PgRlsContext? other) => other is not null && Huella == other.Huella;

    /// <inheritdoc />
    public override bool Equals(object? obj) => obj is PgRlsContext other && Equals(other);

    /// <inheritdoc />
    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Huella);

    /// <inheritdoc />
    public override string ToString() => Huella;
}
