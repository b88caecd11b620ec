using System.Collections.Generic;
using System.Text.Json;
using System.Windows.Forms;
using MibeFen.Services;

namespace MibeFen.UI
{
    /// <summary>
    /// Columns missing from ColumnVisibility have no stored choice, and the dictionary starts
    /// empty.
    /// </summary>
    public class ViewerSettings
    {
        public Dictionary<string, bool> ColumnVisibility { get; set; } = new Dictionary<string, bool>();

        public int X { get; set; } = -1;
        public int Y { get; set; } = -1;
        public int Width { get; set; } = 1200;
        public int Height { get; set; } = 700;
    }
}
