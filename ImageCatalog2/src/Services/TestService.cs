/*
 * Implements ITestService with only an empty constructor and no state.
 */
namespace ImageCatalog_2.Services;

public class TestService : ITestService
{
    public TestService()
    {
    }
}
