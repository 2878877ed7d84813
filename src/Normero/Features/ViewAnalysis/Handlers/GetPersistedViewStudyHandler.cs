namespace Normero.Features.ViewAnalysis.Handlers;

public class GetPersistedViewStudyRequest { }

public class GetPersistedViewStudyResponse
{
    public bool HasSlot1 { get; set; }
    public bool HasSlot2 { get; set; }

    /// <summary>
    /// Human-readable summary of the persisted slot.
    /// </summary>
    public string? Slot1Summary { get; set; }
    /// <summary>
    /// Null when the matching Has flag is false.
    /// </summary>
    public string? Slot2Summary { get; set; }

    /// <summary>
    /// Schema version of the persisted payload.
    /// </summary>
    public int SchemaVersion { get; set; }
}
