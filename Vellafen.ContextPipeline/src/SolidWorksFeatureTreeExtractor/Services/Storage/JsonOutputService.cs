/*
 * Serializes a feature tree document or a dependency graph to indented JSON in one output folder,
 * writing a new timestamped file on each call and returning its full path. Both write methods
 * share the settings built in the constructor. They run the same steps in the same order: ensure
 * the folder, derive a base name, stamp the local time, serialize, then write.
 */
using System;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using System.Collections.Generic;
using System.IO;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Storage
{
    /// <summary>
    /// Public API: JsonOutputService
    /// </summary>
    public sealed class JsonOutputService
    {
        private readonly string _outputDir;
        private readonly JsonSerializerSettings _jsonSettings;

        /// <summary>
        /// Public API: JsonOutputService
        /// </summary>
        public JsonOutputService(string outputDir)
        {
            _outputDir = outputDir;
            // Property names come out camelCase, null-valued properties are left out, enums are
            // written as their names, and a back-reference in the object graph is skipped instead
            // of raising an error.
            _jsonSettings = new JsonSerializerSettings
            {
                Formatting = Newtonsoft.Json.Formatting.Indented,
                NullValueHandling = NullValueHandling.Ignore,
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                ContractResolver = new CamelCasePropertyNamesContractResolver(),
                Converters =
                {
                    new StringEnumConverter()
                }
            };
        }
        /// <summary>
        /// Public API: Write
        /// </summary>
        public string Write(FeatureTreeDocument doc)
        {
            // File.WriteAllText does not create missing folders, so the folder must exist first;
            // the call does nothing when the folder is already there.
            Directory.CreateDirectory(_outputDir);
            // Reading doc.Metadata.DocumentName requires doc and its Metadata to be non-null. For
            // example, "Bracket.SLDPRT" gives base name "Bracket" and a file
            // "Bracket_featureTree_yyyyMMdd_HHmmss.json". A blank name falls back to "model".
            var baseName = string.IsNullOrWhiteSpace(doc.Metadata.DocumentName)
                ? "model"
                : Path.GetFileNameWithoutExtension(doc.Metadata.DocumentName);
            // The stamp has one-second resolution, so two writes with the same base name in the
            // same second get the same path, and the later write replaces the earlier file.
            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var fileName = $"{baseName}_featureTree_{timestamp}.json";
            var filePath = Path.Combine(_outputDir, fileName);
            var json = JsonConvert.SerializeObject(doc, _jsonSettings);
            File.WriteAllText(filePath, json);

            return filePath;
        }

        /// <summary>
        /// Public API: WriteDependencyGraph
        /// Writes the dependency graph to a JSON file.
        /// </summary>
        public string WriteDependencyGraph(Dictionary<string, DependencyNode> dependencyGraph, string documentName = null)
        {
            Directory.CreateDirectory(_outputDir);
            // documentName is optional; when it is null or blank the graph file is named
            // "model_dependencies_" plus the stamp.
            var baseName = string.IsNullOrWhiteSpace(documentName)
                ? "model"
                : Path.GetFileNameWithoutExtension(documentName);
            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var fileName = $"{baseName}_dependencies_{timestamp}.json";
            var filePath = Path.Combine(_outputDir, fileName);
            var json = JsonConvert.SerializeObject(dependencyGraph, _jsonSettings);
            File.WriteAllText(filePath, json);

            return filePath;
        }
    }
}
