/*
 * Sends queued direct messages from the local history to the server, and refreshes two
 * server-backed views: gender sharing for the open conversation and one report the user filed.
 * Each method captures the current store, API client and account before awaiting. After each await
 * it compares them with the live fields, so results that arrive after an account or store switch
 * are dropped. FlushOutboxAsync runs one pass at a time under outboxGate and saves each item's
 * flags before and after network calls. Unexpected failures set a ten-second backoff through
 * nextOutboxAttempt, which the next call checks.
 */
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Clipboard = System.Windows.Clipboard;
using IOPath = System.IO.Path;
using Microsoft.Win32;
using Valbenix.Core;
using MessageBox = System.Windows.MessageBox;
namespace Valbenix.Desktop;

public partial class MainWindow
{
    private Task PumpOutbox() => FlushOutboxAsync();

    private async Task FlushOutboxAsync()
    {
        // WaitAsync(0) returns false at once if another pass holds the gate, so an overlapping
        // call returns instead of queuing. The finally that releases the gate is only reached
        // after the gate was acquired.
        var local=this.local; var uploaded=api; var owner=account; if(local is null || uploaded is null || owner is null || DateTime.UtcNow<nextOutboxAttempt || !await outboxGate.WaitAsync(0)) return;
        try{
        try{
            // ToArray takes a copy of the matching items so saves and UI changes during awaits
            // cannot disturb the loop. Blocked items are skipped unless a delete or cancel is
            // pending for them.
            foreach(var item in local.Data.History.Where(x=>x.PendingSend && (!x.SendBlocked || x.DeletePending || x.CancelSendRequested)).ToArray())
            {
                // If the user switched store or account during an earlier await, the pass stops
                // and the remaining items are left for a later flush.
                if(!ReferenceEquals(this.local,local) || account!=owner)
                    return;
                // A pending delete is turned into a cancellation request and saved first, so it
                // goes through the same server reconciliation as Cancel.
                if(item.DeletePending)
                {
                    item.CancelSendRequested=true;
                    item.DeletePending=false;
                    await local.SaveAsync();
                }
                if(item.CancelSendRequested)
                {
                    await ReconcileSendCancellation(item,local,uploaded);
                    continue;
                }
                // The attempt is saved before any network call, so it stays recorded even if the
                // process stops mid-send.
                item.SendAttempted=true;
                item.WaitingToRetry=false;
                if(ReferenceEquals(this.local,local)) RefreshHistory();
                await local.SaveAsync();
                // Cancel may have been chosen while SaveAsync was awaited, so the flag is checked
                // again before uploading.
                if(item.CancelSendRequested)
                {
                    await ReconcileSendCancellation(item,local,uploaded);
                    continue;
                }
                try
                {
                    if(item.LocalAttachmentId is Guid localAttachment)
                    {
                        var bytes=await local.Attachments.ReadDraft(localAttachment);
                        // The server's media id, width and height replace the attachment reference
                        // and are saved before the post. The draft bytes are zeroed in the finally
                        // whether the upload succeeds or throws.
                        try { var uploadedMedia=await uploaded.UploadAttachment(item.To,localAttachment,bytes); item.Attachment=new(uploadedMedia.Id,uploadedMedia.Width,uploadedMedia.Height,false,false);await local.SaveAsync(); }
                        finally { CryptographicOperations.ZeroMemory(bytes); }
                    }
                    if(item.CancelSendRequested) { await ReconcileSendCancellation(item,local,uploaded); continue; }
                    await uploaded.Post("api/history/messages",new HistorySend(item.Id,item.To,item.Pokemon.Id,item.Text,item.ReplyToId,item.ContentCategories,item.Attachment?.Id,null));
                    if(ReferenceEquals(this.local,local) && ReferenceEquals(api,uploaded) && account==owner) RequestCollectionAfterSend();
                }
                catch(AttachmentRejectedException rejected)
                {
                    // Each rejection catch sets SendBlocked plus at most one reason flag and
                    // clears the others, so the item shows a single cause and the loop's filter
                    // skips it until Retry or Cancel.
                    item.SendBlocked=true;
                    item.AttachmentRejected=true;
                    item.AgreementRequired=false;
                    await local.SaveAsync();
                    if(ReferenceEquals(this.local,local)) { RefreshHistory(); Status($"{rejected.Message} Your message remains here unsent. Cancel it to choose another image, or Retry if the issue is resolved."); }
                    continue;
                }
                catch(DirectConversationPermissionRequiredException permission)
                {
                    item.SendBlocked=true; item.AgreementRequired=false; item.AttachmentRejected=false; await local.SaveAsync();
                    if(ReferenceEquals(this.local,local) && ReferenceEquals(api,uploaded) && account==owner) { RefreshHistory(); Status($"{permission.Message} Your message is saved here unsent. Ask to chat from Messages; acceptance never sends this draft automatically."); RefreshDirectConversationPermission(); }
                    continue;
                }
                catch(ContentAgreementRequiredException agreement)
                {
                    item.SendBlocked=true;
                    item.AgreementRequired=true;
                    item.AttachmentRejected=false;
                    await local.SaveAsync();
                    if(ReferenceEquals(this.local,local)) { RefreshHistory(); Status($"{agreement.Message} Your message is saved here unsent. Review your mutual consents, then choose Retry once chat permission allows it."); }
                    continue;
                }
                catch(ContentDeliveryBlockedException blocked)
                {
                    item.SendBlocked=true;
                    item.AgreementRequired=false;
                    item.AttachmentRejected=false;
                    await local.SaveAsync();
                    if(ReferenceEquals(this.local,local)) { RefreshHistory(); Status($"{blocked.Message} Your message remains here unsent. You can cancel it or choose Retry after the preferences change."); }
                    continue;
                }
                if(item.CancelSendRequested) { await ReconcileSendCancellation(item,local,uploaded); continue; }
                // Success clears every retry and block flag and drops both envelope fields,
                // leaving the item as ordinary server history.
                item.ServerHistory=true; item.PendingSend=false;item.WaitingToRetry=false;item.SendBlocked=false;item.AgreementRequired=false;item.AttachmentRejected=false;item.Envelope=null;item.DeviceEnvelopes=null;
                // The local attachment draft is removed only after a successful post, so failed
                // sends keep the image for a retry.
                if(item.LocalAttachmentId is Guid ownedAttachment) { local.Attachments.RemoveDraft(ownedAttachment); item.LocalAttachmentId=null; }
                await local.SaveAsync();
                if(ReferenceEquals(this.local,local)) { RefreshHistory(); Status("Message sent.");}
            }
            nextOutboxAttempt=DateTime.MinValue;
        }
        catch(AccountAccessRevokedException ex){if(ReferenceEquals(this.local,local)) AccessRevoked(ex);}
        catch(Exception ex)
        {
            // Preserve pending drafts and ask again with a small backoff.
            nextOutboxAttempt=DateTime.UtcNow.AddSeconds(10);
            // Only items still eligible for automatic sending are marked as waiting; blocked or
            // cancelling items keep their state.
            foreach(var item in local.Data.History.Where(x=>x.PendingSend && !x.SendBlocked && !x.CancelSendRequested)) item.WaitingToRetry=true;
            // A failed save is ignored here so the status message below is still shown.
            try{await local.SaveAsync();}catch{}
            if(ReferenceEquals(this.local,local)) RefreshHistory();
            if(ReferenceEquals(this.local,local)) Status((local.Data.History.Any(x=>x.CancelSendRequested)?"Cancellation is still awaiting confirmation. No further send retries will be made for that draft. ":"Message queued; retrying automatically. Choose Cancel to stop delivery and keep a draft. ")+Friendly(ex));
        }
        }
        finally { outboxGate.Release(); }
    }

    private async Task RefreshGenderSharingStateAsync()
    {
        var reader=this.api;var expectedRequestor=account?.UserId;var expectedFriend=genderFriend;var expectedGeneration=genderGeneration;
        if(reader is null||expectedRequestor is null||expectedFriend is null)return;
        // nextGenderRead throttles reads to one per five seconds, and genderReadBusy marks a read
        // in flight until the finally clears it.
        genderReadBusy=true;nextGenderRead=DateTime.UtcNow.AddSeconds(5);
        try
        {
            var state=await reader.Get<GenderSharingState>("api/gender-sharing/"+expectedFriend);
            // The response is discarded if the client, user, friend or genderGeneration changed
            // during the request.
            if(!ReferenceEquals(api,reader)||account?.UserId!=expectedRequestor||genderFriend!=expectedFriend||genderGeneration!=expectedGeneration)return;
            genderSharingState=state;
            // A fetched state is treated as valid for eight seconds.
            genderValidUntil=DateTime.UtcNow.AddSeconds(8);
            RenderGenderSharing();
        }
        catch{if(ReferenceEquals(api,reader)&&account?.UserId==expectedRequestor&&genderFriend==expectedFriend&&genderGeneration==expectedGeneration){genderSharingState=null;genderValidUntil=default;ConversationSharedGender.Text="";}}
        finally{genderReadBusy=false;}
    }

    private async Task RefreshMyReportAsync(Guid id, Account owner, LocalStore cache, ApiClient client, int generation)
    {
        var cached=cache.Data.MyReports.FirstOrDefault(x=>x.Id==id);
        // long.MaxValue is excluded because adding one below would overflow.
        if(cached is null||cached.Sequence==long.MaxValue)return;
        // The bound is one past the cached sequence, so a report at sequence 41 is fetched with
        // before=42, the bound that sits just above its own sequence.
        var inbox=await client.Get<MessageReportInbox>("api/reports?before="+(cached.Sequence+1));
        if(generation!=reportGeneration||account?.UserId!=owner.UserId||!ReferenceEquals(api,client)||!ReferenceEquals(local,cache))return;
        var current=inbox.Items.FirstOrDefault(x=>x.Id==id);
        if(current is null)return;
        cache.Data.MyReports.RemoveAll(x=>x.Id==id);
        // The old entry is always removed. A dismissed report is not added back; any other report
        // is stored without evidence, sender, recipient or attachment ids.
        if(!current.Dismissed)cache.Data.MyReports.Add(current with{Evidence=null,SenderId=null,RecipientId=null,AttachmentId=null,AttachmentIds=null});
        RenderCachedMyReports();
        // The list is rendered before the save is awaited, so the screen updates even while the
        // write is still pending.
        await cache.SaveReportsAsync(owner.UserId);
    }
}
