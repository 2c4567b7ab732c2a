/*
 * Saves the batch 3D resize options as indented JSON in a file found through AcuteIni.PathOf. Load
 * gives back defaults when that file is missing or cannot be read, and Save overwrites it with the
 * current values.
 */
using System.IO;
using System.Text.Json;
using Acute.Cmd._AcuteIni;

namespace Acute.Cmd.BatchSetXYZ
{
    /// <summary>
    /// 批量缩放三维的参数记忆。
    /// </summary>
    public class BatchResizeXyzSettings
    {
        private static readonly string ConfigPath = AcuteIni.PathOf("RhinoBatchResizeXyz.json");

        /// <summary>
        /// These defaults also apply to any property the JSON leaves out: only X is enabled, each
        /// axis is 100, the step is 10 and the anchor is centered.
        /// </summary>
        public bool UseX { get; set; } = true;
        public bool UseY { get; set; }
        public bool UseZ { get; set; }
        public double X { get; set; } = 100.0;
        public double Y { get; set; } = 100.0;
        public double Z { get; set; } = 100.0;
        public int Mode { get; set; }
        public bool Uniform { get; set; }
        public string AnchorMode { get; set; } = "Center";
        public double Step { get; set; } = 10.0;

        public static BatchResizeXyzSettings Load()
        {
            try
            {
                if (!File.Exists(ConfigPath)) return new BatchResizeXyzSettings();
                string json = File.ReadAllText(ConfigPath);
                // A JSON literal null deserializes to null, and the fallback turns it into a
                // usable default instance.
                return JsonSerializer.Deserialize<BatchResizeXyzSettings>(json) ?? new BatchResizeXyzSettings();
            }
            catch { return new BatchResizeXyzSettings(); }
        }

        public void Save()
        {
            try
            {
                string json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(ConfigPath, json);
            }
            catch { }
        }
    }
}
