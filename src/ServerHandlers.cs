/// <summary>
/// Callback signatures: one taking no arguments, one receiving a ServerEvent.
/// </summary>
internal delegate void RegisterHandler();

internal delegate void ServerEventHandler(ServerEvent eventArgs);
