/*
 * Why a previous peer was retired; None, zero, is the default.
 */
namespace DORSAREN.Network;

/// <summary>上一个 WebSocket peer 退役的原因。</summary>
public enum PeerRetireKind
{
    None = 0,
    ClientInitiatedClose,
    RemoteCloseDrainCompleted,
    SelfTransportAbort,
    Kicked,
    ExternalTakeover,
}
