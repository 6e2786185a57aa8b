namespace MelraRio.Interfaces;

/// <summary>Sesión de base de datos que fija el contexto RLS al abrir su transacción.</summary>
public interface IPgRlsSession : IDbSession
{
}
