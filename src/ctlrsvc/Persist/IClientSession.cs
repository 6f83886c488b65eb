/*
 * Contracts for a client session (id, name, DOM node, scheduling active object) and for a persist
 * server exposing two event stores and a server session.
 */
using Ixvera.IFace.AO;
using Ixvera.ctlrsvc.Persist.Core;

namespace Ixvera.ctlrsvc.Persist
{
    public interface IClientSession
    {
        int SessionId { get; }
        string ClientName { get; }
        IPersistDomNode Node { get; }
        IActiveObject Scheduler { get; }
    }

    public interface IPersistServer
    {
        ResourceEventStore ResourceEventStore { get; }
        AttributeEventStore AttributeEventStore { get; }
        ServerSession ServerSession { get; }
    }

    public delegate void ServerStoppedFaseCompletedEvent();
}
