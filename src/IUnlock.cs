/*
 * Declares an internal Unlock operation that takes any object as its key.
 */
namespace Maps.Plugins.Services
{
    internal interface IUnlock
    {
        void Unlock(object key);
    }
}
