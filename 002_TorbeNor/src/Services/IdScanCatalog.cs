using System;
using System.Collections.Generic;
using System.Linq;

namespace TorbeNor.Services;

/// <summary>
/// One step of a "Set" ceremony — what to shoot and on which side. <paramref name="HintKey"/>
/// adds the guide line under the title (which side / "multiple pages" / "if available"),
/// so the operator is never guessing.
/// </summary>
public sealed record SetItem(string TitleKey, string TypeId,
    CardSides Sides = CardSides.Front, bool Optional = false, string? HintKey = null);

/// <summary>
/// The catalogue of scanned document types — one list of what exists and what
/// its group is.
/// </summary>
public static class IdScanCatalog
{
    /// <summary>
    /// Order matters: Get falls back to All[0], so the ID card must stay first.
    /// </summary>
    public static readonly IReadOnlyList<DocType> All = new[]
    {
        new DocType("id",       DocKind.Card, "ContactCard24")       { Laser = true  },
        new DocType("drive",    DocKind.Card, "VehicleCar24"),
        new DocType("gov",      DocKind.Card, "PersonAccounts24"),
        new DocType("pink",     DocKind.Card, "ContactCard24"),
        new DocType("othercard",DocKind.Card, "ContactCardGroup24"),

        new DocType("passport", DocKind.Book, "Globe24"),
        new DocType("house",    DocKind.Book, "Home24"),
        new DocType("bank",     DocKind.Book, "BuildingBank24")      { Balance = true  },
        new DocType("carbook",  DocKind.Book, "VehicleCar24"),
        new DocType("wp",       DocKind.Book, "Briefcase24"),

        new DocType("birth",    DocKind.Sheet,"DocumentHeart24"),
        new DocType("marry",    DocKind.Sheet,"Certificate24"),
        new DocType("rename",   DocKind.Sheet,"Rename24"),
        new DocType("edu",      DocKind.Sheet,"HatGraduation24"),
        new DocType("firm",     DocKind.Sheet,"Building24")          { Firm  = true   },
        new DocType("deed",     DocKind.Sheet,"Map24"),
        new DocType("sheet",    DocKind.Sheet,"DocumentText24"),

        new DocType("set-job",     DocKind.Set, "DocumentMultiple24") { Items = new[]
        {
            new SetItem("ids.t.id",    "id"),
            new SetItem("ids.t.house", "house",  HintKey: "ids.si.house"),
            new SetItem("ids.t.edu",   "edu",    HintKey: "ids.si.edu"),
            new SetItem("ids.t.bank",  "bank",   HintKey: "ids.si.bank"),
            new SetItem("ids.t.rename","rename", Optional: true, HintKey: "ids.si.ifany"),
        } },
        new DocType("set-loan",    DocKind.Set, "DocumentMultiple24") { Items = new[]
        {
            new SetItem("ids.t.id",    "id", CardSides.Both, HintKey: "ids.si.idboth"),
            new SetItem("ids.t.house", "house", HintKey: "ids.si.house"),
            new SetItem("ids.si.payslip",   "sheet", HintKey: "ids.si.payslip.sub"),
            new SetItem("ids.si.statement", "sheet", HintKey: "ids.si.statement.sub"),
            new SetItem("ids.t.marry", "marry", Optional: true, HintKey: "ids.si.ifany"),
        } },
        new DocType("set-vendor",  DocKind.Set, "DocumentMultiple24") { Items = new[]
        {
            new SetItem("ids.si.certificate",  "firm", HintKey: "ids.si.certificate.sub"),
            new SetItem("ids.si.vat",          "firm"),
            new SetItem("ids.si.shareholders", "firm"),
            new SetItem("ids.si.director",     "id",   HintKey: "ids.si.director.sub"),
            new SetItem("ids.si.firmbank",     "bank", HintKey: "ids.si.firmbank.sub"),
        } },
        new DocType("set-account", DocKind.Set, "DocumentMultiple24") { Items = new[]
        {
            new SetItem("ids.t.id",    "id", CardSides.Both, HintKey: "ids.si.idboth"),
            new SetItem("ids.t.house", "house", HintKey: "ids.si.house"),
        } },
        new DocType("set-mine",    DocKind.Set, "DocumentMultiple24"),
    };

    /// <summary>The type with that Id, else the ID card (so a stale id never breaks a page).</summary>
    public static DocType Get(string id) =>
        All.FirstOrDefault(t => t.Id == id) ?? All[0];

    /// <summary>The group heading a document type is listed under.</summary>
    public static string GroupKey(DocKind k) => k switch
    {
        DocKind.Card  => "ids.g.card",
        DocKind.Book  => "ids.g.book",
        DocKind.Sheet => "ids.g.sheet",
        _             => "ids.g.set"
    };

    /// <summary>One set step as stored — its type and, for card-class steps, which side.</summary>
    public static string Write(SetItem i) =>
        Get(i.TypeId).Kind != DocKind.Card ? i.TypeId : $"{i.TypeId}:{i.Sides.ToString().ToLowerInvariant()}";

    /// <summary>Parses a stored step back — also accepts a type's old bare name.</summary>
    public static SetItem? Read(string spec)
    {
        // The part before the first colon is the type id; a bare name with no colon yields a
        // single part and still resolves.
        var parts = spec.Split(':');
        // Set types are excluded, so a stored step can never nest another set; an unknown or set
        // id returns null.
        var d = All.FirstOrDefault(x => x.Id == parts[0] && x.Kind != DocKind.Set);
        if (d is null) return null;
        // A missing or unparseable side falls back to Front, so a bare name or an unknown side
        // never fails the read.
        var sides = parts.Length > 1 && Enum.TryParse(parts[1], true, out CardSides s) ? s : CardSides.Front;
        // The title comes from the type's own name key, so a step's custom title and hint are not
        // restored by a round trip.
        return new SetItem(d.NameKey, d.Id, sides);
    }
}
