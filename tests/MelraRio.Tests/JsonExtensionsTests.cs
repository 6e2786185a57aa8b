/*
 * Tests of the JSON helpers in MelraRio.Utils. Paths use dots and [n] indexes, and the read
 * helpers return a default or null where a path does not lead to a usable value. SetPath builds
 * the missing objects and arrays along the way. The translation helpers match the ididioma id
 * whether it is stored as an integer, a string or a decimal. Merge, in its deep and shallow forms,
 * and Flatten are checked with DeepEquals and dictionary equality.
 */
using MelraRio.Utils;
using Newtonsoft.Json.Linq;

namespace MelraRio.Tests;

public class JsonExtensionsTests
{
    /// <summary>
    /// The fixture has E2's plazas as JSON null, and ididioma stored as 3, "1" and 2.0, with id 3
    /// repeated for "repetida".
    /// </summary>
    private static readonly JObject Datos = JObject.Parse("""
        {
          "data": {
            "empresas": [ { "codigoempresa": "E1", "plazas": 12 }, { "codigoempresa": "E2", "plazas": null } ],
            "actividades": [
              { "nombre_actividad": "espret", "ididioma": 3 },
              { "nombre_actividad": "prueba catala", "ididioma": "1" },
              { "nombre_actividad": "english", "ididioma": 2.0 },
              { "nombre_actividad": "repetida", "ididioma": 3 }
            ]
          }
        }
        """);

    [Fact]
    public void GetPath_GetPathToken_YHasPath()
    {
        Assert.Equal("E2", Datos.GetPath<string>("data.empresas[1].codigoempresa"));
        Assert.Equal(12, Datos.GetPath<int>("data.empresas[0].plazas"));
        // A missing step, an index past the end, a JSON null and a type mismatch give the default.
        Assert.Equal("x", Datos.GetPath("data.falta.codigoempresa", "x"));
        Assert.Equal(-1, Datos.GetPath("data.empresas[5].plazas", -1));
        Assert.Equal(-1, Datos.GetPath("data.empresas[1].plazas", -1));
        Assert.Equal(-1, Datos.GetPath("data.empresas[0].codigoempresa", -1));

        Assert.Equal(JTokenType.Null, Datos.GetPathToken("data.empresas[1].plazas")!.Type);
        // Naming a property on an array without an index resolves to null.
        Assert.Null(Datos.GetPathToken("data.empresas.codigoempresa"));
        Assert.True(Datos.HasPath("data.empresas[0].plazas"));
        // A path that ends on JSON null counts as absent.
        Assert.False(Datos.HasPath("data.empresas[1].plazas"));
    }

    [Fact]
    public void SetPath_CreaIntermediosYRellenaArrays()
    {
        var raiz = new JObject();
        // Missing objects are created, and "items" is padded with nulls up to index 2.
        Assert.True(raiz.SetPath("a.items[2].nombre", "z"));
        Assert.True(raiz.SetPath("a.lista[1]", 5));
        // A null value is written as JSON null, and the call still returns true.
        Assert.True(raiz.SetPath("a.b", null));

        Assert.True(JToken.DeepEquals(
            JObject.Parse("""{"a":{"items":[null,null,{"nombre":"z"}],"lista":[null,5],"b":null}}"""), raiz));
        // A root that is not an object cannot take a named step, so the call returns false.
        Assert.False(new JArray().SetPath("a", 1));
    }

    [Fact]
    public void Traducciones_PorIdEnteroTextoODecimal()
    {
        var actividades = Datos.GetPathToken("data.actividades");

        // With id 3 repeated, the first match, "espret", wins.
        Assert.Equal("espret", Datos.GetTranslationAt("data.actividades", "nombre_actividad", 3));
        Assert.Equal("prueba catala", actividades.GetTranslation("nombre_actividad", 1));
        Assert.Equal("english", actividades.GetTranslation("nombre_actividad", 2));
        // On an object, the translation array is looked up under the property with the same name.
        Assert.Equal("hola", JObject.Parse("""{"nombre":[{"nombre":"hola","ididioma":1}]}""").GetTranslation("nombre", 1));
        Assert.Null(actividades.GetTranslation("nombre_actividad", 9));
        // Id 9 is missing, so the fallback id 1 is used.
        Assert.Equal("prueba catala", actividades.GetTranslationWithFallback("nombre_actividad", 9, 1));

        // Here the later "repetida" overwrites "espret" for id 3.
        Assert.Equal(new Dictionary<int, string> { [3] = "repetida", [1] = "prueba catala", [2] = "english" },
            actividades.GetAllTranslations("nombre_actividad"));
    }

    [Fact]
    public void Merge_ProfundoYSuperficial()
    {
        JObject Destino() => JObject.Parse("""{"a":{"x":1,"y":2},"l":[1,2,3],"k":"v"}""");
        var fuente = JObject.Parse("""{"a":{"y":20},"l":[9],"k":null}""");

        // A deep merge combines the nested "a" but replaces the array whole, and a null overwrites
        // "v". A shallow merge replaces "a" entirely.
        Assert.True(JToken.DeepEquals(JObject.Parse("""{"a":{"x":1,"y":20},"l":[9],"k":null}"""), Destino().Merge(fuente, deep: true)));
        Assert.True(JToken.DeepEquals(JObject.Parse("""{"a":{"y":20},"l":[9],"k":null}"""), Destino().Merge(fuente, deep: false)));
    }

    [Fact]
    public void Flatten_AClavesDotPath()
    {
        var plano = JObject.Parse("""{"a":{"b":[1,"dos"],"c":null},"d":true,"e":{}}""").Flatten();

        // The empty object "e" adds no key, integers come out as long, and a null leaf keeps its
        // key.
        Assert.Equal(new Dictionary<string, object?> { ["a.b[0]"] = 1L, ["a.b[1]"] = "dos", ["a.c"] = null, ["d"] = true }, plano);
    }
}
