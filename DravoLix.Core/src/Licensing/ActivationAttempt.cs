namespace DravoLix.Core.Licensing;

/// <summary>
/// The outcome of one activation call.
/// </summary>
/// <param name="Permanent">
/// <c>true</c> if the failure is permanent and retrying cannot fix it. <c>false</c> covers
/// success and a transient failure, after which the caller may try again.
/// </param>
public readonly record struct ActivationAttempt(bool Ok, string Detail, bool Permanent);
