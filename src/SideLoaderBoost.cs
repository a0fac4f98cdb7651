/*
 * Runs three start-up prefetchers for SideLoader. Each has a Harmony prefix that hands over a
 * prepared result once and otherwise returns true so the patched method runs. Init must run first:
 * it resolves SideLoader's types, installs the patches and makes Present true. StartPrefetch then
 * starts worker threads or asynchronous loads over the pack folders. Workers and the main thread
 * share the texture and serializer job tables under s_texLock and s_xmlLock, and Monitor.Wait and
 * PulseAll signal when a job is Done. Tick saves serializer types seen this launch, and
 * SetupFinished logs the counts, frees what was never used and prunes old texture cache files.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Serialization;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace FastLoad
{
    // Moves SideLoader's texture decoding, XmlSerializer construction and asset bundle opening
    // off the main thread at start-up and hands the results to SideLoader through Harmony
    // prefixes. Anything that is not ready or does not match falls back to SideLoader's own code.
    internal static class SideLoaderBoost
    {
        /// <summary>
        /// True only when Init found all three SideLoader types, because Init clears
        /// s_customTextures when any of them is missing.
        /// </summary>
        internal static bool Present { get { return s_customTextures != null; } }

        internal static void Init(Harmony harmony)
        {
            s_customTextures = AccessTools.TypeByName("SideLoader.CustomTextures");
            s_serializer = AccessTools.TypeByName("SideLoader.Serializer");
            s_slPack = AccessTools.TypeByName("SideLoader.SLPack");
            // If any one type is missing, no patch is installed at all, so the three boosts are
            // enabled or disabled together.
            if (s_customTextures == null || s_serializer == null || s_slPack == null)
            {
                Plugin.Log.LogInfo("SideLoader not found: SideLoader boosts disabled");
                // Present tests only this field, so clearing it is enough to disable every later
                // entry point.
                s_customTextures = null;
                return;
            }
            // The parameter type arrays select one overload by signature. If SideLoader's
            // signature differs, the lookup gives null and Patch only logs a warning.
            Patch(harmony, AccessTools.Method(s_customTextures, "LoadTexture", new[] { typeof(string), typeof(bool), typeof(bool) }), "LoadTexturePrefix");
            Patch(harmony, AccessTools.Method(s_serializer, "GetXmlSerializer", new[] { typeof(Type) }), "GetXmlSerializerPrefix", "GetXmlSerializerPostfix");
            Patch(harmony, AccessTools.Method(s_slPack, "LoadAssetBundle", new[] { typeof(string), typeof(string) }), "LoadAssetBundlePrefix");
        }

        /// <summary>
        /// Resolves the prefix and postfix by name among this class's own methods. A missing target
        /// skips only this patch, and the other patches are still installed.
        /// </summary>
        private static void Patch(Harmony harmony, MethodBase target, string prefix, string postfix = null)
        {
            if (target == null) { Plugin.Log.LogWarning("SideLoader changed: no target for " + prefix); return; }
            harmony.Patch(
                target,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(SideLoaderBoost), prefix)),
                postfix: postfix == null ? null : new HarmonyMethod(AccessTools.Method(typeof(SideLoaderBoost), postfix)));
        }

        // ---- startup ----

        internal static void StartPrefetch()
        {
            if (!Present) return;
            // The folder list is computed once and shared by texture decoding and bundle
            // prefetching. The XML prewarm does not use it.
            List<string> packs = SidePackFolders();
            if (Plugin.On(Plugin.SlTextures, "sltex")) StartTextureDecoding(packs);
            if (Plugin.On(Plugin.SlXml, "slxml")) StartXmlPrewarm();
            if (Plugin.On(Plugin.SlBundles, "slbundle")) StartBundlePrefetch(packs);
        }

        private static List<string> SidePackFolders()
        {
            // Finds every directory named SideLoader at any depth under the plugin path. On an IO
            // error the list is empty, so texture and bundle prefetching find nothing to do.
            try { return Directory.GetDirectories(Paths.PluginPath, "SideLoader", SearchOption.AllDirectories).ToList(); }
            catch (Exception e) { Plugin.Log.LogWarning("Cannot list SideLoader packs: " + e.Message); return new List<string>(); }
        }

        // ---- textures ----

        private sealed class TexJob
        {
            /// <summary>
            /// Path as found on disk. The job table is keyed by Key(Path), not by this value.
            /// </summary>
            public string Path;
            public string CacheFile;
            /// <summary>
            /// Set only when no valid cache file was read. It holds RGBA32 pixels, four bytes each.
            /// </summary>
            public PngDecoder.Image Image;
            public byte[] Dxt5;   // DXT5 data read from the cache
            public int Width;
            public int Height;
            /// <summary>
            /// Written only under s_texLock. The consumer reads Image and Dxt5 only after it has
            /// seen Done under the same lock.
            /// </summary>
            public bool Done;
            /// <summary>
            /// Bytes counted against MaxRetained. A 1024×1024 RGBA image counts 4,194,304 bytes, so
            /// about 64 such images reach the cap.
            /// </summary>
            public long Bytes { get { return Dxt5 != null ? Dxt5.Length : (Image != null ? Image.Rgba.Length : 0); } }
        }

        private static readonly string s_texCacheDir = Path.Combine(Paths.CachePath, "FastLoad.textures");
        /// <summary>
        /// Every cache file expected this launch. PruneTextureCache deletes any .dxt5 file in the
        /// cache folder that is not listed here.
        /// </summary>
        private static readonly HashSet<string> s_cacheFilesUsed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Jobs waiting to be claimed by LoadTexture, keyed by Key(path). An entry is removed when
        /// claimed, so each file is served at most once.
        /// </summary>
        private static readonly Dictionary<string, TexJob> s_textures = new Dictionary<string, TexJob>();
        private static readonly object s_texLock = new object();
        private static int s_texFromCache;
        /// <summary>
        /// Written first in every cache file. TryReadCache rejects any file that does not start
        /// with it.
        /// </summary>
        private const int CacheMagic = 0x31544C46; // 'FLT1'
        /// <summary>
        /// Sum of Bytes over finished jobs not yet claimed by the main thread. Workers add to it
        /// and the consumer subtracts from it.
        /// </summary>
        private static long s_texRetained;
        /// <summary>
        /// 256 MiB, or 268,435,456 bytes. Workers check this before decoding, so it can be exceeded
        /// by up to one image per thread. It does not hold while the main thread waits for a job,
        /// as that job may still be queued behind the images kept.
        /// </summary>
        private const long MaxRetained = 256L << 20;
        /// <summary>
        /// True only while the main thread waits for a job. Workers then skip the MaxRetained wait,
        /// so the awaited job is reached even if other jobs are queued ahead of it.
        /// </summary>
        private static bool s_texWaiting;
        private static int s_texHits, s_texMisses;
        private static long s_texWaitTicks;

        /// <summary>
        /// Full path in lower case, so lookups match whatever casing or relative form SideLoader
        /// passes.
        /// </summary>
        private static string Key(string path) { return Path.GetFullPath(path).ToLowerInvariant(); }

        private static string CacheFileFor(string png)
        {
            FileInfo source = new FileInfo(png);
            // The key includes file size and last write time. Editing a PNG therefore gives a new
            // cache name, and the old file is pruned at the end of setup.
            string key = string.Format("{0}|{1}|{2}", Key(png), source.Length, source.LastWriteTimeUtc.Ticks);
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                byte[] hash = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(key));
                // The 16-byte hash becomes 32 hex characters once BitConverter's dashes are
                // removed.
                return Path.Combine(s_texCacheDir, BitConverter.ToString(hash).Replace("-", "") + ".dxt5");
            }
        }

        private static bool TryReadCache(TexJob job)
        {
            if (!File.Exists(job.CacheFile)) return false;
            using (BinaryReader r = new BinaryReader(File.OpenRead(job.CacheFile)))
            {
                if (r.ReadInt32() != CacheMagic) return false;
                int width = r.ReadInt32(), height = r.ReadInt32(), count = r.ReadInt32();
                // DXT5 stores 16 bytes per 4×4 block, so 256×128 needs 64 × 32 × 16 = 32,768
                // bytes. Any other count is treated as a corrupt file.
                if (width <= 0 || height <= 0 || count != (width / 4) * (height / 4) * 16) return false;
                byte[] data = r.ReadBytes(count);
                // A truncated file makes ReadBytes return fewer bytes. The file is then rejected
                // before the job is changed.
                if (data.Length != count) return false;
                // Fields are set only after every check has passed, so a rejected file leaves the
                // job unchanged.
                job.Width = width;
                job.Height = height;
                job.Dxt5 = data;
                return true;
            }
        }

        private static void WriteCache(string file, int w, int h, byte[] dxt5)
        {
            // Disk writes run on their own background thread, so the main thread does not wait for
            // them.
            new Thread(delegate ()
            {
                try
                {
                    Directory.CreateDirectory(s_texCacheDir);
                    // Writing to a temporary name and then moving it means a reader never finds a
                    // partly written file under the final name.
                    string tmp = file + ".tmp";
                    using (BinaryWriter bw = new BinaryWriter(File.Create(tmp)))
                    {
                        // The field order must match TryReadCache: magic, width, height, byte
                        // count, data.
                        bw.Write(CacheMagic);
                        bw.Write(w);
                        bw.Write(h);
                        bw.Write(dxt5.Length);
                        bw.Write(dxt5);
                    }
                    // File.Move fails if the target already exists, so an older copy is deleted
                    // first.
                    if (File.Exists(file)) File.Delete(file);
                    File.Move(tmp, file);
                }
                catch (Exception e) { Plugin.Log.LogWarning("Texture cache write failed: " + e.Message); }
            }) { IsBackground = true, Name = "FastLoad cache" }.Start();
        }

        private static void StartTextureDecoding(List<string> packDirs)
        {
            List<string> pngs = new List<string>();
            foreach (string dir in packDirs)
                foreach (string sub in new[] { Path.Combine(dir, "Texture2D"), Path.Combine(dir, "Texture2D", "Local") })
                    if (Directory.Exists(sub)) pngs.AddRange(Directory.GetFiles(sub, "*.png"));
            if (pngs.Count == 0) return;
            Queue<TexJob> work = new Queue<TexJob>();
            foreach (string png in pngs)
            {
                // CacheFileFor reads file metadata here on the calling thread, before any worker
                // starts.
                TexJob job = new TexJob { Path = png, CacheFile = CacheFileFor(png) };
                s_cacheFilesUsed.Add(job.CacheFile);
                // If two paths give the same key, the later job replaces the earlier one in the
                // table, though both are still queued.
                s_textures[Key(png)] = job;
                work.Enqueue(job);
            }
            // Leaves two cores free and never uses more threads than files. With 8 cores and 100
            // files it uses 6 threads; with 2 cores it uses 1.
            int threads = Math.Max(1, Math.Min(pngs.Count, Environment.ProcessorCount - 2));
            for (int i = 0; i < threads; i++)
                new Thread(delegate () { DecodeWorker(work); }) { IsBackground = true, Name = "FastLoad PNG", Priority = ThreadPriority.BelowNormal }.Start();
            Plugin.Log.LogInfo(string.Format("Decoding {0} SideLoader textures on {1} threads", pngs.Count, threads));
        }

        private static void DecodeWorker(Queue<TexJob> work)
        {
            // Each worker takes jobs until the shared queue is empty, then returns and its thread
            // ends.
            for (;;)
            {
                TexJob job;
                lock (work)
                {
                    if (work.Count == 0) break;
                    job = work.Dequeue();
                }
                PngDecoder.Image decoded = null;
                try
                {
                    // keep only a bounded window of decoded images ahead of the consumer
                    lock (s_texLock)
                    {
                        while (s_texRetained > MaxRetained && !s_texWaiting) Monitor.Wait(s_texLock);
                    }
                    bool cached = false;
                    // A cache file that throws while being read is treated as absent, and the PNG
                    // is decoded instead.
                    try { cached = TryReadCache(job); } catch { job.Dxt5 = null; } // re-encode in the consumer
                    if (!cached)
                        decoded = PngDecoder.Decode(File.ReadAllBytes(job.Path));
                }
                catch (Exception e)
                {
                    // Never fail here: a missing result means SideLoader decodes this file itself.
                    Plugin.Log.LogWarning("Background decode failed for " + job.Path + ": " + e.Message + " (SideLoader will load it)");
                }
                lock (s_texLock)
                {
                    job.Image = decoded;
                    job.Done = true;
                    // Bytes is 0 for a failed job, so a failure adds nothing to the retained
                    // total.
                    s_texRetained += job.Bytes;
                    // Wakes both the main thread waiting for Done and other workers waiting on the
                    // cap.
                    Monitor.PulseAll(s_texLock);
                }
            }
        }

        /// <summary>
        /// Harmony passes the original arguments by position as __0 to __2. Returning true runs
        /// SideLoader's LoadTexture and leaves __result unused.
        /// </summary>
        private static bool LoadTexturePrefix(string __0, bool __1, bool __2, ref Texture2D __result)
        {
            try
            {
                return LoadTexturePrefixImpl(__0, __1, __2, ref __result);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("LoadTexturePrefix failed, SideLoader's own code runs: " + e);
                return true;
            }
        }

        private static bool LoadTexturePrefixImpl(string file, bool mipmap, bool linear, ref Texture2D result)
        {
            // When mipmap is true, or the file is null, SideLoader's own code loads the texture.
            if (file == null || mipmap) return true;
            string path;
            // A path that Path.GetFullPath rejects leaves the call to SideLoader.
            try { path = Key(file); } catch { return true; }
            TexJob job;
            lock (s_texLock)
            {
                // Files not prefetched, or already claimed once, count as misses and go to
                // SideLoader.
                if (!s_textures.TryGetValue(path, out job)) { s_texMisses++; return true; }
                s_textures.Remove(path);
                long wait = System.Diagnostics.Stopwatch.GetTimestamp();
                // Frees workers blocked on MaxRetained, so the queued job is reached.
                s_texWaiting = true;
                // PulseAll releases workers blocked in the MaxRetained loop, because they recheck
                // s_texWaiting after waking.
                Monitor.PulseAll(s_texLock);
                while (!job.Done) Monitor.Wait(s_texLock);
                s_texWaiting = false;
                s_texWaitTicks += System.Diagnostics.Stopwatch.GetTimestamp() - wait;
                // Claiming a job releases its bytes from the cap, and the next PulseAll lets
                // blocked workers continue.
                s_texRetained -= job.Bytes;
                Monitor.PulseAll(s_texLock);
            }
            Texture2D tex;
            if (job.Dxt5 != null)
            {
                // Cached data is already DXT5, so it is uploaded as is, without mipmaps.
                tex = new Texture2D(job.Width, job.Height, TextureFormat.DXT5, false, linear);
                tex.LoadRawTextureData(job.Dxt5);
                tex.Apply(updateMipmaps: false, makeNoLongerReadable: false);
                s_texFromCache++;
            }
            else
            {
                PngDecoder.Image img = job.Image;
                // A job whose decode failed has neither Dxt5 nor Image and goes to SideLoader.
                if (img == null) { s_texMisses++; return true; }
                tex = new Texture2D(img.Width, img.Height, TextureFormat.RGBA32, false, linear);
                tex.LoadRawTextureData(img.Rgba);
                // DXT compression works on 4×4 blocks, so only sizes divisible by 4 are compressed
                // and cached. Others stay uncompressed RGBA32.
                if ((img.Width % 4) == 0 && (img.Height % 4) == 0)
                {
                    tex.Compress(true);
                    // The compressed data is saved for the next launch, where TryReadCache will
                    // find it under the same name.
                    WriteCache(job.CacheFile, img.Width, img.Height, tex.GetRawTextureData());
                }
                tex.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            }
            if (Plugin.On(Plugin.SlVerify, "slverify")) Verify(file, linear, tex);
            s_texHits++;
            result = tex;
            // Returning false skips SideLoader's LoadTexture, which then returns result.
            return false;
        }

        // Runtime cross-check: decode the same PNG through LoadImage and through LoadImage into
        // DXT5, diff the decoded pixels, diff both compression qualities and our texture against
        // the compressed reference. The numbers are logged for judgement rather than asserted.
        private static void Verify(string path, bool linear, Texture2D ours)
        {
            byte[] bytes = File.ReadAllBytes(path);
            PngDecoder.Image img = PngDecoder.Decode(bytes);
            // The 4×4 size is only a starting value. LoadImage resizes the texture to the PNG's
            // size.
            Texture2D rgba = new Texture2D(4, 4, TextureFormat.RGBA32, false, linear);
            ImageConversion.LoadImage(rgba, bytes);
            byte[] viaLoadImage = rgba.GetRawTextureData();
            // Diff returns -1 when either array is null or the lengths differ, and Fmt shows that
            // as "size mismatch".
            int pixelDiff = Diff(img?.Rgba, viaLoadImage);
            Texture2D reference = new Texture2D(4, 4, TextureFormat.DXT5, false, linear);
            ImageConversion.LoadImage(reference, bytes);
            byte[] want = reference.GetRawTextureData();
            // Builds a fresh RGBA texture from our decoded pixels, compresses it at the given
            // quality, compares it with LoadImage's DXT5 bytes and destroys it.
            int Compressed(bool hq)
            {
                Texture2D t = new Texture2D(img.Width, img.Height, TextureFormat.RGBA32, false, linear);
                t.LoadRawTextureData(img.Rgba);
                t.Compress(hq);
                int diff = Diff(t.GetRawTextureData(), want);
                UnityEngine.Object.Destroy(t);
                return diff;
            }
            int lowQualityDiff = Compressed(false), highQualityDiff = Compressed(true);
            Plugin.Log.LogMessage("verify " + Path.GetFileName(path) + ": decoded pixels vs LoadImage RGBA32: "
                + Fmt(pixelDiff) + " differing bytes; vs LoadImage DXT5: Compress(false) " + Fmt(lowQualityDiff)
                + ", Compress(true) " + Fmt(highQualityDiff) + ", " + string.Format("used texture {0} (reference format {1}, mips {2})", Fmt(Diff(ours.GetRawTextureData(), want)), reference.format, reference.mipmapCount));
            UnityEngine.Object.Destroy(rgba);
            UnityEngine.Object.Destroy(reference);
        }

        /// <summary>
        /// Turns the -1 that Diff returns for unequal inputs into text. Otherwise it prints the
        /// count.
        /// </summary>
        private static string Fmt(int diff) { return diff < 0 ? "size mismatch" : diff.ToString(); }

        private static int Diff(byte[] a, byte[] b)
        {
            // Byte-by-byte comparison needs equal lengths. For example, 4 bytes against 8 gives
            // -1, not a count.
            if (a == null || b == null || a.Length != b.Length) return -1;
            int diff = 0;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) diff++;
            return diff;
        }

        // ---- XML serializers ----

        private sealed class XmlJob
        {
            /// <summary>
            /// Root type whose serializer is built with the extra type list saved in
            /// s_xmlExtraTypes.
            /// </summary>
            public Type Type;
            public XmlSerializer Serializer;
            public bool Done;
        }

        /// <summary>
        /// Plain text file with one assembly-qualified type name per line. Tick writes it and
        /// StartXmlPrewarm reads it.
        /// </summary>
        private static readonly string s_typeCache = Path.Combine(Paths.CachePath, "FastLoad.xmltypes.txt");
        private static readonly Dictionary<Type, XmlJob> s_xml = new Dictionary<Type, XmlJob>();
        private static readonly object s_xmlLock = new object();
        /// <summary>
        /// Every type name passed to GetXmlSerializer this launch. HashSet.Add keeps duplicates
        /// out.
        /// </summary>
        private static readonly HashSet<string> s_requestedTypes = new HashSet<string>();
        private static bool s_typesDirty;
        private static Type s_customTextures;
        private static Type s_serializer;
        private static Type s_slPack;
        /// <summary>
        /// Copy of SideLoader's SLTypes taken at prewarm time. Every prebuilt serializer used this
        /// list.
        /// </summary>
        private static Type[] s_xmlExtraTypes;
        private static int s_xmlHits, s_xmlMisses;
        private static long s_xmlWaitTicks;

        private static Type[] CurrentSlTypes()
        {
            // Reads SideLoader's static SLTypes property by reflection on each call, so the prefix
            // sees its current value.
            return (Type[])AccessTools.Property(s_serializer, "SLTypes").GetValue(null, null);
        }

        private static System.Collections.IDictionary XmlCache()
        {
            // SideLoader's own serializer dictionary. Writing to it makes later calls for the same
            // type hit SideLoader's cache.
            return (System.Collections.IDictionary)AccessTools.Field(s_serializer, "xmlCache").GetValue(null);
        }

        private static void StartXmlPrewarm()
        {
            List<Type> known = new List<Type>();
            if (File.Exists(s_typeCache))
            {
                foreach (string line in File.ReadAllLines(s_typeCache))
                {
                    // Type.GetType with throwOnError false gives null for names that no longer
                    // resolve, and those lines are skipped.
                    Type t = string.IsNullOrWhiteSpace(line) ? null : Type.GetType(line.Trim(), false);
                    if (t != null) known.Add(t);
                }
            }
            if (known.Count == 0)
            {
                Plugin.Log.LogInfo("No recorded SideLoader serializer types yet: they are recorded during this start-up and used from the next one");
                return;
            }
            // Cloned so that a later change to SideLoader's array cannot alter the list the
            // serializers were built with.
            s_xmlExtraTypes = (Type[])CurrentSlTypes().Clone();
            Queue<XmlJob> work = new Queue<XmlJob>();
            foreach (Type t in known)
            {
                XmlJob job = new XmlJob { Type = t };
                s_xml[t] = job;
                work.Enqueue(job);
            }
            // Same thread rule as for textures: at most ProcessorCount - 2 threads, at least 1,
            // and never more than the number of types.
            int threads = Math.Max(1, Math.Min(known.Count, Environment.ProcessorCount - 2));
            for (int i = 0; i < threads; i++)
                new Thread(delegate () { XmlWorker(work); }) { IsBackground = true, Name = "FastLoad XML", Priority = ThreadPriority.BelowNormal }.Start();
            Plugin.Log.LogInfo(string.Format("Building {0} SideLoader XmlSerializers on {1} threads", known.Count, threads));
        }

        private static void XmlWorker(Queue<XmlJob> work)
        {
            for (;;)
            {
                XmlJob job;
                lock (work)
                {
                    if (work.Count == 0) break;
                    job = work.Dequeue();
                }
                XmlSerializer s = null;
                // Each serializer gets the same extra types, so they must match SideLoader's list
                // at the time of use for the result to be equivalent.
                try { s = new XmlSerializer(job.Type, s_xmlExtraTypes); }
                catch (Exception e)
                {
                    // Leave it unbuilt: SideLoader's own call then builds it.
                    Plugin.Log.LogWarning("Background XmlSerializer for " + job.Type.Name + " failed: " + e.Message);
                }
                // Done is set even when the build failed, so the main thread never waits forever
                // for a job.
                lock (s_xmlLock) { job.Serializer = s; job.Done = true; Monitor.PulseAll(s_xmlLock); }
            }
        }

        /// <summary>
        /// Returning true runs SideLoader's GetXmlSerializer and leaves __result unused.
        /// </summary>
        private static bool GetXmlSerializerPrefix(Type __0, ref XmlSerializer __result)
        {
            try
            {
                return GetXmlSerializerPrefixImpl(__0, ref __result);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("GetXmlSerializerPrefix failed, SideLoader's own code runs: " + e);
                return true;
            }
        }

        private static bool GetXmlSerializerPrefixImpl(Type type, ref XmlSerializer result)
        {
            if (type == null) return true;
            System.Collections.IDictionary cache = XmlCache();
            // A type SideLoader has already cached is left to its own lookup, and the job, if any,
            // is left in the table.
            if (cache.Contains(type)) return true;
            XmlJob job;
            lock (s_xmlLock)
            {
                // Removed when claimed, so the main thread waits at most once for each type.
                if (!s_xml.TryGetValue(type, out job)) return true;
                s_xml.Remove(type);
                long wait = System.Diagnostics.Stopwatch.GetTimestamp();
                while (!job.Done) Monitor.Wait(s_xmlLock);
                s_xmlWaitTicks += System.Diagnostics.Stopwatch.GetTimestamp() - wait;
            }
            Type[] types = CurrentSlTypes();
            // Any difference from the snapshot in length or order counts as a change, even if the
            // same types are reordered.
            if (job.Serializer == null || types.Length != s_xmlExtraTypes.Length || !types.SequenceEqual(s_xmlExtraTypes))
            {
                s_xmlMisses++; // the build failed or the extra type list changed
                return true;   // call the real one
            }
            // Stored in SideLoader's cache first, so later requests for this type never reach the
            // job table.
            cache[type] = job.Serializer;
            result = job.Serializer;
            s_xmlHits++;
            return false;
        }

        /// <summary>
        /// Harmony runs postfixes even when the prefix skipped the original, so every requested
        /// type is recorded, prebuilt or not.
        /// </summary>
        private static void GetXmlSerializerPostfix(Type __0)
        {
            // Skip null types and types without an assembly-qualified name.
            if (__0 != null && __0.AssemblyQualifiedName != null && s_requestedTypes.Add(__0.AssemblyQualifiedName)) s_typesDirty = true;
        }

        // ---- asset bundles ----

        private static readonly Dictionary<string, AssetBundleCreateRequest> s_bundles = new Dictionary<string, AssetBundleCreateRequest>();
        /// <summary>
        /// Bundles handed to SideLoader from an asynchronous load.
        /// </summary>
        private static int s_bundleHits;
        /// <summary>
        /// Main-thread time spent waiting for asynchronous bundle loads to complete.
        /// </summary>
        private static long s_bundleWaitTicks;

        private static void StartBundlePrefetch(List<string> packDirs)
        {
            foreach (string dir in packDirs)
            {
                string bundles = Path.Combine(dir, "AssetBundles");
                if (!Directory.Exists(bundles)) continue;
                foreach (string file in Directory.GetFiles(bundles))
                {
                    // meta files are companion source assets, manifests are unity's own dependency data
                    if (file.EndsWith(".meta") || file.EndsWith(".manifest")) continue;
                    // The load starts now. The key uses Key, so it matches the
                    // Path.Combine(directory, file) form used in the prefix.
                    s_bundles[Key(file)] = AssetBundle.LoadFromFileAsync(file);
                }
            }
            if (s_bundles.Count > 0) Plugin.Log.LogInfo(string.Format("Opening {0} SideLoader asset bundles asynchronously", s_bundles.Count));
        }

        private static bool LoadAssetBundlePrefix(string __0, string __1, ref AssetBundle __result)
        {
            try
            {
                return LoadAssetBundlePrefixImpl(__0, __1, ref __result);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("LoadAssetBundlePrefix failed, SideLoader's own code runs: " + e);
                return true;
            }
        }

        private static bool LoadAssetBundlePrefixImpl(string directory, string file, ref AssetBundle result)
        {
            string path;
            // A path that Path.GetFullPath rejects leaves the call to SideLoader.
            try { path = Key(Path.Combine(directory, file)); } catch { return true; }
            AssetBundleCreateRequest request;
            if (!s_bundles.TryGetValue(path, out request)) return true;
            // Removed when claimed, so only unclaimed requests are left for SetupFinished to
            // unload.
            s_bundles.Remove(path);
            long wait = System.Diagnostics.Stopwatch.GetTimestamp();
            // Reading assetBundle before the request is done makes the main thread wait for the
            // load to finish. That wait is what the timer measures.
            result = request.assetBundle;
            s_bundleWaitTicks += System.Diagnostics.Stopwatch.GetTimestamp() - wait;
            // A bundle that failed to open gives null, and SideLoader then tries to load it
            // itself.
            if (result == null) return true;
            s_bundleHits++;
            return false;
        }

        // ---- book-keeping ----

        internal static void Tick()
        {
            // Without SideLoader no types are recorded, so there is nothing to write.
            if (!Present) return;
            // Record serializer types as they really get used this launch, so the next one can
            // pre-build them. Written only when the set changes, so a launch that adds nothing
            // new costs nothing.
            if (s_typesDirty)
            {
                // Cleared before the write, so a failed write is not retried until a new type
                // arrives.
                s_typesDirty = false;
                try
                {
                    string[] old = File.Exists(s_typeCache) ? File.ReadAllLines(s_typeCache) : new string[0];
                    // Merges the saved names with this launch's names, dropping blank lines and
                    // duplicates, so the file only grows with new types.
                    File.WriteAllLines(s_typeCache, old.Concat(s_requestedTypes).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().ToArray());
                }
                catch (Exception e) { Plugin.Log.LogWarning("Cannot save serializer types: " + e.Message); }
            }
        }

        private static void PruneTextureCache()
        {
            // With no texture jobs this launch, every cached file would look unused, so pruning is
            // skipped.
            if (s_cacheFilesUsed.Count == 0 || !Directory.Exists(s_texCacheDir)) return;
            try
            {
                foreach (string file in Directory.GetFiles(s_texCacheDir, "*.dxt5"))
                    if (!s_cacheFilesUsed.Contains(file)) File.Delete(file);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Texture cache prune failed: " + e.Message); }
        }

        /// <summary>
        /// Converts Stopwatch ticks to milliseconds. At 10,000,000 ticks per second, 25,000,000
        /// ticks gives 2,500 ms.
        /// </summary>
        private static double Ms(long ticks) { return ticks * 1000.0 / System.Diagnostics.Stopwatch.Frequency; }

        internal static void SetupFinished()
        {
            if (!Present) return;
            // Hit counts cover results handed to SideLoader. Misses cover calls left to
            // SideLoader's own code.
            Plugin.Log.LogMessage(string.Format("SideLoader boost: textures {0} prepared ({1} from cache, main thread waited {2:F0} ms), {3} by SideLoader; ", s_texHits, s_texFromCache, Ms(s_texWaitTicks), s_texMisses)
                + string.Format("serializers {0} pre-built (waited {1:F0} ms), {2} rebuilt; ", s_xmlHits, Ms(s_xmlWaitTicks), s_xmlMisses)
                + string.Format("bundles {0} async (waited {1:F0} ms)", s_bundleHits, Ms(s_bundleWaitTicks)));
            foreach (AssetBundleCreateRequest request in s_bundles.Values)
                if (request.assetBundle != null) request.assetBundle.Unload(true); // bundle was never used
            s_bundles.Clear();
            // Drops prepared textures that were never claimed and resets the cap, and PulseAll
            // releases any worker blocked on it.
            lock (s_texLock) { s_textures.Clear(); s_texRetained = 0; Monitor.PulseAll(s_texLock); }
            PruneTextureCache();
            // Unclaimed serializer jobs are dropped, so later calls go to SideLoader's own code.
            lock (s_xmlLock) { s_xml.Clear(); }
        }
    }
}
