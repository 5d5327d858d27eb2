namespace Valbenix;

/// <summary>One image library group (named bucket of images) returned by the directory.</summary>
public sealed record ImageLibraryGroup(Guid Id, string Name);

/// <summary>Wrapper for a directory response listing the operator's library groups.</summary>
public sealed record ImageLibraryGroups(List<ImageLibraryGroup> Items);

/// <summary>CreateGroup body: the name of the new library group.</summary>
public sealed record ImageLibraryGroupName(string Name);

/// <summary>
/// One image within a library group. <see cref="Id"/> is the stored image guid. <see cref="Included"/>
/// reports whether the image is currently included in the group.
/// </summary>
public sealed record ImageLibraryGroupItem(string Source, Guid Id, bool Included);
