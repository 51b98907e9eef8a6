/*
 * Reads tool definitions from JSON files in a fixed list of subdirectories under a base directory.
 * LoadAllTools skips missing directories and logs and skips any file that fails, so one bad file
 * does not stop the rest from loading. LoadToolFromFile returns null for a missing file and
 * rethrows parse errors after logging them. The parameterless constructor points at
 * Core/Registry/SolidWorksAPI beside the executing assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Vellafen.AddIn.Utils;

namespace Vellafen.AddIn.Core.Registry
{
    public class RegistryLoader
    {
        /// <summary>
        /// Known black-box tool registry subdirectories under Registry/SolidWorksAPI/.
        /// Add a new subdirectory here to have it loaded automatically.
        /// </summary>
        private static readonly string[] ToolSubdirectories =
        {
            "SketchOperations",
        };

        /// <summary>
        /// There is no null check. A null path makes Directory.Exists return false, so LoadAllTools
        /// logs a warning and returns an empty list.
        /// </summary>
        private readonly string _registryBasePath;

        public RegistryLoader() : this(DefaultRegistryBasePath()) { }

        public RegistryLoader(string registryBasePath)
        {
            _registryBasePath = registryBasePath;
        }

        /// <summary>
        /// Load all tool definitions from the registry
        /// </summary>
        public List<ToolDefinition> LoadAllTools()
        {
            var tools = new List<ToolDefinition>();

            if (!Directory.Exists(_registryBasePath))
            {
                Logger.Warn($"Registry directory not found: {_registryBasePath}");
                return tools;
            }

            // Scan every known tool subdirectory for JSON definitions
            foreach (var subDir in ToolSubdirectories)
            {
                var dir = Path.Combine(_registryBasePath, subDir);
                if (!Directory.Exists(dir))
                    continue;

                // Only .json files directly in each subdirectory are read, with no recursion into
                // nested folders.
                var files = Directory.GetFiles(dir, "*.json");
                foreach (var file in files)
                {
                    try
                    {
                        var tool = LoadToolFromFile(file);
                        // A null result means the file disappeared before reading or its JSON was
                        // the literal null. Either way it is skipped without an error.
                        if (tool != null)
                        {
                            tools.Add(tool);
                            Logger.Debug($"Loaded tool: {tool.ToolId} from {file}");
                        }
                    }
                    catch (Exception ex)
                    {
                        // This catch receives both I/O failures and the parse errors that
                        // LoadToolFromFile rethrows, so a single file's failure is logged and the
                        // loop moves on.
                        Logger.Error($"Failed to load tool from {file}", ex);
                    }
                }
            }

            Logger.Info($"Loaded {tools.Count} tools from registry");
            return tools;
        }

        /// <summary>
        /// Load a single tool definition from JSON file
        /// </summary>
        public ToolDefinition LoadToolFromFile(string filePath)
        {
            if (!File.Exists(filePath))
            {
                Logger.Warn($"Registry file not found: {filePath}");
                return null;
            }

            var json = File.ReadAllText(filePath);
            try
            {
                return JsonConvert.DeserializeObject<ToolDefinition>(json);
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to deserialize tool from {filePath}", ex);
                // The error is rethrown after logging, so direct callers see the exception and
                // LoadAllTools can log the failing file and continue.
                throw;
            }
        }

        private static string DefaultRegistryBasePath()
        {
            // AppContext.BaseDirectory is used only when GetDirectoryName yields null for the
            // assembly location.
            var baseDir = Path.GetDirectoryName(
                              Assembly.GetExecutingAssembly().Location)
                          ?? AppContext.BaseDirectory;
            return Path.Combine(baseDir, "Core", "Registry", "SolidWorksAPI");
        }
    }
}
