/*
 * Declares loading a saved checkup report, which may be null, and saving one.
 */
namespace DravoLix.Core.Checkup;

public interface ICheckupReportStore
{
    CheckupReport? Load();
    void Save(CheckupReport report);
}
