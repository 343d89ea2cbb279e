/*
 * Contract with one call that returns a package version string.
 */
namespace Melderio
{
    public interface IPackage
    {
        string Version();
    }
}
