/*
 * Plain records pair places or rooms with distances in miles and group them into pages. Each page
 * has an optional next offset. Further records carry a saved place id.
 */
namespace Valbenix;

public record NearbyPlace(ChatPlace Place, double Miles);

public record NearbyPlacePage(
    Guid CenterId,
    double Miles,
    bool Ready,
    List<NearbyPlace> Places,
    int? NextOffset);

public record SavedChatPlace(Guid? PlaceId, bool CanSave);

public record SaveChatPlace(Guid? PlaceId);

public record NearbyRoom(RoomSummary Room, string PlaceLabel, double Miles);

public record NearbyRoomPage(
    bool Ready,
    List<NearbyRoom> Rooms,
    int? NextOffset);
