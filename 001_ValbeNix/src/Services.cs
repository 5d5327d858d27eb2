using System;
using System.Collections.Generic;
namespace Valbenix;
/// Community-capture consent state: the net answer plus whether the operator may bypass it.
/// Revision is an opaque token; echo it back unchanged in CaptureConsentChange.ExpectedRevision.
public record CaptureConsentState(bool YouAllow, bool Allowed, bool CanBypass, string Revision);
/// Change your personal capture consent against the revision you last read.
public record CaptureConsentChange(bool Allow, string ExpectedRevision);
/// Your capture-consent role.
public record CaptureRole(bool CanBypass);
/// One guidance-document head row — no body. <c>BodyCharacters</c> sizes the document.
public record CommunityGuidanceSummary(Guid Id, string Title, long Revision, bool Archived,
                                       int BodyCharacters, Guid ChangedBy, string? ChangedByName,
                                       DateTime ChangedAtUtc, string? ChangeNote);
/// A summary plus its body.
public record CommunityGuidanceDocument(CommunityGuidanceSummary Summary, string Body);
/// Author one guidance document. <c>Id</c> null = create.
public record CommunityGuidanceChange(Guid? Id, string Title, string Body, string? ChangeNote,
                                      bool Archived = false, long ExpectedRevision = 0);
/// A page of guidance summaries (no bodies). <c>HasMore=false</c> is the terminal page.
public record CommunityGuidancePage(List<CommunityGuidanceSummary> Items, long Next, bool HasMore);
