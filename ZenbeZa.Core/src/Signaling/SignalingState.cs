/*
 * Lists the connection states that signaling can be in.
 */
namespace ZenbeZa.Core.Signaling;

public enum SignalingState { Offline, Connecting, Online, Rejected }
