/*
 * Keeps the process-wide, ordered list of document adapters and picks one for a file; every read
 * and write of the list goes through one lock, and callers get a snapshot copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DwgPreview.AlbeDor.Adapters
{
    internal static class CadAdapterRegistry
    {
        private static readonly object Gate = new object();
        /// <summary>
        /// Built-in adapters in lookup order, which matters because ResolveAdapter returns the
        /// first available match.
        /// </summary>
        private static readonly List<ICadDocumentAdapter> RegisteredAdapters = new List<ICadDocumentAdapter>(4)
        {
            new NativeJsonCadAdapter(),
            new ExtractionCadAdapter(),
            new CoreConsoleCadAdapter(),
            new AcadSharpCadAdapter()
        };

        public static IReadOnlyList<ICadDocumentAdapter> GetAllAdapters()
        {
            lock (Gate) { return Array.AsReadOnly(RegisteredAdapters.ToArray()); }
        }

        public static void Register(ICadDocumentAdapter adapter)
        {
            PreviewCompatibility.ThrowIfNull(adapter, nameof(adapter));
            // Inserting at the front lets a registered adapter win over built-in ones of the same
            // engine type.
            lock (Gate) { RegisteredAdapters.Insert(0, adapter); }
        }

        public static ICadDocumentAdapter ResolveAdapter(string filePath, CadEngineType? preferredEngine = null)
        {
            // A caller's engine choice wins; otherwise DWG and DXF use the configured default
            // engine names, which Enum.Parse rejects unless they name a CadEngineType member.
            CadEngineType engine = preferredEngine ?? (DrawingInput.SourceFormatOf(filePath) switch
            {
                "dwg" => (CadEngineType)Enum.Parse(typeof(CadEngineType), PreviewCapabilities.DefaultDwgEngine),
                "dxf" => (CadEngineType)Enum.Parse(typeof(CadEngineType), PreviewCapabilities.DefaultDxfEngine),
                "cad_extraction" => CadEngineType.CoreConsole,
                _ => CadEngineType.NativeJson
            });
            ICadDocumentAdapter[] adapters = GetAllAdapters().Where(adapter => adapter.EngineType == engine && adapter.CanHandle(filePath)).ToArray();
            if (adapters.Length == 0)
            {
                throw new NotSupportedException($"指定的 CAD 解析引擎 '{engine}' 未包含在 AcadSharp SDK 中，或不支持格式 '{Path.GetExtension(filePath)}'。");
            }
            List<string> reasons = new List<string>();
            foreach (ICadDocumentAdapter adapter in adapters)
            {
                // The first available adapter is returned; each unavailable one adds its reason to
                // the combined error.
                if (adapter.IsAvailable(out string unavailabilityReason)) return adapter;
                reasons.Add(adapter.Name + ": " + unavailabilityReason);
            }
            throw new NotSupportedException("指定的 CAD 解析引擎不可用：" + string.Join("; ", reasons));
        }
    }
}
