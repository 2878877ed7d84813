using System.Runtime.InteropServices;

namespace Normero.Core.Infrastructure.Bridge;

/// <summary>
/// Interfaz COM expuesta a JavaScript vía window.chrome.webview.hostObjects.mironoHost.
/// Cualquier método que JS deba invocar debe estar aquí con ComVisible=true.
///
/// GUID fijo del IID: cambiar el GUID rompe la compatibilidad con el bridge JS.
/// </summary>
[ComVisible(true)]
[Guid("B4A14B01-0001-4000-8000-000000000001")]
[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
public interface IMironoHostObject
{
    /// <summary>
    /// Llamada asíncrona desde JS. Devuelve un Promise resuelto cuando C# completa.
    /// </summary>
    [DispId(1)]
    Task<string> CallAsync(string command, string payloadJson);

    /// <summary>
    /// Mensaje unidireccional sin respuesta esperada (fire-and-forget).
    /// </summary>
    [DispId(2)]
    void FireAndForget(string command, string payloadJson);

    /// <summary>
    /// Health check del host. Útil para detectar desconexiones.
    /// </summary>
    [DispId(3)]
    Task<bool> PingAsync();

    /// <summary>
    /// Versión del API expuesto al frontend.
    /// </summary>
    [DispId(4)]
    string GetVersion();
}
