namespace DravoLix.Core.Advisor;

/// <summary>
/// Supplies the coarse hardware facts (OS, vendors, GPU model, RAM, refresh rate, drive type) the
/// advisor sends beside its findings and the checkup's system profile starts from.
/// </summary>
public interface IAdvisorSystemContextProvider
{
	AdvisorSystemContextDto GetContext();
}
