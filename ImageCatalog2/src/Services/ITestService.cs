/*
 * Declares a member-less interface; implementing it requires no code.
 */
namespace ImageCatalog_2.Services;

public interface ITestService
{
}
