using System.Collections.Generic;

namespace TorbeNor.Services
{
    /// <summary>
    /// Opțiuni pentru conversia documentelor Office la PDF.  Toate proprietățile
    /// sunt opționale și au valori implicite.  De exemplu, pentru Excel se folosește
    /// Sheets pentru a preciza ce foi se exportă, pentru PowerPoint se folosește
    /// SlidesPerPage și NotesPages, iar FitToWidth poate fi utilizat pentru a
    /// ajusta paginile.  În plus, NotesPages poate fi utilizat pentru a exporta
    /// notele prezentării în loc de slide‑uri.
    /// </summary>
    public sealed record OfficeOptions
    {
        /// <summary>
        /// Indică dacă trebuie generat un cuprins/bookmarks.
        /// </summary>
        public bool Bookmarks { get; init; } = true;

        /// <summary>
        /// Indică dacă ieșirea este destinată e‑mail‑ului.
        /// </summary>
        public bool ForEmail { get; init; } = false;

        /// <summary>
        /// Lista de nume de foi care trebuie exportate.
        /// </summary>
        public IReadOnlyList<string>? Sheets { get; init; }

        /// <summary>
        /// Dacă este true, paginile exportate sunt ajustate la lățime.
        /// </summary>
        public bool FitToWidth { get; init; } = false;

        /// <summary>
        /// Specifică dacă se include conținutul comentariilor în document.
        /// </summary>
        public bool IncludeComments { get; init; } = false;

        /// <summary>
        /// Numărul de slide‑uri pe pagină (pentru PowerPoint).  Valoarea implicită
        /// este 1.
        /// </summary>
        public int SlidesPerPage { get; init; } = 1;

        /// <summary>
        /// Dacă este true, pentru PowerPoint se exportă paginile de „Notes” în loc
        /// de slide‑urile originale.
        /// </summary>
        public bool NotesPages { get; init; } = false;
    }
}
