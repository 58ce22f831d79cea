/*
 * Saves one draft of an SVG document model to a fixed JSON file under the user's local application
 * data folder, and rebuilds a model from that file. SaveDraft copies the document into a private
 * DTO, storing the element and guide lists as nested JSON strings, then writes the whole DTO.
 * LoadDraft reverses this. Each save overwrites the last draft, and a read or parse failure during
 * loading yields null instead of an exception.
 */
using System.IO;
using System.Text.Json;
using CylaLio.Svg.Models;

namespace CylaLio.Svg.Services
{
    public static class AutoSaveService
    {
        private static readonly string Dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CylaLio-SVG", "drafts");

        public static void SaveDraft(SvgDocumentModel doc)
        {
            // CreateDirectory does nothing when the folder already exists, so calling it on every
            // save ensures the write below has a folder.
            Directory.CreateDirectory(Dir);
            var path = Path.Combine(Dir, "autosave.json");
            var data = new DraftDto
            {
                Width = doc.Width,
                Height = doc.Height,
                TransparentBackground = doc.TransparentBackground,
                BackgroundColor = doc.BackgroundColor,
                ElementsJson = JsonSerializer.Serialize(doc.Elements),
                Defs = doc.DefsXml,
                GuidesJson = JsonSerializer.Serialize(doc.Guides),
                ShowRulers = doc.ShowRulers
            };
            // Replaces any earlier draft. Write exceptions reach the caller here, unlike
            // LoadDraft, which swallows them.
            File.WriteAllText(path, JsonSerializer.Serialize(data));
        }

        public static SvgDocumentModel? LoadDraft()
        {
            var path = Path.Combine(Dir, "autosave.json");
            // With no file there is no draft, so null is returned without reading anything.
            if (!File.Exists(path)) return null;
            try
            {
                var dto = JsonSerializer.Deserialize<DraftDto>(File.ReadAllText(path));
                if (dto == null) return null;
                // Null fields fall back to defaults (white background, empty defs and guides). A
                // null ElementsJson makes Deserialize throw, so the catch turns the whole load
                // into null.
                return new SvgDocumentModel
                {
                    Width = dto.Width,
                    Height = dto.Height,
                    TransparentBackground = dto.TransparentBackground,
                    BackgroundColor = dto.BackgroundColor ?? "#FFFFFF",
                    Elements = JsonSerializer.Deserialize<List<SvgElementModel>>(dto.ElementsJson) ?? new(),
                    DefsXml = dto.Defs ?? new(),
                    Guides = !string.IsNullOrWhiteSpace(dto.GuidesJson)
                        ? JsonSerializer.Deserialize<List<GuideLineModel>>(dto.GuidesJson) ?? new()
                        : new(),
                    ShowRulers = dto.ShowRulers
                };
            }
            catch { return null; }
        }

        /// <summary>
        /// Properties missing from the JSON keep these initialisers, e.g. ShowRulers stays true.
        /// </summary>
        private sealed class DraftDto
        {
            public double Width { get; set; }
            public double Height { get; set; }
            public bool TransparentBackground { get; set; }
            public string BackgroundColor { get; set; } = "#FFFFFF";
            public string ElementsJson { get; set; } = "[]";
            public Dictionary<string, string>? Defs { get; set; }
            public string GuidesJson { get; set; } = "[]";
            public bool ShowRulers { get; set; } = true;
        }
    }
}
