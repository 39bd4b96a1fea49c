namespace SysaVan.Booth.Services.Storage;

/// <summary>
/// What to queue for printing one captured piece.
/// Copies are the customer total for this piece; the pushed
/// sheet counts honour Pieces (PrintingTab applies PrintPieces.SplitCopies
/// before the service call). RequestedClass must be one of
/// PrintConfiguration's ClassOrderRequestKeys ("" = none).
/// </summary>
public sealed record PrintQueueRequest(
    string LocalMediaKey,
    int Copies,
    string RequestedClass,
    int Pieces = 1,
    bool AutoQueued = false);
