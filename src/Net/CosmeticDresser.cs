/*
 * Static lookup tables for cosmetic appearance map string keys to Outfit entries, each built from
 * a prefixed id, three palette colors and a description, and to Face entries, each a prefixed id
 * and one color. A string-keyed Texture2D dictionary sits alongside them as static state shared by
 * the whole partial class. Static initializers in one file run in textual order, so the palette
 * colors must stay declared above the tables that read them, or those tables would see default
 * colors.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AlienGame.Net
{
    public static partial class CosmeticDresser
    {
        /// <summary>
        /// Static, so its entries last for the app domain and are shared by every caller of the
        /// class.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
        // ---- Palette ----
        private static readonly Color Red    = new Color(0.62f, 0.10f, 0.11f);
        /// <summary>
        /// The three-argument Color constructor takes RGB in 0..1 and sets alpha to 1, so each
        /// palette color is opaque.
        /// </summary>
        private static readonly Color Navy   = new Color(0.12f, 0.16f, 0.32f);
        private static readonly Color Pink   = new Color(0.96f, 0.70f, 0.78f);
        private static readonly Color Cream  = new Color(0.96f, 0.95f, 0.88f);
        private static readonly Color Black  = Color.black;
        private static readonly Color White  = Color.white;
        /// <summary>
        /// Shared by admin_alpha, swat and victory_lap as their second color.
        /// </summary>
        private static readonly Color Gold   = new Color(0.78f, 0.62f, 0.20f);
        private static readonly Color Silver = new Color(0.72f, 0.74f, 0.76f);
        private static readonly Color Steel  = new Color(0.52f, 0.55f, 0.58f);
        /// <summary>
        /// Only the demolitions outfit uses this color.
        /// </summary>
        private static readonly Color Leather = new Color(0.40f, 0.24f, 0.12f);
        /// <summary>
        /// A const is fixed at compile time, so initializer order does not affect it; "COS_" plus
        /// "knight" gives "COS_knight".
        /// </summary>
        private const string Tag = "COS_";
        /// <summary>
        /// Readonly fixes only the reference, so entries can still be added or replaced. Ids need
        /// not mirror keys: "goth_sweater" yields "COS_goth". Keys use the default ordinal,
        /// case-sensitive comparer.
        /// </summary>
        public static readonly Dictionary<string, Outfit> Outfits = new Dictionary<string, Outfit>
        {
            ["default"]        = new Outfit(Tag + "default",    Red,    Navy,   Black, "Classic inspector, red cloak"),
            ["nurse"]          = new Outfit(Tag + "nurse",      Cream,  White,  Black, "White scrubs, cap with red cross"),
            ["robe"]           = new Outfit(Tag + "robe",       Cream,  Silver, Black, "Long trimmed robe"),
            ["goth_sweater"]   = new Outfit(Tag + "goth",       Black,  Black,  White, "Heavy metal band sweater, all black"),
            ["ghost_survey"]   = new Outfit(Tag + "ghost",      White,  White,  White, "Translucent ivory jumpsuit"),
            ["winter_scarf"]   = new Outfit(Tag + "winter",     Navy,   Silver, White, "Wool coat with striped scarf"),
            ["soccer_blue"]    = new Outfit(Tag + "soccer_blue",Navy,   White,  Black, "Number 7 soccer jersey"),
            ["soccer_red"]     = new Outfit(Tag + "soccer_red", Red,    White,  Black, "Number 10 soccer jersey"),
            ["vacation_hawaii"]= new Outfit(Tag + "hawaii",     new Color(0.4f,0.8f,0.9f), Pink, Black, "Loud Hawaiian shirt"),
            ["vacation_ski"]   = new Outfit(Tag + "ski",        new Color(0.2f,0.6f,0.9f), Cream, Black, "Powder-blue ski suit"),
            ["vacation_beach"] = new Outfit(Tag + "beach",      new Color(0.9f,0.8f,0.4f), White, Black, "Tank top and board shorts"),
            ["admin_alpha"]    = new Outfit(Tag + "admin",      Red,    Gold,   Black, "Top-side cloak, red and gold"),
            ["knight"]         = new Outfit(Tag + "knight",     Steel,  Silver, Black, "Heavy plate armor, sword-ready"),
            ["london_police"]  = new Outfit(Tag + "london",     Navy,   White,  Black, "British bobby uniform with helmet crest"),
            ["swat"]           = new Outfit(Tag + "swat",       new Color(0.1f,0.12f,0.14f), Gold, White, "Tactical kit with night-vision strap"),
            ["demolitions"]    = new Outfit(Tag + "demo",       Leather, Silver, Black, "Bomb disposal team gear"),
            ["victory_lap"]    = new Outfit(Tag + "victory",    Red,    Gold,   Black, "Hero spin jacket, gold trim"),
            ["summer"]         = new Outfit(Tag + "summer",     Pink,   Cream,  Black, "Bright shorts and open shirt")
        };

        /// <summary>
        /// Face colors are Unity built-ins rather than the palette, and several faces share one:
        /// yellow for spooked, laughing and victory.
        /// </summary>
        public static readonly Dictionary<string, Face> Faces = new Dictionary<string, Face>
        {
            ["default"]   = new Face(Tag + "face_default",   Color.white),
            ["spooked"]   = new Face(Tag + "face_spooked",   Color.yellow),
            ["determined"]= new Face(Tag + "face_determined",Color.white),
            ["angry"]     = new Face(Tag + "face_angry",     Color.red),
            ["scared"]    = new Face(Tag + "face_scared",    Color.magenta),
            ["laughing"]  = new Face(Tag + "face_laughing",  Color.yellow),
            ["crying"]    = new Face(Tag + "face_crying",    Color.cyan),
            ["victory"]   = new Face(Tag + "face_victory",   Color.yellow),
            ["teary"]     = new Face(Tag + "face_teary",     Color.cyan),
            ["shocked"]   = new Face(Tag + "face_shocked",   Color.red)
        };
    }
}
