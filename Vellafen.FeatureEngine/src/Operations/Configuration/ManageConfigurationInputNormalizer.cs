using System.Text.Json;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Serialization;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Operations.Configuration;

/// <summary>
/// Normalizes the JSON body of a <c>manage_configuration</c> request
/// into a typed <see cref="ManageConfigurationSpec"/> and performs the
/// input checks that need no document.
///
/// <para>Accepted top-level fields (any subset; case-insensitive):</para>
/// <list type="bullet">
///   <item><description><c>action</c> / <c>op</c> / <c>operation</c> /
///   <c>mode</c> / <c>command</c> / <c>verb</c> / <c>task</c> /
///   <c>type</c> — the verb. Aliases:
///   add | create | new | addconfiguration | add_configuration |
///   createconfiguration | create_configuration | newconfiguration |
///   new_configuration (-> <see cref="ConfigurationAction.Add"/>);
///   activate | show | switch | switchto | switch_to | select | set |
///   setactive | set_active | makeactive | make_active | use | open
///   (-> <see cref="ConfigurationAction.Activate"/>);
///   delete | remove | del | deleteconfiguration | delete_configuration |
///   removeconfiguration | remove_configuration
///   (-> <see cref="ConfigurationAction.Delete"/>).</description></item>
///   <item><description><c>name</c> — required. Also accepts
///   <c>configName</c>, <c>config_name</c>, <c>configname</c>,
///   <c>configuration</c>, <c>configurationName</c>,
///   <c>configuration_name</c>, <c>config</c>, <c>newName</c>,
///   <c>new_name</c>, <c>value</c>.</description></item>
///   <item><description><c>comment</c> — optional, add only. Also
///   accepts <c>description</c>, <c>note</c>, <c>notes</c>,
///   <c>desc</c>, <c>remark</c>.</description></item>
/// </list>
///
/// <para><b>Validation rules</b> (configuration names):</para>
/// <list type="bullet">
///   <item><description>Name is required for every action.</description></item>
///   <item><description>Name must not contain <c>\ / : * ? " &lt; &gt; |
///   @</c> — SolidWorks rejects these as configuration names.</description></item>
///   <item><description>The comment is kept only for <c>add</c>.</description></item>
/// </list>
///
/// <para>This normalizer is side-effect free and makes no SolidWorks
/// COM calls; document-state checks happen in the executor.</para>
/// </summary>
public static class ManageConfigurationInputNormalizer
{
    /// <summary>
    /// The first key in document order that matches any alias set decides that field; each set uses
    /// ordinal case-insensitive matching.
    /// </summary>
    private static readonly HashSet<string> ActionKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "action", "op", "operation", "mode", "command", "verb", "task", "type"
    };

    private static readonly HashSet<string> NameKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "name", "configName", "config_name", "configname", "configuration",
        "configurationName", "configuration_name", "config", "newName", "new_name", "value"
    };

    private static readonly HashSet<string> CommentKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "comment", "description", "note", "notes", "desc", "remark"
    };

    /// <summary>
    /// Case-insensitive lookup means camelCase entries like "switchTo" also match "switchto" and
    /// "SWITCHTO", so only one spelling of each is needed per separator style.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, ConfigurationAction> ActionNames =
        new Dictionary<string, ConfigurationAction>(StringComparer.OrdinalIgnoreCase)
        {
            // ----- Add synonyms -------------------------------------------
            ["add"] = ConfigurationAction.Add,
            ["create"] = ConfigurationAction.Add,
            ["new"] = ConfigurationAction.Add,
            ["addConfiguration"] = ConfigurationAction.Add,
            ["add_configuration"] = ConfigurationAction.Add,
            ["createConfiguration"] = ConfigurationAction.Add,
            ["create_configuration"] = ConfigurationAction.Add,
            ["newConfiguration"] = ConfigurationAction.Add,
            ["new_configuration"] = ConfigurationAction.Add,

            // ----- Activate synonyms --------------------------------------
            ["activate"] = ConfigurationAction.Activate,
            ["show"] = ConfigurationAction.Activate,
            ["switch"] = ConfigurationAction.Activate,
            ["switch_to"] = ConfigurationAction.Activate,
            ["switchTo"] = ConfigurationAction.Activate,
            ["select"] = ConfigurationAction.Activate,
            ["set"] = ConfigurationAction.Activate,
            ["set_active"] = ConfigurationAction.Activate,
            ["setActive"] = ConfigurationAction.Activate,
            ["make_active"] = ConfigurationAction.Activate,
            ["makeActive"] = ConfigurationAction.Activate,
            ["use"] = ConfigurationAction.Activate,
            ["open"] = ConfigurationAction.Activate,

            // ----- Delete synonyms ----------------------------------------
            ["delete"] = ConfigurationAction.Delete,
            ["remove"] = ConfigurationAction.Delete,
            ["del"] = ConfigurationAction.Delete,
            ["deleteConfiguration"] = ConfigurationAction.Delete,
            ["delete_configuration"] = ConfigurationAction.Delete,
            ["removeConfiguration"] = ConfigurationAction.Delete,
            ["remove_configuration"] = ConfigurationAction.Delete,
        };

    /// <summary>
    /// SolidWorks configuration names cannot contain any of these
    /// characters.
    /// </summary>
    private static readonly char[] InvalidNameChars = { '\\', '/', ':', '*', '?', '"', '<', '>', '|', '@' };

    /// <summary>
    /// Parses, validates, and normalizes a raw request body. Emits a
    /// <c>ValidationFailed</c> for empty input and a
    /// <c>PreconditionFailed</c> for a missing or unknown action, a
    /// missing name, or a name with invalid characters. The executor
    /// MUST NOT be called when an error is returned.
    /// </summary>
    public static (ManageConfigurationSpec? Spec, OperationResult? Error) Parse(string inputJson)
    {
        // Whitespace-only input is refused here as ValidationFailed, before any JSON parse, so it
        // never reaches the PreconditionFailed paths below.
        if (string.IsNullOrWhiteSpace(inputJson))
        {
            return (null,
                OperationResult.ValidationFailed(
                    "manage_configuration received empty input. Required: action " +
                    "('add', 'activate', or 'delete') and name. Optional (add only): comment."));
        }

        if (!ToolInputDocument.TryParse(
            inputJson,
            "manage_configuration",
            out var doc,
            out OperationResult? parseError))
        {
            return (null, parseError);
        }

        // The parsed JsonDocument is disposed when this block ends, so no JsonElement may be kept
        // past it; only strings are copied out.
        using (doc)
        {
            var root = doc.RootElement;

            string? rawAction = null;
            ConfigurationAction? action = null;
            string? rawName = null;
            string? rawComment = null;

            foreach (var prop in root.EnumerateObject())
            {
                var name = prop.Name;

                // Once a recognised action is found later action keys are skipped, but an
                // unrecognised value does not stop the scan, so {"type":"x","action":"add"} still
                // parses as add.
                if (action is null && ActionKeys.Contains(name))
                {
                    // rawAction keeps the last unrecognised value seen, which is the text echoed
                    // back in the error.
                    rawAction = JsonScalarReader.ReadString(prop.Value)?.Trim();
                    if (!string.IsNullOrWhiteSpace(rawAction) &&
                        ActionNames.TryGetValue(rawAction, out var parsedAction))
                    {
                        action = parsedAction;
                    }
                }
                else if (rawName is null && NameKeys.Contains(name))
                {
                    // JsonScalarReader.ReadString may give null for values it cannot read as text;
                    // null and blank both count as no name.
                    var str = JsonScalarReader.ReadString(prop.Value);
                    if (!string.IsNullOrWhiteSpace(str))
                    {
                        rawName = str.Trim();
                    }
                }
                else if (rawComment is null && CommentKeys.Contains(name))
                {
                    var str = JsonScalarReader.ReadString(prop.Value);
                    if (!string.IsNullOrWhiteSpace(str))
                    {
                        rawComment = str.Trim();
                    }
                }
            }

            if (action is null)
            {
                // Tells "no action key at all" apart from "an action value that matched no alias".
                var actionDisplay = string.IsNullOrWhiteSpace(rawAction)
                    ? "none provided"
                    : $"'{rawAction}'";

                return (null,
                    OperationResult.PreconditionFailed(
                        $"manage_configuration requires a valid 'action' ({actionDisplay}). " +
                        $"Use action='add' to create a new configuration, action='activate' " +
                        $"to switch to an existing one, or action='delete' to remove an " +
                        $"existing one. To RENAME a configuration, use the rename tool instead.",
                        resolution:
                            "Example: manage_configuration(action=\"add\", name=\"Large\"), " +
                            "manage_configuration(action=\"activate\", name=\"Default\"), or " +
                            "manage_configuration(action=\"delete\", name=\"Large\")."));
            }

            if (string.IsNullOrWhiteSpace(rawName))
            {
                var missingNameMessage =
                    "manage_configuration requires a configuration 'name'.";

                if (action == ConfigurationAction.Add)
                {
                    return (null,
                        OperationResult.PreconditionFailed(
                            missingNameMessage,
                            resolution:
                                "Example: manage_configuration(action=\"add\", name=\"Large\")."));
                }

                // The example verb follows the parsed action, so a delete request gets a delete
                // example and anything else gets activate.
                return (null,
                    OperationResult.PreconditionFailed(
                        missingNameMessage,
                        resolution:
                            $"Example: manage_configuration(action=\"{(action == ConfigurationAction.Delete ? "delete" : "activate")}\", name=\"Default\"). " +
                            "Call list_configurations() to see existing names."));
            }

            // SolidWorks name-validity guard: give a clean structured
            // refusal up front rather than letting the COM call fail.
            var nameInvalidCharIdx = rawName.IndexOfAny(InvalidNameChars);
            if (nameInvalidCharIdx >= 0)
            {
                return (null,
                    OperationResult.PreconditionFailed(
                        $"Configuration name '{rawName}' contains an invalid character " +
                        $"'{rawName[nameInvalidCharIdx]}'. SolidWorks configuration names " +
                        $"cannot contain: \\ / : * ? \" < > | @",
                        resolution:
                            "Choose a name without special characters (letters, digits, " +
                            "spaces, dashes and underscores are fine)."));
            }

            // The trim here repeats the one at capture; Comment is dropped for activate and delete
            // even when the caller sent one.
            return (new ManageConfigurationSpec
            {
                Action = action.Value,
                Name = rawName.Trim(),
                Comment = action == ConfigurationAction.Add ? rawComment : null
            }, null);
        }
    }
}
