namespace MelraRio.Rls;

/// <summary>Qué hacer cuando una comprobación RLS de arranque encuentra un problema.</summary>
public enum NivelAvisoRls
{
    /// <summary>No se comprueba.</summary>
    Ignorar,

    /// <summary>Se registra un aviso y se continúa.</summary>
    Avisar,

    /// <summary>Se lanza <see cref="PgRlsConfiguracionException"/>.</summary>
    Fallar,
}
