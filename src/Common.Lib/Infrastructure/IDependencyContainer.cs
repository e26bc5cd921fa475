/*
 * Declares an interface with no members, the type of IDependencyInjectable.DepCon.
 */
namespace Common.Lib.Infrastructure
{
    public interface IDependencyContainer
    {
    }
}
