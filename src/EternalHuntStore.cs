/*
 * Stores a hunt ledger as indented UTF-8 JSON at one full path, with a .bak copy to fall back on.
 * Load uses the backup when reading the main file fails with an IO, JSON or InvalidOperation
 * exception, and records that in RecoveredBackup. The next successful Save then moves the
 * unreadable main file aside instead of replacing the good backup. Save writes a uniquely named
 * temp file flushed to disk, then swaps it in.
 */
using System;
using System.IO;
using System.Text;
using HarmonyLib;
using Newtonsoft.Json;

namespace BetterAngling
{
    internal sealed class EternalHuntStore : IHuntStore
    {
        internal readonly string PathName;
        internal bool RecoveredBackup { get; private set; }
        internal EternalHuntStore(string path) { PathName = Path.GetFullPath(path); }
        public HuntLedger Load(long world)
        {
            // A missing main file alone still goes to Read, whose FileInfo.Length throws
            // FileNotFoundException, an IOException, so the backup is read instead.
            if (!File.Exists(PathName) && !File.Exists(PathName + ".bak")) return new HuntLedger { World = world };
            try { return Read(PathName, world); }
            catch (Exception ex) when (ex is IOException || ex is JsonException || ex is InvalidOperationException)
            { var ledger=Read(PathName + ".bak", world); RecoveredBackup=true; return ledger; }
        }
        private static HuntLedger Read(string path, long world)
        {
            // The 16 MiB limit (16,777,216 bytes) is checked on the file length, before the text
            // is loaded into memory.
            if (new FileInfo(path).Length > 16L * 1024 * 1024) throw new InvalidOperationException("Hunt ledger exceeds its size limit.");
            var ledger = JsonConvert.DeserializeObject<HuntLedger>(File.ReadAllText(path));
            EternalHuntState.Validate(ledger, world); return ledger;
        }
        public void Save(HuntLedger ledger)
        {
            EternalHuntState.Validate(ledger, ledger.World);
            Directory.CreateDirectory(Path.GetDirectoryName(PathName));
            var bytes = new UTF8Encoding(false).GetBytes(JsonConvert.SerializeObject(ledger, Formatting.Indented));
            if (bytes.Length > 16 * 1024 * 1024) throw new InvalidOperationException("Hunt ledger exceeds its size limit.");
            var tmp = PathName + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                { fs.Write(bytes,0,bytes.Length); fs.Flush(true); }
                if (File.Exists(PathName))
                {
                    if (RecoveredBackup)
                        File.Replace(tmp, PathName, PathName + ".corrupt-" + DateTime.UtcNow.Ticks);
                    else
                        File.Replace(tmp, PathName, PathName + ".bak");
                }
                else File.Move(tmp, PathName);
                // Cleared only after the swap succeeds; if anything throws, the finally block
                // still deletes the leftover temp file.
                RecoveredBackup = false;
            } finally { if (File.Exists(tmp)) File.Delete(tmp); }
        }
    }
}
