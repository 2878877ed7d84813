namespace Normero.Core.Domain.Models;

/// <summary>
/// Type de message dans le protocole Normero
/// </summary>
public enum MironoMessageType
{
    /// <summary>
    /// Request is value 0, so an unset message type reads as Request.
    /// </summary>
    Request,
    Response,
    Event
}
