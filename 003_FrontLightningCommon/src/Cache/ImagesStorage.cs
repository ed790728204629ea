/*
 * Loads bitmaps from files and caches them by the name they were asked for, with one lock guarding
 * the dictionary across threads. A lookup checks the cache first, and only on a miss checks the
 * file and decodes it. Cached entries stay for the life of the instance, and a missing file is
 * logged and gives null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Avalonia.Media.Imaging;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;

namespace FrontLightning.Common.Cache
{
    public class ImagesStorage: IImagesStorage
    {
        private readonly ILog logger;
        private readonly object _locker = new object();
        /// <summary>
        /// Keys are the exact strings passed in, compared ordinally, so two spellings of one path
        /// are cached as two bitmaps.
        /// </summary>
        private readonly Dictionary<string, Bitmap> _images = new Dictionary<string, Bitmap>();

        public ImagesStorage(ILog logger)
        {
            this.logger = logger;
        }
        
        /// <summary>
        /// Returns null for a null or empty name, or for a file that is not there; otherwise
        /// returns the shared cached Bitmap.
        /// </summary>
        public Bitmap? Get(string? name)
        {
            Bitmap? bitmap = null;
            if (!String.IsNullOrEmpty(name))
            {
                // The ?? only satisfies the nullable analysis; the name is already known to be
                // non-empty here.
                string nameValue = name ?? "";
                // The lookup of entries already cached is done under the lock as well.
                Bitmap? cached;
                lock (_locker)
                {
                    _images.TryGetValue(nameValue, out cached);
                }
                if (cached != null)
                {
                    bitmap = cached;
                }
                else
                {
                    // The lock is released between the lookup and this block, so another thread
                    // may have cached the name in between; the ContainsKey check below stops a
                    // second Add from throwing on a duplicate key.
                    lock (_locker)
                    {
                        if (File.Exists(name))
                        {
                            if (!_images.ContainsKey(nameValue))
                            {
                                Bitmap bmp = new Bitmap(name);
                                _images.Add(nameValue, bmp);
                            }
                            bitmap = _images[nameValue];
                        }
                        else
                        {
                            logger?.Error("ImagesStorage : File " + name + " does not exist!");
                        }
                    }
                }
            }
            return bitmap;
        }
    }
}
