/*
 * Exposes the resource factory that PersistStore.CreateResource uses to generate resource
 * templates.
 */
namespace Ixvera.ctlrsvc.Persist.Core
{
    public interface ICoreResourceFactory
    {
        PersistResourceFactory ResourceFactory { get; }
    }
}
