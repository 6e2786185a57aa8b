namespace MelraRio.Rls;

/// <summary>Alcance con el que se fijan las claves del contexto RLS.</summary>
public enum EstrategiaContextoRls
{
    /// <summary>Local a cada transacción (<c>set_config(…, true)</c>).</summary>
    Transaccion = 0,

    /// <summary>De la conexión, al abrirla (<c>set_config(…, false)</c>), hasta que el pool la reinicia.</summary>
    Conexion,
}
