using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Linq;
using Sdm.Shared;
using SlideDeckManager.Platform;

namespace SlideDeckManager.Models
{
    public sealed class AppConfig
    {
        public string EventName { get; set; } = "";
        public string LibraryFolder { get; set; } = DefaultLibrary();
        public string OperatorName { get; set; } = "";
        public string AccountName { get; set; } = "deckshare";
        public int LargeFileMb { get; set; } = 500;
        /// <summary>
        /// Width, in pixels, that PDFs are rendered at before being sent to a room.
        /// </summary>
        public int PdfSlideWidth { get; set; } = 3840;
        /// <summary>On by default.</summary>
        public bool CheckForUpdates { get; set; } = true;
        /// <summary>Where to look for new versions.</summary>
        public string? UpdateUrl { get; set; }
        public DateTime? LastUpdateCheck { get; set; }
        public List<RoomConfig> Rooms { get; set; } = new();

        // Operator PIN. Stored hashed (salted SHA-256) so it's not sitting in the
        // config file in plain text.
        public string? PinHash { get; set; }
        public string? PinSalt { get; set; }

        // Appearance: picture or plain colour behind the slides, and a desktop background.
        public string? BackdropImage { get; set; }
        public string? BackdropColour { get; set; }
        /// <summary>
        /// An unset or unparsable colour falls back to black, "000000".
        /// </summary>
        public string BackdropColourHex => PptxWriterHex(BackdropColour) ?? "000000";
        static string? PptxWriterHex(string? c) => Services.PptxWriter.NormaliseHex(c);
        public string? DesktopImage { get; set; }
        public string? BackdropIfPresent
            => BackdropImage != null && File.Exists(BackdropImage) ? BackdropImage : null;
        public string? DesktopIfPresent
            => DesktopImage != null && File.Exists(DesktopImage) ? DesktopImage : null;
        /// <summary>Stamp for the Room Client to tell a backdrop change from a re-send (same name, new pixels).</summary>
        public string BackdropStamp
        {
            get
            {
                var p = BackdropIfPresent;
                // With no backdrop file, a black or unset colour stamps as "none" and any other
                // colour as "colour-RRGGBB". With a file present, its name and last write time are
                // used, so new pixels under the same name give a new stamp.
                if (p == null) return BackdropColourHex == "000000" ? "none" : "colour-" + BackdropColourHex;
                return Path.GetFileName(p) + "@" + File.GetLastWriteTimeUtc(p).Ticks;
            }
        }

        public bool TutorialDone { get; set; }

        /// <summary>
        /// An empty hash means no PIN, and CheckPin then accepts anything, including null.
        /// </summary>
        public bool HasPin => !string.IsNullOrEmpty(PinHash);
        public void SetPin(string? pin)
        {
            // A null or empty PIN clears both hash and salt, removing the PIN. Any other PIN gets
            // a fresh random 16-byte salt, so the same PIN hashes differently each time it is set.
            if (string.IsNullOrEmpty(pin)) { PinHash = PinSalt = null; return; }
            PinSalt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
            PinHash = Hash(pin, PinSalt);
        }
        /// <summary>
        /// Missing values are compared as empty strings, so a hash with no salt still checks
        /// consistently and never throws.
        /// </summary>
        public bool CheckPin(string? pin)
            => !HasPin || (Hash(pin ?? "", PinSalt ?? "") == PinHash);
        /// <summary>
        /// The hash input is salt + ":" + pin in UTF-8, stored as Base64. Changing this format
        /// makes every stored PIN fail to match.
        /// </summary>
        static string Hash(string pin, string salt)
            => Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(salt + ":" + pin)));

        /// <summary>
        /// Deep copy through a JSON round trip. Only members the serializer writes survive, and
        /// computed getters are not copied back.
        /// </summary>
        public AppConfig Clone() => JsonSerializer.Deserialize<AppConfig>(JsonSerializer.Serialize(this))!;

        // File locations live on IPlatform rather than being referenced directly here,
        // so the same codebase can target macOS too.
        public static string AppDataFolder => IPlatform.Current.AppDataFolder;
        public static string ConfigPath => Path.Combine(AppDataFolder, "config.json");

        // Documents, resolved separately on each OS — ~/Documents elsewhere.
        public static string DefaultLibrary() => Path.Combine(
            OperatingSystem.IsWindows()
                ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents"),
            "Slide Deck Manager Library");

        public static AppConfig Load() => JsonFile.Load<AppConfig>(ConfigPath);
        public void Save() => JsonFile.Save(ConfigPath, this);

        /// <summary>
        /// A null id gives null, and an id not in the list also gives null.
        /// </summary>
        public RoomConfig? Room(string? id) => id == null ? null : Rooms.FirstOrDefault(r => r.Id == id);
    }
}
