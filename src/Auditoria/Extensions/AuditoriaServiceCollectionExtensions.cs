using MelraRio.Auditoria;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace MelraRio.Auditoria.Extensions;

/// <summary>Registro del paquete de auditoría en el contenedor de servicios.</summary>
public static class AuditoriaServiceCollectionExtensions
{
    /// <summary>
    /// Registra <see cref="IAuditoria"/> con opciones explícitas.
    /// </summary>
    /// <remarks>
    /// Las opciones son obligatorias: el paquete no puede adivinar el esquema ni el rol en el que
    /// se instaló, y un valor incorrecto se detecta recién al aplicar la migración (con
    /// <c>42704</c>). No guarda credenciales.
    /// </remarks>
    public static IServiceCollection AddMicroOrmAuditoria(this IServiceCollection services, Action<AuditoriaOpciones> configurar)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configurar);

        AuditoriaOpciones opciones = new AuditoriaOpciones();
        configurar(opciones);
        // Validating at registration makes bad configuration fail at startup instead of at the
        // first migration or audit call.
        opciones.Validar();

        // TryAdd keeps whatever registration was added first, so calling this method twice leaves
        // the first options in effect and ignores the second configuration.
        services.TryAddSingleton(opciones);
        services.TryAddSingleton<IAuditoria, ServicioAuditoria>();

        return services;
    }
}
