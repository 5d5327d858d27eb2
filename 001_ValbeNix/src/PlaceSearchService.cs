/*
 * Records for a located place and a search result with provider availability and an optional
 * notice.
 */
namespace Valbenix;
using System;
using System.Collections.Generic;

public record ChatPlace(Guid Id, string Label, double Latitude, double Longitude, string Precision, string Provider);
public record PlaceSearchResult(List<ChatPlace> Places, bool ProviderAvailable, string? Notice = null);
