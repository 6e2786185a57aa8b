using Newtonsoft.Json.Linq;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace MelraRio.Utils;

/// <summary>
/// Extensiones para navegar JSON jerárquico con JToken.
/// CentroCoste usa dot-paths para acceder a datos anidados en campo data.
/// </summary>
public static class JsonExtensions
{
    // Regex para detectar segmentos de array: "campo[indice]"
    private static readonly Regex ArrayIndexPattern = new(@"^(.+?)\[(\d+)\]$", RegexOptions.Compiled);

    #region Navegación por path

    /// <summary>
    /// Navega un dot-path y retorna el valor tipado.
    /// Soporta arrays con sintaxis [n]: "data.empresas[0].codigoempresa", "data.centroscostes[2].grupo"
    /// </summary>
    public static T? GetPath<T>(this JToken token, string path, T? defaultValue = default)
    {
        // A null token or a blank path returns defaultValue without logging.
        if (token == null || string.IsNullOrWhiteSpace(path))
            return defaultValue;

        try
        {
            JToken? current = token;
            // Segments split on '.', so "data.empresas[0].codigoempresa" walks data, then
            // empresas[0], then codigoempresa. A property name that contains a dot cannot be
            // reached.
            foreach (var segment in path.Split('.'))
            {
                // A missing step ends the walk early. The null produced by the last segment is
                // handled after the loop.
                if (current == null)
                    return defaultValue;

                current = NavigateSegment(current, segment);
            }

            // An explicit JSON null counts as absent, so the caller gets defaultValue rather than
            // a converted null.
            if (current == null || current.Type == JTokenType.Null)
                return defaultValue;

            // ToObject throws on a type mismatch, for example "abc" read as int. An index too
            // large for int makes int.Parse throw. Both are caught below and give defaultValue.
            return current.ToObject<T>();
        }
        catch (Exception ex)
        {
            Trace.TraceWarning("JsonExtensions.GetPath<{0}> falló para ruta '{1}': {2}",
                typeof(T).Name, path, ex.Message);
            return defaultValue;
        }
    }

    /// <summary>
    /// Unlike GetPath, an explicit JSON null is returned as a token, so callers must check its
    /// Type.
    /// </summary>
    public static JToken? GetPathToken(this JToken token, string path)
    {
        if (token == null || string.IsNullOrWhiteSpace(path))
            return null;

        try
        {
            JToken? current = token;
            foreach (var segment in path.Split('.'))
            {
                if (current == null)
                    return null;

                current = NavigateSegment(current, segment);
            }

            return current;
        }
        catch (Exception ex)
        {
            Trace.TraceWarning("JsonExtensions.GetPathToken falló para ruta '{0}': {1}", path, ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Comprueba si un dot-path existe y no es null.
    /// </summary>
    public static bool HasPath(this JToken token, string path)
    {
        // An explicit JSON null counts the same as an absent path.
        var encontrado = token.GetPathToken(path);
        return encontrado != null && encontrado.Type != JTokenType.Null;
    }

    #endregion

    #region Escritura por path

    /// <summary>
    /// Establece un valor en un dot-path. Crea los intermedios si no existen.
    /// Soporta arrays con sintaxis [n].
    /// </summary>
    public static bool SetPath(this JToken token, string path, object? value)
    {
        // Only object roots can be written. An array or scalar root returns false and is left
        // unchanged.
        if (token is not JObject)
            return false;

        if (string.IsNullOrWhiteSpace(path))
            return false;

        try
        {
            var segments = path.Split('.');
            JToken current = token;

            // Navegar hasta el penúltimo segmento, creando intermedios
            for (int i = 0; i < segments.Length - 1; i++)
            {
                var segment = segments[i];
                var arrayMatch = ArrayIndexPattern.Match(segment);

                if (arrayMatch.Success)
                {
                    var arrayName = arrayMatch.Groups[1].Value;
                    // An index beyond int range throws here. Intermediates created by earlier
                    // segments stay in the token even though false is returned.
                    var index = int.Parse(arrayMatch.Groups[2].Value);

                    if (current is JObject obj)
                    {
                        // An existing non-array value under this name is replaced by a new array.
                        if (obj[arrayName] is not JArray arr)
                        {
                            arr = new JArray();
                            obj[arrayName] = arr;
                        }

                        // Pads with JSON nulls up to the index, so "items[2]" on a missing array
                        // gives [null, null, {}].
                        while (arr.Count <= index)
                            arr.Add(JValue.CreateNull());

                        // Null slots become objects. A slot holding another value is kept and
                        // becomes the current token.
                        if (arr[index] == null || arr[index]!.Type == JTokenType.Null)
                            arr[index] = new JObject();

                        current = arr[index]!;
                    }
                }
                else
                {
                    // Segmento simple (propiedad de objeto)
                    if (current is JObject obj)
                    {
                        // Only an absent property gets a new object. An existing value, even a
                        // JSON null, is kept and becomes the current token.
                        if (obj[segment] == null)
                            obj[segment] = new JObject();

                        current = obj[segment]!;
                    }
                }
            }

            // Establecer valor en el último segmento
            var lastSegment = segments[^1];
            var lastArrayMatch = ArrayIndexPattern.Match(lastSegment);

            if (lastArrayMatch.Success)
            {
                var arrayName = lastArrayMatch.Groups[1].Value;
                var index = int.Parse(lastArrayMatch.Groups[2].Value);

                if (current is JObject obj)
                {
                    if (obj[arrayName] is not JArray arr)
                    {
                        arr = new JArray();
                        obj[arrayName] = arr;
                    }

                    while (arr.Count <= index)
                        arr.Add(JValue.CreateNull());

                    arr[index] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
                }
            }
            else
            {
                // The last plain segment overwrites whatever was stored there.
                if (current is JObject obj)
                    obj[lastSegment] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
            }

            // True means nothing threw. If a step landed on a non-object, the remaining segments
            // and the write were skipped.
            return true;
        }
        catch (Exception ex)
        {
            Trace.TraceWarning("JsonExtensions.SetPath falló para ruta '{0}': {1}", path, ex.Message);
            return false;
        }
    }

    #endregion

    #region Navegación de segmentos

    /// <summary>
    /// Navega un segmento de path, soporta indexación de arrays [n].
    /// </summary>
    private static JToken? NavigateSegment(JToken current, string segment)
    {
        // One index per segment. A bare "[0]" does not match the pattern and is looked up as a
        // property name.
        var arrayMatch = ArrayIndexPattern.Match(segment);
        if (arrayMatch.Success)
        {
            var arrayName = arrayMatch.Groups[1].Value;
            var index = int.Parse(arrayMatch.Groups[2].Value);

            if (current is JObject obj)
            {
                var arr = obj[arrayName] as JArray;
                // An out-of-range index gives null, not an exception. The pattern admits no sign,
                // so the index is never negative.
                if (arr != null && index >= 0 && index < arr.Count)
                    return arr[index];
            }

            return null;
        }

        // A plain segment applied to an array or scalar gives null.
        if (current is JObject jObj)
            return jObj[segment];

        return null;
    }

    #endregion

    #region Traducciones (campo idioma del JSONB data)

    /// <summary>
    /// Busca una traducción en el array JSONB de un campo que contiene arrays multi-idioma.
    /// Ejemplo: actividades → [{ nombre_actividad: "espret", ididioma: 3 }, { nombre_actividad: "prueba catala", ididioma: 1 }]
    /// </summary>
    public static string? GetTranslation(this JToken? token, string propertyName, int languageId, string languageIdProperty = "ididioma")
    {
        // The same propertyName is used both as the key holding the array in a container and as
        // the text field inside each item.
        if (token == null)
            return null;

        // El token puede ser el campo ya extraído (un JArray) o el contenedor
        if (token is JArray translationArray)
            return FindTranslationInArray(translationArray, propertyName, languageId, languageIdProperty);

        // Buscar en un objeto que contiene la traducción
        if (token is JObject obj)
        {
            var arr = obj[propertyName] as JArray;
            if (arr != null)
                return FindTranslationInArray(arr, propertyName, languageId, languageIdProperty);
        }

        return null;
    }

    /// <summary>
    /// Busca traducción navegando dot-path primero y luego buscando idioma en el array.
    /// Ejemplo: token.GetTranslationAt("data.centroscostesactividades", "nombre_centrocostes", 1)
    /// </summary>
    public static string? GetTranslationAt(this JToken? token, string path, string propertyName, int languageId, string languageIdProperty = "ididioma")
    {
        var translationArray = token!.GetPathToken(path);
        // A missing path gives null here, which GetTranslation turns into null.
        return translationArray.GetTranslation(propertyName, languageId, languageIdProperty);
    }

    /// <summary>
    /// Retorna todas las traducciones disponibles como diccionario idioma → valor.
    /// </summary>
    public static Dictionary<int, string> GetAllTranslations(this JToken? token, string propertyName, string languageIdProperty = "ididioma")
    {
        var result = new Dictionary<int, string>();

        // Only arrays are read. A container object is not unwrapped, unlike in GetTranslation.
        if (token is not JArray arr)
            return result;

        foreach (var item in arr)
        {
            if (item is JObject jObj)
            {
                var langId = LeerIdIdioma(jObj[languageIdProperty]);
                var value = jObj[propertyName]?.Value<string>();
                // Later items for the same language overwrite earlier ones, so the last one wins.
                // FindTranslationInArray returns the first instead.
                if (langId.HasValue && value != null)
                    result[langId.Value] = value;
            }
        }

        return result;
    }

    /// <summary>
    /// Busca traducción con fallback a otro idioma (por ejemplo castellano si no hay en inglés).
    /// </summary>
    public static string? GetTranslationWithFallback(
        this JToken? token,
        string propertyName,
        int languageId,
        int fallbackLanguageId,
        string languageIdProperty = "ididioma")
    {
        // The fallback language is also used when the primary item exists but its text is missing
        // or null.
        return token.GetTranslation(propertyName, languageId, languageIdProperty)
            ?? token.GetTranslation(propertyName, fallbackLanguageId, languageIdProperty);
    }

    /// <summary>
    /// Convierte un JToken de ID de idioma a int? de forma robusta.
    /// Maneja:
    /// - Null/undefined -> null
    /// - Booleano -> null (tratado como valor inválido para ID)
    /// - Numérico entero (long) -> int? con validación de rango
    /// - Numérico decimal (double) -> int? con validación de rango
    /// - String numérico "123" -> int? con TryParse
    /// - String no numérico "abc" -> null
    /// - Array vacío o objeto -> null
    /// </summary>
    /// <param name="token">JToken a convertir, puede ser null</param>
    /// <returns>ID de idioma como int?, o null si token es null/inválido</returns>
    /// <remarks>
    /// Esta función centraliza la lógica de conversión de JToken a int? para evitar duplicación.
    /// Retorna null para valores que no se pueden interpretar como IDs válidos.
    /// Los valores decimales se convierten automáticamente a enteros truncando la parte decimal.
    /// Los valores booleanos se tratan como inválidos (null) ya que no tienen sentido como ID.
    /// </remarks>
    private static int? LeerIdIdioma(JToken? token)
    {
        if (token == null)
            return null;

        try
        {
            // Booleans, arrays, objects and JSON null fall to the default arm and give null.
            return token.Type switch
            {
                JTokenType.Integer => ConvertirYValidarEntero(token.Value<long>()),
                JTokenType.String => TryParseIdioma(token.Value<string>()),
                JTokenType.Float => ConvertirYValidarDecimal(token.Value<double>()),
                _ => null
            };
        }
        catch (Exception)
        {
            // An integer too large for long throws on conversion and ends up here as null.
            return null;
        }
    }

    /// <summary>
    /// Convierte un valor long a int con validación de rango.
    /// </summary>
    private static int? ConvertirYValidarEntero(long value)
    {
        if (value >= int.MinValue && value <= int.MaxValue)
            return (int)value;
        return null;
    }

    /// <summary>
    /// Parsea un string como entero para un ID de idioma.
    /// </summary>
    private static int? TryParseIdioma(string? value)
    {
        // Accepts surrounding whitespace and a sign, so " 3 " gives 3. Decimal text such as "3.5"
        // gives null.
        return int.TryParse(value, out var result) ? result : null;
    }

    /// <summary>
    /// Convierte un valor double a int con validación de rango y NaN/Infinity.
    /// </summary>
    private static int? ConvertirYValidarDecimal(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
            return null;
        // The cast truncates toward zero, so 3.9 gives 3 and -0.5 gives 0.
        if (value >= int.MinValue && value <= int.MaxValue)
            return (int)value;
        return null;
    }

    private static string? FindTranslationInArray(
        JArray array,
        string propertyName,
        int languageId,
        string languageIdProperty)
    {
        // The first item for the language wins. If that item lacks the text, null is returned
        // without checking later items.
        foreach (var item in array)
        {
            if (item is not JObject jObj)
                continue;

            var langId = LeerIdIdioma(jObj[languageIdProperty]);

            // An unreadable id (null) never equals languageId.
            if (langId == languageId)
                return jObj[propertyName]?.Value<string>();
        }

        return null;
    }

    #endregion

    #region Merge (para upsert parcial)

    /// <summary>
    /// Hace merge recursivo de dos JSON.  Los valores de source sobreescriben target.
    /// Útil para actualizaciones parciales del campo data JSONB.
    /// </summary>
    public static JObject Merge(this JObject target, JObject source, bool deep = true)
    {
        if (deep)
        {
            // This call resolves to Json.NET's instance Merge, not back to this extension. Source
            // arrays replace target arrays wholesale, and source nulls overwrite target values.
            target.Merge(source, new JsonMergeSettings
            {
                MergeArrayHandling = MergeArrayHandling.Replace,
                MergeNullValueHandling = MergeNullValueHandling.Merge
            });
        }
        else
        {
            // Shallow mode replaces each top-level property whole, so nested objects in target are
            // not combined.
            foreach (var prop in source.Properties())
            {
                target[prop.Name] = prop.Value;
            }
        }

        return target;
    }

    #endregion

    #region Serialización rápida

    /// <summary>
    /// Aplasta un JToken jerárquico a un diccionario plano con claves dot-path.
    /// </summary>
    public static Dictionary<string, object?> Flatten(this JToken token, string prefix = "")
    {
        var result = new Dictionary<string, object?>();
        // Keys follow GetPath syntax: {"a":{"b":[1,2]}} gives "a.b[0]"=1 and "a.b[1]"=2. Empty
        // objects and arrays produce no entry.
        FlattenRecursive(token, prefix, result);
        return result;
    }

    private static void FlattenRecursive(JToken token, string prefix, Dictionary<string, object?> result)
    {
        switch (token.Type)
        {
            case JTokenType.Object:
                foreach (var prop in ((JObject)token).Properties())
                {
                    var newPrefix = string.IsNullOrEmpty(prefix) ? prop.Name : $"{prefix}.{prop.Name}";
                    FlattenRecursive(prop.Value, newPrefix, result);
                }
                break;

            case JTokenType.Array:
                var arr = (JArray)token;
                for (int i = 0; i < arr.Count; i++)
                {
                    var newPrefix = $"{prefix}[{i}]";
                    FlattenRecursive(arr[i], newPrefix, result);
                }
                break;

            case JTokenType.Null:
            case JTokenType.Undefined:
                result[prefix] = null;
                break;

            // Raw tokens keep their JSON text.
            case JTokenType.Raw:
                result[prefix] = token.ToString();
                break;

            default:
                // Scalars store the underlying .NET value, such as long, double, string or
                // DateTime, rather than the token.
                if (token is JValue val)
                    result[prefix] = val.Value;
                else
                    result[prefix] = token.ToString();
                break;
        }
    }

    #endregion
}
