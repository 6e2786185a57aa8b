/*
 * Tests the row-level-security session wiring against a fresh database, checking which rows or
 * settings a scoped IPgRlsSession can see. Each test gets its database from BaseDePruebas and
 * registers the RLS services with AddMicroOrmRls in its own container. IdsVisiblesAsync is the
 * shared path: it puts a context on the scope's ProveedorPrueba, resolves the session, begins a
 * transaction and reads the ids of datos. The tests cover registering the provider by type or by
 * factory, the two context strategies, rejected contexts and registrations, and PgRlsContext's
 * value equality.
 */
using Dapper;
using MelraRio.Interfaces;
using MelraRio.Repository;
using MelraRio.Rls;
using MelraRio.Rls.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace MelraRio.Tests;

public class RlsTests
{
    /// <summary>
    /// Returns the ids of datos that a new scope can read under the given context; a null context
    /// is passed on unchanged so a test can check how an unresolved context fails.
    /// </summary>
    private static async Task<int[]> IdsVisiblesAsync(IServiceProvider sp, PgRlsContext? contexto)
    {
        using var scope = sp.CreateScope();
        // The context must be set on the scope's provider before the session is resolved and the
        // transaction begins, because the session gets it through that provider.
        scope.ServiceProvider.GetRequiredService<ProveedorPrueba>().Contexto = contexto;
        var sesion = scope.ServiceProvider.GetRequiredService<IPgRlsSession>();
        await sesion.BeginTransactionAsync();
        // The query runs inside the session's transaction, and ordering by id lets tests compare
        // against fixed arrays.
        return (await sesion.Connection!.QueryAsync<int>("select id from datos order by id", transaction: sesion.Transaction)).ToArray();
    }

    [Fact]
    public async Task ConTipoDeProveedor_CadaInquilinoVeSoloSusFilas()
    {
        await using var db = await BaseDePruebas.CrearAsync();
        await using var sp = BaseDePruebas.Contenedor(db.App, s => s.AddMicroOrmRls<ProveedorPrueba>());

        // The same query returns ids 1 and 2 under tenant "1" and only 3 under tenant "2".
        Assert.Equal(new[] { 1, 2 }, await IdsVisiblesAsync(sp, PgRlsContext.Con("app.tenant_id", "1")));
        Assert.Equal(new[] { 3 }, await IdsVisiblesAsync(sp, PgRlsContext.Con("app.tenant_id", "2")));

        using var scope = sp.CreateScope();
        var sesion = scope.ServiceProvider.GetRequiredService<IPgRlsSession>();
        // Within one scope, IDbSession and IPgRlsSession resolve to the same instance, and
        // IPgRlsContextProvider resolves to that scope's ProveedorPrueba.
        Assert.Same(sesion, scope.ServiceProvider.GetRequiredService<IDbSession>());
        Assert.Same(scope.ServiceProvider.GetRequiredService<ProveedorPrueba>(), scope.ServiceProvider.GetRequiredService<IPgRlsContextProvider>());
    }

    [Fact]
    public async Task ConFabricaDeProveedor_CadaInquilinoVeSoloSusFilas()
    {
        await using var db = await BaseDePruebas.CrearAsync();
        await using var sp = BaseDePruebas.Contenedor(db.App, s =>
        {
            // ProveedorPrueba is registered as scoped on its own so that the factory and
            // IdsVisiblesAsync reach the same instance in a scope.
            s.AddScoped<ProveedorPrueba>();
            s.AddMicroOrmRls(p => p.GetRequiredService<ProveedorPrueba>());
        });

        Assert.Equal(new[] { 1, 2 }, await IdsVisiblesAsync(sp, PgRlsContext.Con("app.tenant_id", "1")));
        Assert.Equal(new[] { 3 }, await IdsVisiblesAsync(sp, PgRlsContext.Con("app.tenant_id", "2")));
    }

    /// <summary>
    /// Under Conexion the setting still reads "1" after commit; under Transaccion the test expects
    /// an empty string once the transaction has ended.
    /// </summary>
    [Theory]
    [InlineData(EstrategiaContextoRls.Conexion, "1")]
    [InlineData(EstrategiaContextoRls.Transaccion, "")]
    public async Task Estrategia_DecideSiElContextoSobreviveALaTransaccion(EstrategiaContextoRls estrategia, string esperado)
    {
        await using var db = await BaseDePruebas.CrearAsync();
        await using var sp = BaseDePruebas.Contenedor(db.App, s => s.AddMicroOrmRls<ProveedorPrueba>(o => o.Estrategia = estrategia));
        using var scope = sp.CreateScope();
        scope.ServiceProvider.GetRequiredService<ProveedorPrueba>().Contexto = PgRlsContext.Con("app.tenant_id", "1");
        var sesion = scope.ServiceProvider.GetRequiredService<IPgRlsSession>();

        await sesion.BeginTransactionAsync();
        // Committing ends the transaction, so the following query on the bare connection only sees
        // a setting that outlives it.
        await sesion.Transaction!.CommitAsync();

        Assert.Equal(esperado, await sesion.Connection!.ExecuteScalarAsync<string>("select current_setting('app.tenant_id', true)"));
    }

    [Fact]
    public async Task ContextoNuloAjenoOVacio()
    {
        await using var db = await BaseDePruebas.CrearAsync();
        await using var sp = BaseDePruebas.Contenedor(db.App, s => s.AddMicroOrmRls<ProveedorPrueba>());

        // A null context throws PgRlsContextoNoResueltoException, and a key outside the allowed
        // ones (app.otra) throws PgRlsConfiguracionException. SinInquilino is accepted but sees no
        // rows.
        await Assert.ThrowsAsync<PgRlsContextoNoResueltoException>(() => IdsVisiblesAsync(sp, null));
        await Assert.ThrowsAsync<PgRlsConfiguracionException>(() => IdsVisiblesAsync(sp, PgRlsContext.Con("app.otra", "1")));
        Assert.Empty(await IdsVisiblesAsync(sp, PgRlsContext.SinInquilino));
    }

    [Fact]
    public void RegistroInvalido()
    {
        // A plain DbSession registered as IDbSession, used to show that it clashes with the RLS
        // registration in either order.
        static DbSession Fabrica(IServiceProvider sp) => new(sp.GetRequiredService<NpgsqlDataSource>());

        var antes = new ServiceCollection().AddScoped<IDbSession>(Fabrica);
        // If IDbSession is registered before AddMicroOrmRls, the call itself throws; if it is
        // registered after, the throw comes when a scope resolves the session.
        Assert.Throws<PgRlsConfiguracionException>(() => antes.AddMicroOrmRls<ProveedorPrueba>());

        using var sp = BaseDePruebas.Contenedor(BaseDePruebas.Servidor, s => s.AddMicroOrmRls<ProveedorPrueba>().AddScoped<IDbSession>(Fabrica));
        using var scope = sp.CreateScope();
        Assert.Throws<PgRlsConfiguracionException>(() => scope.ServiceProvider.GetRequiredService<IPgRlsSession>());

        // An allowed key with upper-case letters is rejected when the options are applied.
        Assert.Throws<PgRlsConfiguracionException>(() => new ServiceCollection().AddMicroOrmRls<ProveedorPrueba>(o => o.ClavesPermitidas.Add("App.Tenant")));
    }

    [Fact]
    public void PgRlsContext_IgualdadUltimoValorYNulos()
    {
        // The pairs are given in a different order, yet the contexts are equal and share a hash
        // code; changing one value makes them unequal.
        var a = PgRlsContext.Con(("app.a", "1"), ("app.b", "2"));
        var b = PgRlsContext.Con(("app.b", "2"), ("app.a", "1"));
        Assert.Equal(a, b);
        Assert.Equal(a.GetHashCode(), b.GetHashCode());
        Assert.NotEqual(a, PgRlsContext.Con(("app.a", "1"), ("app.b", "3")));

        // A repeated key keeps the last value: ("app.a","1") then ("app.a","3") gives "3".
        Assert.Equal("3", PgRlsContext.Con(("app.a", "1"), ("app.a", "3")).Valores["app.a"]);

        Assert.Throws<ArgumentException>(() => PgRlsContext.Con(null!, "1"));
        Assert.Throws<ArgumentException>(() => PgRlsContext.Con("app.a", null!));
    }
}
