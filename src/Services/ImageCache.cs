/*
 * Supplies player avatar images without blocking the caller. GetAvatar reduces the face URL to a
 * file name, filters out names that should not show as avatars, then looks in an in-memory cache
 * and then in a disk folder. On a miss it starts one background download per file and returns the
 * placeholder right away. When the download succeeds, the image is saved to disk and memory and
 * the caller's callback fires so it can redraw. All callers share the two concurrent dictionaries,
 * the HttpClient and the lazily built placeholder.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using MibeFen.Models;

namespace MibeFen.Services
{
    public static class ImageCache
    {
        /// <summary>
        /// Computed on each access from AppPaths.Data.
        /// </summary>
        public static string CacheDirectory => Path.Combine(AppPaths.Data, "AvatarCache");
        
        private static readonly ConcurrentDictionary<string, Image> _memoryCache = new ConcurrentDictionary<string, Image>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Marks files whose download is in flight so repeated calls do not start duplicate
        /// requests; the entry is removed when the download ends, whether it succeeded or failed,
        /// so a failed file is tried again on a later call.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> _downloading = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One client serves all downloads; a request taking over 10 seconds fails and lands in the
        /// catch below.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        private static Image? _placeholder;

        public static Image GetAvatar(string server, string faceUrl, Action onDownloaded)
        {
            if (string.IsNullOrWhiteSpace(faceUrl) || string.IsNullOrWhiteSpace(server)) return GetPlaceholder();

            // Only the last path segment is used, e.g. a face URL ending in "/face12.png" gives
            // "face12.png".
            string fileName = Path.GetFileName(faceUrl);
            if (string.IsNullOrWhiteSpace(fileName)) return GetPlaceholder();

            // Immediate intercept: Block NEAT.png logos from rendering as players
            if (fileName.Equals("NEAT.png", StringComparison.OrdinalIgnoreCase))
                return GetPlaceholder();

            // Evony Redirect Rule: Face avatars change from PNG to JPG
            if (fileName.StartsWith("face", StringComparison.OrdinalIgnoreCase) && fileName.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            {
                // For example "face12.png" becomes "face12.jpg" and so passes the .png check
                // below, while any other .png name gets the placeholder.
                fileName = Path.ChangeExtension(fileName, ".jpg");
            }

            // This stops other alliance logos from rendering as player avatar icons.
            if (fileName.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                return GetPlaceholder();

            string cacheKey = fileName.ToLower();
            // A hit returns the same shared Image instance on every call; the cache owns it.
            if (_memoryCache.TryGetValue(cacheKey, out Image? cachedImg)) return cachedImg;

            if (!Directory.Exists(CacheDirectory)) Directory.CreateDirectory(CacheDirectory);
            string localPath = Path.Combine(CacheDirectory, fileName);

            if (File.Exists(localPath))
            {
                try
                {
                    // The decoded file is copied into a new Bitmap and the original disposed, so
                    // the cache file is not left locked.
                    using (var fs = Image.FromFile(localPath))
                    {
                        var bmp = new Bitmap(fs);
                        _memoryCache[cacheKey] = bmp;
                        return bmp;
                    }
                }
                catch { } // Catches OutOfMemory and ArgumentException from bad/corrupt files
            }

            // Only the first caller for a file starts a download; every caller gets the
            // placeholder until the image arrives.
            if (!_downloading.ContainsKey(cacheKey))
            {
                _downloading[cacheKey] = true;
                _ = Task.Run(async () =>
                {
                    try
                    {
                        string url = $"http://{server}.evony.com/images/icon/player/{fileName}";
                        byte[] bytes = await _httpClient.GetByteArrayAsync(url);
                        // The bytes are saved before decoding, so a later call, even after a
                        // restart, finds the file in the disk branch above.
                        File.WriteAllBytes(localPath, bytes);
                        
                        using (var ms = new MemoryStream(bytes))
                        using (var img = Image.FromStream(ms))
                        {
                            _memoryCache[cacheKey] = new Bitmap(img);
                        }
                        // Runs on a thread-pool thread and only after a successful download and
                        // decode; nothing is called on failure.
                        onDownloaded?.Invoke();
                    }
                    catch (Exception ex) 
                    { 
                        FileLogger.Log(LogLevel.Debug, $"[ImageCache] Failed to download {fileName} from {server}. {ex.Message}");
                    }
                    finally { _downloading.TryRemove(cacheKey, out _); }
                });
            }

            return GetPlaceholder();
        }

        /// <summary>
        /// Built once and reused; the three paths are tried in order and the first readable file
        /// wins, otherwise a drawn box is used.
        /// </summary>
        private static Image GetPlaceholder()
        {
            if (_placeholder == null)
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                
                string[] possiblePaths = {
                    Path.Combine(baseDir, "images", "NEAT.png"),
                    Path.Combine(baseDir, "NEAT.png"),
                    Path.Combine(baseDir, "images", "icon", "player", "NEAT.png")
                };

                foreach (var path in possiblePaths)
                {
                    if (File.Exists(path))
                    {
                        try 
                        { 
                            using (var fs = Image.FromFile(path))
                            {
                                // Copying into a new bitmap keeps the file from staying locked
                                _placeholder = new Bitmap(fs);
                                return _placeholder;
                            }
                        } 
                        catch { } 
                    }
                }

                // Absolute Fallback: If NEAT.png is missing, build a sleek gray 64x64 UI box
                _placeholder = new Bitmap(64, 64);
                // Fallback drawn in code: a dark 64x64 square with a centered gray glyph and a
                // border.
                using (Graphics g = Graphics.FromImage(_placeholder))
                {
                    g.Clear(Color.FromArgb(40, 40, 40));
                    using (Font f = new Font("Segoe UI", 24))
                    using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    {
                        g.DrawString("👤", f, Brushes.Gray, new RectangleF(0, 0, 64, 64), sf);
                    }
                    // The border goes to 63, not 64, because a pen-drawn rectangle covers width
                    // plus one pixel, so 0 to 63 fills exactly the 64-pixel edge.
                    g.DrawRectangle(Pens.DimGray, 0, 0, 63, 63);
                }
            }
            return _placeholder;
        }
    }
}
