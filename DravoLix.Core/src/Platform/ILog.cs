namespace DravoLix.Core.Platform;

/// <summary>A line-oriented diagnostic log. Writing never throws into the caller.</summary>
public interface ILog
{
    void Line(string message);
}
