using MelraRio.Interfaces;
using MelraRio.Repository;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace MelraRio.Rls.Extensions;

/// <summary>
/// Registro de las piezas RLS en <c>IServiceCollection</c>.
///
/// El paquete se usa normalmente con inyección de dependencias, así que exponer solo un
/// constructor de <see cref="Repository.BaseRepository"/> obligaba al consumidor a construirlo a
/// mano. Estos métodos dejan el registro en las dos líneas que toca un consumidor con IoC.
/// </summary>
public static class RlsServiceCollectionExtensions
{
    /// <summary>
    /// Registro canónico: el proveedor propio del consumidor se registra por su tipo y se expone
    /// como <see cref="IPgRlsContextProvider"/>.
    /// </summary>
    /// <typeparam name="TProvider">Proveedor propio del consumidor, con su arrendatario y su rol.</typeparam>
    public static IServiceCollection AddMicroOrmRls<TProvider>(
        this IServiceCollection services,
        Action<PgRlsOptions>? configurar = null)
        where TProvider : class, IPgRlsContextProvider
    {
        ArgumentNullException.ThrowIfNull(services);

        var opciones = CrearOpciones(configurar);
        // Each call registers its own options instance, and resolving a single PgRlsOptions gives
        // the one registered last.
        services.AddSingleton(opciones);
        // El proveedor propio se registra también por su tipo.
        services.AddScoped<TProvider>();
        // Resolving through TProvider means that, within one scope, the interface and the concrete
        // type return the same instance.
        services.AddScoped<IPgRlsContextProvider>(sp => sp.GetRequiredService<TProvider>());

        RegistrarServiciosComunes(services);
        return services;
    }

    /// <summary>
    /// Proveedor propio montado a mano mediante una fábrica.
    /// </summary>
    public static IServiceCollection AddMicroOrmRls(
        this IServiceCollection services,
        Func<IServiceProvider, IPgRlsContextProvider> fabrica,
        Action<PgRlsOptions>? configurar = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(fabrica);

        var opciones = CrearOpciones(configurar);
        services.AddSingleton(opciones);
        services.AddScoped<IPgRlsContextProvider>(fabrica);

        RegistrarServiciosComunes(services);
        return services;
    }

    private static PgRlsOptions CrearOpciones(Action<PgRlsOptions>? configurar)
    {
        var opciones = new PgRlsOptions();
        configurar?.Invoke(opciones);
        // The default key is added only when the callback left the list empty, so any key the
        // caller adds replaces it.
        if (opciones.ClavesPermitidas.Count == 0)
            opciones.ClavesPermitidas.Add("app.tenant_id");
        // Validation runs after the default key is added, so the default key is validated too.
        opciones.Validar();
        return opciones;
    }

    /// <summary>
    /// El contexto RLS viaja en la <c>DbSession</c>, no en el repositorio, así que <c>PgRlsSession</c>
    /// tiene que ser esa misma instancia. Si quien registra <c>IDbSession</c> usa una fábrica, esa
    /// fábrica ignora el registro de <c>DbSession</c> (abierto o no) y esto no puede inyectarle el
    /// contexto: la protección quedaría desactivada en silencio. Eso solo puede avisarse al crear
    /// el repositorio, pero aquí se sabe al registrar, así que aquí se lanza.
    /// </summary>
    private static void ComprobarRegistroDeSesion(IServiceCollection services)
    {
        // The container resolves the last non-keyed registration, so only that one has to be
        // checked.
        var registro = services.LastOrDefault(d => d.ServiceType == typeof(IDbSession) && !d.IsKeyedService);

        if (registro is null)
        {
            // Sin registro propio: DbSession es el tipo abierto por defecto y el contexto se puede
            // inyectar en cualquiera que use el repositorio, también el que lo construye a mano.
            services.TryAddScoped<IDbSession, DbSession>();
            return;
        }

        // Factory and instance registrations leave ImplementationType null, while DbSession
        // subclasses registered by type pass.
        if (registro.ImplementationType is null || !typeof(DbSession).IsAssignableFrom(registro.ImplementationType))
        {
            throw new PgRlsConfiguracionException(
                "IDbSession está registrado mediante una fábrica o una instancia, así que el " +
                "contenedor no puede inyectar el contexto RLS y la protección quedaría desactivada " +
                "en silencio. Regístralo por tipo: services.AddScoped<IDbSession, DbSession>().");
        }
    }

    /// <summary>Piezas comunes a los dos caminos de registro.</summary>
    private static void RegistrarServiciosComunes(IServiceCollection services)
    {
        // This sees only registrations made before this call, so a later registration is left to
        // the checks in the factory below.
        ComprobarRegistroDeSesion(services);
        services.AddSingleton<PgRlsValidadorArranque>();
        services.AddScoped<IPgRlsSession>(sp =>
        {
            var sesion = sp.GetRequiredService<IDbSession>();

            // Registrada por fábrica y ajena a DbSession, la instancia no nace con el contexto
            // inyectado y ninguna comprobación normal la alcanza: la protección quedaría desactivada
            // en silencio. Solo se puede avisar al invocar el repositorio, pero aquí se sabe al
            // resolver la sesión, así que aquí se lanza y se arregla sin depurar.
            if (sesion is DbSession paquete && !paquete.RlsConfigurado)
            {
                throw new PgRlsConfiguracionException(
                    "IDbSession se registró de una forma que impide inyectar el contexto RLS, " +
                    "normalmente mediante una fábrica registrada después de AddMicroOrmRls. " +
                    "Regístralo por tipo: services.AddScoped<IDbSession, DbSession>().");
            }

            // Any other IDbSession implementation passes only if it also implements IPgRlsSession.
            return sesion as IPgRlsSession
                ?? throw new PgRlsConfiguracionException(
                    "El IDbSession registrado no implementa IPgRlsSession. Registra " +
                    "MelraRio.Repository.DbSession mediante AddScoped<IDbSession, DbSession>().");
        });
    }
}
