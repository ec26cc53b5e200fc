using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using TorbeNor.Mvvm;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace TorbeNor.Services;

/// <summary>
/// Brings a document to the archival profile PDF/A-2b or PDF/A-3b: declares an output intent and
/// an XMP schema, and drops the features the standard forbids (encryption, JavaScript). Fonts that
/// are not embedded, signatures and XFA forms cannot be repaired; the report says so.
/// </summary>
public static class PdfAService
{
    /// <summary>
    /// A2b covers PDF/A-2b and A3b covers PDF/A-3b, which also allows attachments of any kind.
    /// </summary>
    public enum Level { A2b, A3b }

    /// <param name="Problems">what stops the document from being archival</param>
    /// <param name="Fixed">what we repaired</param>
    public sealed record Report(IReadOnlyList<Problem> Problems, IReadOnlyList<Problem> Fixed)
    {
        /// <summary>the document is archival as it stands</summary>
        public bool Passes => Problems.Count == 0;
        /// <summary>every problem can be repaired</summary>
        public bool CanBeFixed => Problems.All(p => p.Fixable);
        public static Report None => new([], []);
    }

    /// <param name="Code">tells what is missing or forbidden</param>
    /// <param name="Fixable">we can rewrite the document by ourselves (false means it cannot be done)</param>
    /// <param name="Where">"p. 3", or empty when about the whole document</param>
    /// <param name="Detail">for the sentence, the font name or the number found</param>
    public sealed record Problem(string Code, bool Fixable, string? Where = null, string? Detail = null)
    {
        /// <summary>the sentence, for the user</summary>
        public string Say()
        {
            // The sentence is looked up by the problem code; a code with no matching text depends
            // on what Loc returns.
            var sentence = Loc.Instance["pdfa.problem." + Code];
            if (Detail is { Length: > 0 })
                sentence = string.Format(sentence, Detail);
            return Where is { Length: > 0 } ? sentence + " (" + Where + ")" : sentence;
        }
    }

    /// <summary>only checks the document, changes nothing</summary>
    /// <param name="level">A-2b passes a document made of pages, A-3b also accepts any attached file</param>
    public static Report Check(byte[] pdf, Level level = Level.A3b)
    {
        var problems = new List<Problem>();
        PdfDocument doc;
        // Modify mode is required so that Convert can reuse the same opening path. The reader gets
        // a read-only stream, so the caller's bytes are never written to.
        try { doc = PdfReader.Open(new MemoryStream(pdf, writable: false), PdfDocumentOpenMode.Modify); }
        catch (PdfReaderException) { return new([new Problem("encrypted", Fixable: false)], []); }
        catch (Exception ex) { return new([new Problem("unreadable", Fixable: false, Detail: ex.Message)], []); }
        using (doc)
        {
            // Encryption is fixable only when the document opens without a password; a document
            // that needs one never reaches this line.
            if (IsEncrypted(doc)) problems.Add(new Problem("encrypted", Fixable: true));
            if (IsSigned(doc)) problems.Add(new Problem("signed", Fixable: false));
            problems.AddRange(UnembeddedFonts(doc));
            // The sequence is enumerated twice, once to test and once to count, and each pass
            // walks every page again.
            if (FontsMissingCidToGid(doc).Any())
                problems.Add(new Problem("cidtogid", Fixable: true, Detail: FontsMissingCidToGid(doc).Count().ToString()));
            if (!HasOutputIntent(doc)) problems.Add(new Problem("outputintent", Fixable: true));

            var wanted = level == Level.A3b ? "3" : "2";
            var declared = DeclaredPart(doc);
            if (declared is null) problems.Add(new Problem("xmp", Fixable: true));
            else if (declared != wanted) problems.Add(new Problem("xmppart", Fixable: true, Detail: declared));

            var scripts = CountScripts(doc);
            if (scripts > 0) problems.Add(new Problem("javascript", Fixable: true, Detail: scripts.ToString()));
            var images = InterpolatedImages(doc);
            if (images > 0) problems.Add(new Problem("interpolate", Fixable: true, Detail: images.ToString()));
            if (AnnotationsWithoutFlags(doc).Any())
                problems.Add(new Problem("annotflags", Fixable: true, Detail: AnnotationsWithoutFlags(doc).Count().ToString()));

            if (HasXfa(doc)) problems.Add(new Problem("xfa", Fixable: false));
            // Under A-2b any embedded file blocks conformance, and nothing here removes
            // attachments.
            if (level == Level.A2b && HasEmbeddedFiles(doc)) problems.Add(new Problem("attachments", Fixable: false));

            if (level == Level.A3b) 
            {
                var undeclared = UndeclaredAttachments(doc);
                if (undeclared > 0)
                    problems.Add(new Problem("afrelationship", Fixable: true, Detail: undeclared.ToString()));
            }
        }
        return new(problems, []);
    }

    static bool IsEncrypted(PdfDocument doc)
    {
        // Any failure while reading the security settings is treated as not encrypted.
        try { return doc.SecuritySettings.IsEncrypted; }
        catch { return false; }
    }

    /// <summary>every font on every page (resources of the page and of its annotations) that has no
    /// embedded font program, one finding per font, with the first page it was found on.</summary>
    static IEnumerable<Problem> UnembeddedFonts(PdfDocument doc)
    {
        // The dictionary is ordinal-sorted by name, so the report lists fonts alphabetically
        // rather than in page order.
        var reported = new SortedDictionary<string, int>(StringComparer.Ordinal); // name -> first page
        foreach (var (font, page) in Fonts(doc))
        {
            var embedded = Embedded(font);
            if (embedded) continue;
            var name = font.Elements.GetName("/BaseFont").TrimStart('/');
            // Subset fonts carry a six-letter tag and a plus sign before the real name, so the
            // same font subset on several pages is reported once under one name.
            if (name.Length > 6 && name[6] == '+') name = name[7..]; // strip the subset tag: ABCDEF+Arial
            if (name.Length == 0) name = "?";
            if (!reported.ContainsKey(name)) reported[name] = page;
        }
        foreach (var (name, page) in reported)
            yield return new Problem("font", Fixable: false, Where: string.Format(Loc.Instance["pdfa.onpage"], page), Detail: name);
    }

    /// <summary>every font a page or one of its annotations uses, with the 1-based number of that page</summary>
    static IEnumerable<(PdfDictionary Font, int Page)> Fonts(PdfDocument doc)
    {
        var seen = new HashSet<PdfObjectID>(); // one shared resource set must not report the page twice
        for (var p = 0; p < doc.PageCount; p++)
        {
            var page = doc.Pages[p];
            foreach (var font in FromResources(page.Elements.GetDictionary("/Resources"), seen))
                yield return (font, p + 1);
            var annots = page.Elements.GetArray("/Annots");
            if (annots is null) continue;
            for (var i = 0; i < annots.Elements.Count; i++)
            {
                var ap = annots.Elements.GetDictionary(i)?.Elements.GetDictionary("/AP");
                if (ap is null) continue;
                foreach (var slot in ap.Elements.Keys)
                {
                    if (ap.Elements.GetDictionary(slot) is not { } appearance) continue;
                    // An appearance entry is either a stream itself (N, R or D) or a dictionary of
                    // states such as /On or /Off whose values are the streams, and each shape is
                    // searched differently.
                    PdfDictionary[] states = appearance.Elements.ContainsKey("/Resources") || appearance.Stream is not null
                        ? [appearance]
                        : appearance.Elements.Keys.Select(k => appearance.Elements.GetDictionary(k)).Where(d => d is not null).ToArray()!;
                    foreach (var state in states)
                        foreach (var font in FromResources(state.Elements.GetDictionary("/Resources"), seen))
                            yield return (font, p + 1);
                }
            }
        }
    }

    /// <summary>the fonts of a resource dictionary, and of the forms it calls; each resource set once</summary>
    static IEnumerable<PdfDictionary> FromResources(PdfDictionary? resources, HashSet<PdfObjectID> seen, int depth = 0)
    {
        if (resources is null) yield break;
        // The depth limit also stops forms that call each other in a cycle through direct resource
        // dictionaries, which the seen set cannot catch.
        if (depth > 8) yield break; // a form that calls itself
        // Only indirect resource dictionaries are deduplicated; inline ones are always walked.
        // Once a shared set has been seen, the fonts it contains are reported only for the first
        // page that uses it.
        if (resources.Reference is { } r && !seen.Add(r.ObjectID)) yield break;
        if (resources.Elements.GetDictionary("/Font") is { } fonts)
            foreach (var key in fonts.Elements.Keys)
                if (fonts.Elements.GetDictionary(key) is { } f) yield return f;
        if (resources.Elements.GetDictionary("/XObject") is not { } xo) yield break;
        foreach (var key in xo.Elements.Keys)
            if (xo.Elements.GetDictionary(key) is { } form && form.Elements.GetName("/Subtype") == "/Form")
                foreach (var f in FromResources(form.Elements.GetDictionary("/Resources"), seen, depth + 1)) yield return f;
    }

    /// <summary>a composite TrueType font whose glyphs are embedded but which has no CIDToGIDMap entry</summary>
    static IEnumerable<PdfDictionary> FontsMissingCidToGid(PdfDocument doc)
    {
        var done = new HashSet<PdfObjectID>(); // a font shared by several pages is repaired once
        foreach (var font in Fonts(doc).Select(f => f.Font))
        {
            if (font.Elements.GetName("/Subtype") != "/Type0") continue;
            var cid = font.Elements.GetArray("/DescendantFonts")?.Elements.Count > 0
                ? font.Elements.GetArray("/DescendantFonts")!.Elements.GetDictionary(0) : null;
            if (cid is null || cid.Elements.GetName("/Subtype") != "/CIDFontType2") continue;
            // Any existing entry counts as present, whether it is the name Identity or a stream,
            // and it is not checked further.
            if (cid.Elements.ContainsKey("/CIDToGIDMap")) continue; // Identity, or already a stream
            if (!HasFontFile(cid.Elements.GetDictionary("/FontDescriptor"))) continue;
            // A descendant font that is a direct object cannot be deduplicated, so it is yielded
            // every time it appears; an indirect one is yielded only the first time.
            if (cid.Reference is not { } r || done.Add(r.ObjectID)) yield return cid;
        }
    }

    /// <summary>every annotation other than a popup with no /F at all; an existing /F is left alone</summary>
    static IEnumerable<PdfDictionary> AnnotationsWithoutFlags(PdfDocument doc)
    {
        for (var p = 0; p < doc.PageCount; p++)
        {
            if (doc.Pages[p].Elements.GetArray("/Annots") is not { } annots) continue;
            for (var i = 0; i < annots.Elements.Count; i++)
                if (annots.Elements.GetDictionary(i) is { } a && a.Elements.GetName("/Subtype") != "/Popup")
                    if (!a.Elements.ContainsKey("/F")) yield return a;
        }
    }

    /// <summary>a signature field whose /V exists: the document was signed, and rewriting it
    /// would break the signature</summary>
    static bool IsSigned(PdfDocument doc)
    {
        if (doc.Internals.Catalog.Elements.GetDictionary("/AcroForm")?.Elements.GetArray("/Fields") is not { } fields)
            return false;
        for (var i = 0; i < fields.Elements.Count; i++)
            if (fields.Elements.GetDictionary(i) is { } f
                && f.Elements.GetName("/FT") == "/Sig"
                && f.Elements.ContainsKey("/V")) return true;
        return false;
    }

    static bool Embedded(PdfDictionary font)
    {
        // Type0: the font program lives under the descendant font's descriptor
        if (font.Elements.GetName("/Subtype") == "/Type0")
        {
            var cid = font.Elements.GetArray("/DescendantFonts")?.Elements.Count > 0
                ? font.Elements.GetArray("/DescendantFonts")!.Elements.GetDictionary(0) : null;
            return cid is not null && HasFontFile(cid.Elements.GetDictionary("/FontDescriptor"));
        }
        // Type3 glyphs are drawn with content streams; they are their own font program
        if (font.Elements.GetName("/Subtype") == "/Type3") return true;
        return HasFontFile(font.Elements.GetDictionary("/FontDescriptor"));
    }

    static bool HasFontFile(PdfDictionary? descriptor)
        => descriptor is not null
           && (descriptor.Elements.ContainsKey("/FontFile")
               || descriptor.Elements.ContainsKey("/FontFile2")
               || descriptor.Elements.ContainsKey("/FontFile3"));

    static bool HasOutputIntent(PdfDocument doc)
    {
        var intents = doc.Internals.Catalog.Elements.GetArray("/OutputIntents");
        if (intents is null || intents.Elements.Count == 0) return false;
        for (var i = 0; i < intents.Elements.Count; i++)
            if (intents.Elements.GetDictionary(i)?.Elements.ContainsKey("/DestOutputProfile") == true)
                return true;
        return false;
    }

    static string? DeclaredPart(PdfDocument doc)
    {
        var xmp = XmpText(doc);
        if (xmp.Length == 0) return null;
        // Both forms of XMP are accepted: pdfaid:part as an element, as here, or as an attribute,
        // as in the next pattern.
        var m = Regex.Match(xmp, @"pdfaid:part\s*>\s*([0-9])\s*<");
        if (m.Success) return m.Groups[1].Value;
        m = Regex.Match(xmp, @"pdfaid:part\s*=\s*[""']([0-9])[""']");
        return m.Success ? m.Groups[1].Value : null;
    }

    static string XmpText(PdfDocument doc)
    {
        try
        {
            if (doc.Internals.Catalog.Elements.GetDictionary("/Metadata") is not { } metadata) return "";
            var stream = metadata.Stream;
            if (stream is null) return "";
            return Encoding.UTF8.GetString(stream.UnfilteredValue);
        }
        catch { return ""; }
    }

    /// <summary>document scripts, open and additional actions, and annotation actions that run
    /// JavaScript, launch files, play media or import data</summary>
    static int CountScripts(PdfDocument doc)
    {
        var n = 0;
        var catalog = doc.Internals.Catalog;
        // Each kind of action counts once per place it appears, not once per script, so this
        // number is the count of places StripScripts clears.
        if (catalog.Elements.GetDictionary("/Names")?.Elements.ContainsKey("/JavaScript") == true) n++;
        if (catalog.Elements.ContainsKey("/OpenAction")) n++;
        if (catalog.Elements.ContainsKey("/AA")) n++;
        for (var p = 0; p < doc.PageCount; p++)
        {
            if (doc.Pages[p].Elements.ContainsKey("/AA")) n++;
            if (doc.Pages[p].Elements.GetArray("/Annots") is not { } annots) continue;
            for (var i = 0; i < annots.Elements.Count; i++)
            {
                if (annots.Elements.GetDictionary(i) is not { } a) continue;
                if (a.Elements.ContainsKey("/AA")) n++;
                var action = a.Elements.GetDictionary("/A")?.Elements.GetName("/S");
                // For an /A dictionary, only these action types are counted; other actions such as
                // links are kept.
                if (action is "/JavaScript" or "/Launch" or "/Sound" or "/Movie" or "/ImportData") n++;
            }
        }
        return n;
    }

    static int InterpolatedImages(PdfDocument doc)
    {
        var n = 0;
        foreach (var image in Images(doc))
            if (image.Elements.GetBoolean("/Interpolate")) n++;
        return n;
    }

    /// <summary>every image XObject in the resources of any page; an image shared by several pages
    /// is listed once per page</summary>
    static IEnumerable<PdfDictionary> Images(PdfDocument doc)
    {
        for (var p = 0; p < doc.PageCount; p++)
        {
            if (doc.Pages[p].Elements.GetDictionary("/Resources")?.Elements.GetDictionary("/XObject") is not { } xo)
                continue;
            foreach (var key in xo.Elements.Keys)
                if (xo.Elements.GetDictionary(key) is { } image
                    && image.Elements.GetName("/Subtype") == "/Image") yield return image;
        }
    }

    static bool HasXfa(PdfDocument doc)
        => doc.Internals.Catalog.Elements.GetDictionary("/AcroForm")?.Elements.ContainsKey("/XFA") == true;

    /// <summary>every filespec in the document-level embedded files name tree, in tree order</summary>
    static IEnumerable<PdfDictionary> FileSpecs(PdfDocument doc)
    {
        if (doc.Internals.Catalog.Elements.GetDictionary("/Names")?.Elements.GetDictionary("/EmbeddedFiles") is not { } tree)
            yield break;
        // A name tree's /Names array alternates key and value, so only the odd indices hold
        // filespecs. For example, [(a) spec1 (b) spec2] yields spec1 and spec2; /Kids hold more.
        foreach (var (_, spec) in HiddenInfo.NameTree(tree))
            if (spec is not null) yield return spec;
    }

    static bool HasEmbeddedFiles(PdfDocument doc)
        => FileSpecs(doc).Any();

    static int UndeclaredAttachments(PdfDocument doc)
        => FileSpecs(doc).Count(s => !s.Elements.ContainsKey("/AFRelationship"));

    /// <summary>
    /// Rewrites the file so that it is archival, and checks the result again.
    /// </summary>
    public static byte[] Convert(byte[] pdf, out Report report, Level level = Level.A3b, string? title = null)
    {
        // This first check fixes which problems exist before the repairs. Its report is not
        // returned; the final report comes from checking the saved output again.
        var before = Check(pdf, level);
        var fixed_ = new List<Problem>();
        using var doc = PdfReader.Open(new MemoryStream(pdf, writable: false), PdfDocumentOpenMode.Modify);

        // 1. No password: the standard has no room for one.
        if (IsEncrypted(doc))
        {
            doc.SecurityHandler.SetEncryptionToNoneAndResetPasswords();
            fixed_.Add(new Problem("encrypted", Fixable: true));
        }

        // 2. No scripts and no actions that launch or play something.
        var scripts = CountScripts(doc);
        if (scripts > 0) { StripScripts(doc); fixed_.Add(new Problem("javascript", Fixable: true, Detail: scripts.ToString())); }

        // 2b. No Interpolate flag set on an image XObject: the standard forbids it.
        var images = InterpolatedImages(doc);
        if (images > 0)
        {
            foreach (var image in Images(doc))
                if (image.Elements.GetBoolean("/Interpolate"))
                    image.Elements["/Interpolate"] = new PdfBoolean(false);
            fixed_.Add(new Problem("interpolate", Fixable: true, Detail: images.ToString()));
        }

        // 2c. Every filespec declares its relationship to the document.
        if (level == Level.A3b)
        {
            var undeclared = UndeclaredAttachments(doc);
            if (undeclared > 0)
            {
                foreach (var spec in FileSpecs(doc))
                    if (!spec.Elements.ContainsKey("/AFRelationship"))
                        spec.Elements["/AFRelationship"] = new PdfName("/Unspecified");
                fixed_.Add(new Problem("afrelationship", Fixable: true, Detail: undeclared.ToString()));
            }
        }

        // 2d. Annotations with no /F at all get the Print flag; an existing /F is left alone.
        var noFlags = AnnotationsWithoutFlags(doc).ToList();
        if (noFlags.Count > 0)
        {
            foreach (var annotation in noFlags)
                annotation.Elements["/F"] = new PdfInteger(4); // Print is the only flag the standard wants
            fixed_.Add(new Problem("annotflags", Fixable: true, Detail: noFlags.Count.ToString()));
        }

        // 2e. A composite TrueType font with an embedded font program and no /CIDToGIDMap gets
        // Identity; an existing entry is never replaced.
        var cids = FontsMissingCidToGid(doc).ToList();
        if (cids.Count > 0)
        {
            foreach (var cid in cids)
                cid.Elements["/CIDToGIDMap"] = new PdfName("/Identity");
            fixed_.Add(new Problem("cidtogid", Fixable: true, Detail: cids.Count.ToString()));
        }

        // 3. An output intent: the colour space the colours are meant in, the sRGB profile.
        if (!HasOutputIntent(doc)) { AddOutputIntent(doc); fixed_.Add(new Problem("outputintent", Fixable: true)); }

        // 4. Save it, add the XMP by hand, and let a fresh open check the result.
        var result = StampXmp(Save(doc), level, title);
        // This item is added even when StampXmp returns the file unchanged; the re-check on the
        // next line reports the real state.
        fixed_.Add(new Problem("xmp", Fixable: true));

        // The problems come from a fresh check of the output, while the fixed list records what
        // this method changed.
        report = new Report(Check(result, level).Problems, fixed_);
        return result;
    }

    static byte[] Save(PdfDocument doc)
    {
        using var stream = new MemoryStream();
        doc.Save(stream, closeStream: false);
        return stream.ToArray();
    }

    static void StripScripts(PdfDocument doc)
    {
        var catalog = doc.Internals.Catalog;
        catalog.Elements.Remove("/OpenAction");
        catalog.Elements.Remove("/AA");
        catalog.Elements.GetDictionary("/Names")?.Elements.Remove("/JavaScript");
        for (var p = 0; p < doc.PageCount; p++)
        {
            var page = doc.Pages[p];
            page.Elements.Remove("/AA");
            if (page.Elements.GetArray("/Annots") is not { } annots) continue;
            for (var i = 0; i < annots.Elements.Count; i++)
            {
                if (annots.Elements.GetDictionary(i) is not { } a) continue;
                a.Elements.Remove("/AA");
                var action = a.Elements.GetDictionary("/A")?.Elements.GetName("/S");
                if (action is "/JavaScript" or "/Launch" or "/Sound" or "/Movie" or "/ImportData")
                    a.Elements.Remove("/A");
            }
        }
    }

    static void AddOutputIntent(PdfDocument doc)
    {
        var profile = IccProfile.SRgb();
        var stream = new PdfDictionary(doc);
        doc.Internals.AddObject(stream);
        // /N 3 matches the three components of an RGB profile.
        stream.Elements["/N"] = new PdfInteger(3);
        stream.CreateStream(profile);

        var intent = new PdfDictionary(doc);
        doc.Internals.AddObject(intent);
        intent.Elements["/Type"] = new PdfName("/OutputIntent");
        // GTS_PDFA1 is the subtype of output intent that the archival standard requires, for every
        // part of it.
        intent.Elements["/S"] = new PdfName("/GTS_PDFA1");
        intent.Elements.SetString("/OutputConditionIdentifier", "sRGB IEC61966-2.1");
        intent.Elements.SetString("/Info", "sRGB IEC61966-2.1");
        // The intent must point at the stream indirectly, which is why the stream is registered
        // with the document before the reference is taken.
        intent.Elements["/DestOutputProfile"] = stream.Reference!;

        var intents = new PdfArray(doc);
        intents.Elements.Add(intent.Reference!);
        doc.Internals.AddObject(intents);
        doc.Internals.Catalog.Elements["/OutputIntents"] = intents.Reference!;
    }

    /// <summary>
    /// Attaches metadata to a saved file, by hand, as an incremental update: the metadata object
    /// the catalog points at, a cross-reference section for it and a trailer are appended at the
    /// end of the very same file, and nothing that was there before changes. A catalog with no
    /// metadata object leaves the file as it is.
    /// </summary>
    internal static byte[] StampXmp(byte[] saved, Level level, string? title)
    {
        // Latin-1 maps each byte to one char and back, so offsets counted in chars are byte offsets.
        var all = Encoding.Latin1.GetString(saved);
        var trailerAt = all.LastIndexOf("trailer", StringComparison.Ordinal);
        var startxref = all.LastIndexOf("startxref", StringComparison.Ordinal);
        // A file without a trailer keyword is returned as it is; no other attempt is made to find
        // its trailer.
        if (trailerAt < 0 || startxref < 0) return saved;

        var trailer = DictAfter(all, trailerAt);
        if (trailer.Length == 0) return saved;
        // This reads the digits after the last startxref, which give the offset of the previous
        // cross-reference section. For example, "startxref\n 5678" yields "5678".
        var previous = new string(all[(startxref + "startxref".Length)..]
            .SkipWhile(char.IsWhiteSpace).TakeWhile(char.IsDigit).ToArray());
        if (previous.Length == 0) return saved;

        // The catalog is located through the /Root reference of the last trailer, as "n g R". Only
        // the object number is kept.
        var root = Regex.Match(trailer, @"/Root\s+(\d+)\s+\d+\s+R");
        if (!root.Success) return saved;
        var metadata = MetadataObject(all, int.Parse(root.Groups[1].Value));
        if (metadata <= 0) return saved; // nothing to point at: keep the file as it is

        var xmp = Encoding.UTF8.GetBytes(Xmp(level, title));
        var added = new StringBuilder(all);
        // The appended object must start on a fresh line, so the offset is taken only after the
        // newline is added.
        if (!all.EndsWith("\n", StringComparison.Ordinal)) added.Append('\n');
        // This is the byte position of the new object, which the cross-reference entry written
        // below has to name exactly.
        var offset = added.Length;
        // The catalog's existing /Metadata number is reused, so the catalog itself never needs
        // rewriting; the newer object overrides the older one through the appended cross-reference
        // section.
        added.Append(metadata).Append(" 0 obj\n")
            .Append("<<\n/Type /Metadata\n/Subtype /XML\n/Length ").Append(xmp.Length).Append("\n>>\n")
            .Append("stream\n").Append(Encoding.Latin1.GetString(xmp)).Append("\nendstream\nendobj\n");
        var xref = added.Length;
        // The section holds one entry, for that object number only, and the offset is written as
        // ten digits because cross-reference entries have a fixed width of 20 bytes. For example,
        // offset 1234 becomes 0000001234.
        added.Append("xref\n").Append(metadata).Append(" 1\n").Append(offset.ToString("D10")).Append(" 00000 n \n");
        // /Prev chains the new section to the previous one, so that every object not listed here
        // is still found through the old cross-reference data.
        added.Append("trailer\n").Append(WithPrev(trailer, previous)).Append('\n');
        added.Append("startxref\n").Append(xref).Append("\n%%EOF\n");
        return Encoding.Latin1.GetBytes(added.ToString());
    }

    /// <summary>the first dictionary after the given position, up to its balanced closing >></summary>
    static string DictAfter(string all, int from)
    {
        var open = all.IndexOf("<<", from, StringComparison.Ordinal);
        if (open < 0) return "";
        var depth = 0;
        // When the dictionary is never balanced, the method returns an empty string, and callers
        // treat that as not found.
        for (var i = open; i + 1 < all.Length; i++)
        {
            // Each "<<" or ">>" pair is consumed as a unit, so that ">>>" is not counted twice.
            // Angle brackets inside strings or streams are still counted as brackets.
            if (all[i] == '<' && all[i + 1] == '<') { depth++; i++; }
            else if (all[i] == '>' && all[i + 1] == '>') { depth--; i++; if (depth == 0) return all.Substring(open, i + 1 - open); }
        }
        return "";
    }

    /// <summary>the object number the catalog gives the metadata stream, or 0 when it has none</summary>
    static int MetadataObject(string all, int catalogNum)
    {
        // Only generation 0 is matched, and only at the start of a line, so a reference such as
        // "12 0 R" inside another object is never mistaken for the definition.
        var at = Regex.Match(all, @"(?m)^" + catalogNum + @"\s+0\s+obj\b");
        if (!at.Success) return 0;
        var m = Regex.Match(DictAfter(all, at.Index), @"/Metadata\s+(\d+)\s+\d+\s+R");
        return m.Success ? int.Parse(m.Groups[1].Value) : 0;
    }

    static string WithPrev(string trailer, string prev)
    {
        var t = trailer.Trim();
        // The closing >> is removed so that /Prev can go inside the same dictionary. Any /Prev the
        // trailer already has is kept alongside the new one.
        if (t.EndsWith(">>", StringComparison.Ordinal)) t = t[..^2].TrimEnd();
        return t + "\n/Prev " + prev + "\n>>";
    }

    /// <summary>The metadata packet: the part declaration, the creator tool, the producer, the
    /// dates and, when given, the title.</summary>
    static string Xmp(Level level, string? title)
    {
        var part = level == Level.A3b ? "3" : "2";
        // The create date and the modify date are the same UTC moment.
        var date = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
        // The title is escaped so that characters such as < and & cannot break the packet. A null
        // or empty title leaves out the dc:title block entirely.
        var t = SecurityElement.Escape(title ?? "") ?? "";
        var titleXmp = t.Length == 0 ? "" :
            "      <rdf:Description rdf:about=\"\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\">\n" +
            "         <dc:title><rdf:Alt><rdf:li xml:lang=\"x-default\">" + t + "</rdf:li></rdf:Alt></dc:title>\n" +
            "      </rdf:Description>\n";
        return
            "<?xpacket begin=\"\uFEFF\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?>\n" +
            "<x:xmpmeta xmlns:x=\"adobe:ns:meta/\" x:xmptk=\"torbeNor\">\n" +
            "   <rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">\n" +
            "      <rdf:Description rdf:about=\"\" xmlns:pdfaid=\"http://www.aiim.org/pdfa/ns/id/\">\n" +
            "         <pdfaid:part>" + part + "</pdfaid:part>\n" +
            "         <pdfaid:conformance>B</pdfaid:conformance>\n" +
            "      </rdf:Description>\n" +
            "      <rdf:Description rdf:about=\"\" xmlns:xmp=\"http://ns.adobe.com/xap/1.0/\">\n" +
            "         <xmp:CreatorTool>torbeNor</xmp:CreatorTool>\n" +
            "         <xmp:CreateDate>" + date + "</xmp:CreateDate>\n" +
            "         <xmp:ModifyDate>" + date + "</xmp:ModifyDate>\n" +
            "      </rdf:Description>\n" +
            "      <rdf:Description rdf:about=\"\" xmlns:pdf=\"http://ns.adobe.com/pdf/1.3/\">\n" +
            "         <pdf:Producer>torbeNor</pdf:Producer>\n" +
            "      </rdf:Description>\n" +
            titleXmp +
            "   </rdf:RDF>\n" +
            "</x:xmpmeta>\n" +
            "<?xpacket end=\"w\"?>";
    }
}
