/*
 * Runs the startup validator through the session's first BeginTransactionAsync and checks whether
 * a given setup throws, warns or passes. AbrirAsync builds a container for a connection string
 * with the given options and an optional warning collector, sets tenant "1" and opens a
 * transaction. The first test shows connection setups that throw with default options, and a clean
 * setup that gives no warnings. The theory creates one database object per case and shows that its
 * level option warns once, throws, or stays silent when the object is in that option's allow list.
 */
using MelraRio.Interfaces;
using MelraRio.Rls;
using MelraRio.Rls.Extensions;
using Microsoft.Extensions.DependencyInjection;

namespace MelraRio.Tests;

/// <summary>PgRlsValidadorArranque, reached through the session's first BeginTransactionAsync.</summary>
public class ValidadorArranqueTests
{
    /// <summary>
    /// Each call builds and disposes its own container, so the options and warnings of one opening
    /// don't carry into the next.
    /// </summary>
    private static async Task AbrirAsync(string cadena, Action<PgRlsOptions> configurar, AvisosCapturados? avisos = null)
    {
        await using var sp = BaseDePruebas.Contenedor(cadena, s => s.AddMicroOrmRls<ProveedorPrueba>(configurar), avisos);
        using var scope = sp.CreateScope();
        scope.ServiceProvider.GetRequiredService<ProveedorPrueba>().Contexto = PgRlsContext.Con("app.tenant_id", "1");
        await scope.ServiceProvider.GetRequiredService<IPgRlsSession>().BeginTransactionAsync();
    }

    [Fact]
    public async Task SuperusuarioYCadenaDeConexionInsegura_Fallan()
    {
        await using var db = await BaseDePruebas.CrearAsync();

        // Connecting through db.Admin, or adding Multiplexing=true or No Reset On Close=true to
        // the app string, each make opening throw.
        await Assert.ThrowsAsync<PgRlsConfiguracionException>(() => AbrirAsync(db.Admin, _ => { }));
        await Assert.ThrowsAsync<PgRlsConfiguracionException>(() => AbrirAsync(db.App + ";Multiplexing=true", _ => { }));
        await Assert.ThrowsAsync<PgRlsConfiguracionException>(() => AbrirAsync(db.App + ";No Reset On Close=true", _ => { }));
        // The tenant table is clean: the plain role opens without warnings.
        var avisos = new AvisosCapturados();
        await AbrirAsync(db.App, _ => { }, avisos);
        Assert.Empty(avisos.Avisos);
    }

    [Theory]
    [InlineData("sin_force")]
    [InlineData("sin_nullif")]
    [InlineData("clave_sin_politica")]
    public async Task Hallazgo_AvisaFallaOSePermite(string caso)
    {
        await using var db = await BaseDePruebas.CrearAsync();
        // Each case sets nivel, which picks the option whose level is set, and permitir, which
        // adds its object to the matching allow list. Only the third case widens the allowed keys
        // through claves.
        Action<PgRlsOptions, NivelAvisoRls> nivel;
        Action<PgRlsOptions> permitir;
        Action<PgRlsOptions> claves = _ => { };
        switch (caso)
        {
            case "sin_force":
                // RLS is enabled but not forced, and the app role owns the table, so PostgreSQL
                // lets that owner bypass its policies.
                await db.EjecutarAsync($"create table propia (id int); alter table propia enable row level security; alter table propia owner to {db.Rol}");
                nivel = (o, n) => o.TablasRlsSinForce = n;
                permitir = o => o.TablasSinForcePermitidas.Add("public.propia");
                break;
            case "sin_nullif":
                // The policy casts current_setting straight to int, with no nullif around it.
                await db.EjecutarAsync($"""
                    create table casteo (tenant_id int); alter table casteo enable row level security; alter table casteo force row level security;
                    create policy casteo_p on casteo using (tenant_id = current_setting('app.tenant_id', true)::int);
                    grant select on casteo to {db.Rol};
                    """);
                nivel = (o, n) => o.PoliticasSinNullif = n;
                permitir = o => o.PoliticasSinNullifPermitidas.Add("public.casteo.casteo_p");
                break;
            default:
                // app.sin_lector is an allowed key that no policy reads.
                claves = o => o.ClavesPermitidas.UnionWith(["app.tenant_id", "app.sin_lector"]);
                nivel = (o, n) => o.ClavesSinPolitica = n;
                permitir = o => o.ClavesSinPoliticaPermitidas.Add("app.sin_lector");
                break;
        }

        var avisos = new AvisosCapturados();
        // At level Avisar the finding gives exactly one warning and opening still succeeds.
        await AbrirAsync(db.App, o => { claves(o); nivel(o, NivelAvisoRls.Avisar); }, avisos);
        Assert.Single(avisos.Avisos);

        await Assert.ThrowsAsync<PgRlsConfiguracionException>(() => AbrirAsync(db.App, o => { claves(o); nivel(o, NivelAvisoRls.Fallar); }));

        var silencio = new AvisosCapturados();
        // Adding the object to its allow list removes the throw under Fallar and leaves no
        // warning. Names take the form schema.table, schema.table.policy, or the bare key.
        await AbrirAsync(db.App, o => { claves(o); nivel(o, NivelAvisoRls.Fallar); permitir(o); }, silencio);
        Assert.Empty(silencio.Avisos);
    }
}
