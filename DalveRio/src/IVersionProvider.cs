/*
 * Declares a single method that returns the program's version as text.
 */
namespace DalveRio
{
    public interface IVersionProvider
    {
        string GetVersionString();
    }
}
