/*
 * Records for read-receipt requests and replies: revisioned sharing preferences, per-message
 * acknowledgements with a read flag, and delivered and read counts per message revision.
 */
namespace Valbenix;

public record ReceiptPreferences(bool ShareReadReceipts = false, long Revision = 0, DateTime? EnabledAtUtc = null);

public record ReceiptPreferenceChange(bool ShareReadReceipts);

public record MessageReceiptAck(Guid MessageId, int Revision, bool Read = false);

public record ReceiptAcknowledgement(List<MessageReceiptAck> Messages, long PreferenceRevision = 0);

public record ReceiptStatusRequest(List<Guid> MessageIds);

public record MessageReceiptStatus(Guid MessageId, int Revision, int DeliveredCount, int ReadCount);

public record MessageReceiptPage(List<MessageReceiptStatus> Items);
