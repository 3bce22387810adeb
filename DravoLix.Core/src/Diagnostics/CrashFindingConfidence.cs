namespace DravoLix.Core.Diagnostics;

/// <summary>How strongly the evidence points at a finding's cause.</summary>
public enum CrashFindingConfidence
{
    Low,
    Medium,
    High,
}
