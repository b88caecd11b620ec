/*
 * Holds the map viewer's saved preferences as plain settable properties with defaults. A fresh
 * instance describes a 1200 by 750 window, empty lord and alliance searches and a full set of
 * marker colours. The class has no logic of its own: whatever reads or writes it decides how the
 * values are stored and applied.
 */
namespace Botfather
{
    public class MapViewerSettings
    {
        public int WindowState { get; set; } = -1;
        public int X { get; set; } = -1;
        public int Y { get; set; } = -1;
        public int Width { get; set; } = 1200;
        public int Height { get; set; } = 750;
        public int StateIndex { get; set; } = 1;
        public int FilterIndex { get; set; }
        public int LevelIndex { get; set; }
        public bool IsCrappy { get; set; } = false;
        public string LordSearch { get; set; } = "";
        public string AllianceSearch { get; set; } = "";


        /// <summary>
        /// Marker colours are kept as strings in #rrggbb hex form, one per kind of map marker.
        /// Nothing here checks the format, so any string assigned is kept as it is.
        /// </summary>
        public string ColorMyCity { get; set; } = "#ebf310";
        public string ColorEnemy { get; set; } = "#ff0000";
        public string ColorFriendly { get; set; } = "#00ffff";
        public string ColorNeutral { get; set; } = "#33c9ff";
        public string ColorUnaligned { get; set; } = "#ffb300";
        public string ColorNPC10 { get; set; } = "#0b5200";
        public string ColorNPC5 { get; set; } = "#00ac26";
        public string ColorNPCOther { get; set; } = "#21ff00";
        public string ColorFlat10 { get; set; } = "#ff51f5";
        public string ColorFlat5 { get; set; } = "#ff8cd5";
        public string ColorFlatOther { get; set; } = "#ff00ad";
        public string ColorDefault { get; set; } = "#ffffff";
    }
}
