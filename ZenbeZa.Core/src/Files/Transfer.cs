/*
 * Enumerates a transfer's direction and its possible lifecycle states.
 */
namespace ZenbeZa.Core.Files;

public enum TransferDirection { Send, Receive }
public enum TransferState { Waiting, Running, Done, Failed, Rejected, Cancelled }
