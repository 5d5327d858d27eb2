namespace Valbenix
{
	/// <summary>One ordered changed-discussion observation.</summary>
	public record PostFeedActivityItem(
		Guid Id,
		long Sequence
	);

	/// <summary>Bounded ordered discussion activity after a cursor.</summary>
	public record PostFeedActivity(
		List<PostFeedActivityItem> Items,
		long Next,
		bool HasMore
	);

	/// <summary>One authorized RoomSummary discussion, optionally stamped with its activity sequence.</summary>
	public record PostFeedDiscussion(
		RoomSummary Chat,
		string Subject,
		long ActivitySequence = 0
	);

	/// <summary>One bounded inclusive Post Feed discussion summary page.</summary>
	public record PostFeedDiscussionPage(
		List<PostFeedDiscussion> Items,
		string NextCursor
	);
}
