namespace SyneNix.Infrastructure.Services.External.CalbeTiaApi;

/// <summary>A request body holding one JSON document as text (FT API's <c>payloadJson</c>).</summary>
public sealed record JsonPayload<T>(T PayloadJson);

/// <summary>The body that creates a friend group: its name, place in the list and settings JSON.</summary>
public sealed record FriendGroupRequest<TName, TSortOrder, TSettings>(TName Name, TSortOrder SortOrder, TSettings SettingsJson);
