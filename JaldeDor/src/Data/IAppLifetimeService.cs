/*
 * Declares application shutdown in awaitable and blocking forms; no implementation appears here.
 */
using System.Threading.Tasks;

namespace JaldeDor.Data
{
    public interface IAppLifetimeService
    {
        Task ShutdownAsync();
        void Shutdown();
    }
}
