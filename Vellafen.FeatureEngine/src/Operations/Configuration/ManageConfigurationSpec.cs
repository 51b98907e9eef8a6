using System.Text.Json.Serialization;

namespace Vellafen.FeatureEngine.Operations.Configuration;

/// <summary>
/// Action selector for <c>manage_configuration</c>. The tool mutates
/// SolidWorks configuration state in one of three ways:
/// <para>
///   <list type="bullet">
///     <item><description><see cref="Add"/> — create a brand-new
///       configuration with the given name (and optional comment) and
///       make it the active configuration.</description></item>
///     <item><description><see cref="Activate"/> — switch the active
///       configuration to an existing one without renaming, copying, or
///       deleting anything.</description></item>
///     <item><description><see cref="Delete"/> — permanently remove an
///       existing configuration. The named configuration must exist and
///       must not be the active configuration.</description></item>
///   </list>
/// Any other action string (rename, copy, etc.) is rejected during parse.
/// </para>
/// </summary>
public enum ConfigurationAction
{
    Add,
    Activate,
    Delete
}

/// <summary>
/// Operation contract for <c>manage_configuration</c>: add a new
/// configuration and activate it, activate an existing configuration,
/// or delete an existing configuration
/// (with <c>action</c> of <c>"add"</c>, <c>"activate"</c>, or
/// <c>"delete"</c>).
///
/// <para>
/// On contact with a real SolidWorks document this op uses:
/// <list type="bullet">
///   <item><description><c>IModelDoc2.AddConfiguration3(name, comment, altName, options)</c>
///   for the add path, with <c>options</c> always 0.</description></item>
///   <item><description><c>IModelDoc2.ShowConfiguration2(name)</c>
///   for the activate path. It returns a boolean; on <c>false</c> the
///   executor checks the configuration list to tell a missing
///   configuration from a refused activation.</description></item>
///   <item><description><c>IModelDoc2.DeleteConfiguration2(name)</c>
///   for the delete path.</description></item>
///   <item><description><c>IModelDoc2.ConfigurationManager</c> for the
///   active-configuration read-back after the call.</description></item>
/// </list>
/// </para>
/// <para>
/// Name comparisons are case-insensitive: <c>"Default"</c> and
/// <c>"default"</c> are treated as the same name.
/// </para>
/// </summary>
/// <param name="Action">
/// One of <c>"add"</c>, <c>"activate"</c>, or <c>"delete"</c>.
/// Multiple aliases are accepted at parse time (see
/// <see cref="ManageConfigurationInputNormalizer"/>) so a natural "add"
/// or "create" call parses cleanly instead of erroring.
/// </param>
/// <param name="Name">
/// Required, non-empty configuration name. Names must NOT contain the
/// characters <c>\ / : * ? " &lt; &gt; | @</c>. For
/// <c>action="add"</c>, the name MUST NOT already exist; for
/// <c>action="activate"</c> / <c>action="delete"</c>, the name MUST
/// match an existing configuration.
/// </param>
/// <param name="Comment">
/// Optional. When supplied with <c>action="add"</c>, passed as the
/// <c>comment</c> argument to <c>AddConfiguration3</c>. Dropped on
/// <c>activate</c> / <c>delete</c>.
/// </param>
public sealed record ManageConfigurationSpec
{
    /// <summary>
    /// Action serialises through the default enum converter unless one is set elsewhere, since no
    /// converter is named on this property.
    /// </summary>
    [JsonPropertyName("action")]
    public ConfigurationAction Action { get; init; }

    /// <summary>
    /// Defaults to an empty string rather than null; the executor's ValidateSpec rejects that
    /// default.
    /// </summary>
    [JsonPropertyName("name")]
    public string Name { get; init; } = "";

    [JsonPropertyName("comment")]
    public string? Comment { get; init; }
}
