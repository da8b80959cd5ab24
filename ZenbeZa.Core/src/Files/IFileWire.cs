namespace ZenbeZa.Core.Files;

// canal por el que el servicio de archivos manda sus mensajes de control (JSON)
public interface IFileWire
{
    /// <summary>
    /// Lets callers check the channel first; nothing here defines what SendText does when closed.
    /// </summary>
    bool IsOpen { get; }
    void SendText(string json);
}
