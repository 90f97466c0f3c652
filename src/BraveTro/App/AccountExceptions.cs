/*
 * Defines two exception types: an expired-session error with a fixed Portuguese message, and a
 * no-credits error that carries the caller's message.
 */
namespace BraveTro.App;

public class SessionExpiredException : Exception
{
    public SessionExpiredException() : base("Sessão expirada — faça login novamente.") { }
}

public class NoCreditsException : Exception
{
    public NoCreditsException(string msg) : base(msg) { }
}
