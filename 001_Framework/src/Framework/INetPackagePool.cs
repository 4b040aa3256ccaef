/*
 * Contract for a pool that hands out INetPackage objects and takes them back.
 */
namespace Framework
{
    public interface INetPackagePool
    {
        INetPackage Get();

        void Recycle(INetPackage package);
    }
}
