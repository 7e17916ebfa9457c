namespace SyneNix.Core.Models.Catalog;

/// <summary>
/// Contenuto di gioco disponibile sul server.
/// </summary>
/// <param name="Type">Tipo contenuto.</param>
/// <param name="ContentKey">Chiave del contenuto sul server.</param>
/// <param name="Version">Versione del contenuto.</param>
/// <param name="DisplayName">Nome visualizzato del contenuto.</param>
/// <param name="Required">True se il contenuto è richiesto.</param>
/// <param name="Available">True se disponibile.</param>
/// <param name="RequiresDownloadTicket">True se serve un ticket per il download.</param>
public sealed record ServerGameContent(
    string Type,
    string ContentKey,
    string Version,
    string DisplayName,
    bool Required,
    bool Available,
    bool RequiresDownloadTicket);
