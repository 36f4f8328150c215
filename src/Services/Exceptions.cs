/*
 * Exception types for expired sessions and calculator errors.
 */
namespace Lupa.Services;

public sealed class SessionExpiredException() : AuthException("Вход устарел — войди заново.");

public sealed class MathException(string message) : Exception(message);
