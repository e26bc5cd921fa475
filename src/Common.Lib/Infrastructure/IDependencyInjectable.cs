/*
 * Declares an interface with one settable, nullable IDependencyContainer property, DepCon.
 */
namespace Common.Lib.Infrastructure
{
    public interface IDependencyInjectable
    {
        IDependencyContainer? DepCon { get; set; }
    }
}
