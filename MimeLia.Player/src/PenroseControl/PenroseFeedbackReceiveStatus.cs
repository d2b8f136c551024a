namespace MimeLia.Player.PenroseControl;

/// <summary>
/// Whether the client's feedback socket is bound and listening.
/// </summary>
internal enum PenroseFeedbackReceiveStatus
{
    Listening,
    /// <summary>
    /// The feedback port could not be bound; intents still send, and the snapshot carries the
    /// error text.
    /// </summary>
    BindFailed,
}
