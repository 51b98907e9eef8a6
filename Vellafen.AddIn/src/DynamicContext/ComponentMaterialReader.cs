using System;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;
using SolidWorks.Interop.sldworks;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// What a material read found: the status keeps "asked and none assigned" apart from "could not ask";
/// <see cref="Detail"/> says why no name was read.
/// </summary>
internal readonly record struct ComponentMaterial(ComponentMaterialStatus Status, string? Name, string? Detail);

/// <summary>
/// Reads the material of a component's referenced part in the configuration the component uses.
/// </summary>
internal static class ComponentMaterialReader
{
    /// <summary>The configuration of the referenced document the component shows, or null when unreadable.</summary>
    internal static string? ReferencedConfiguration(IComponent2 component)
    {
        try
        {
            var configuration = component.ReferencedConfiguration;
            return string.IsNullOrWhiteSpace(configuration) ? null : configuration;
        }
        catch
        {
            return null;
        }
    }

    internal static ComponentMaterial Read(IComponent2 component)
    {
        object? referenced;
        try
        {
            referenced = component.GetModelDoc2();
        }
        catch (Exception ex)
        {
            return new ComponentMaterial(ComponentMaterialStatus.ReadFailed, null, "The component's document could not be read: " + ex.Message);
        }

        return referenced switch
        {
            null => new ComponentMaterial(ComponentMaterialStatus.DocumentNotLoaded, null,
                "The component's document is not loaded (suppressed or lightweight), so its material was not read."),
            IPartDoc part => ReadFromPart(part, ReferencedConfiguration(component) ?? ""),
            _ => new ComponentMaterial(ComponentMaterialStatus.NotAPart, null, "The component is an assembly; only parts carry a material."),
        };
    }

    /// <summary>The material assigned to a part in one configuration ("" reads the active one).</summary>
    internal static ComponentMaterial ReadFromPart(IPartDoc part, string configuration)
    {
        try
        {
            var name = part.GetMaterialPropertyName2(configuration ?? "", out _);
            return string.IsNullOrWhiteSpace(name)
                ? new ComponentMaterial(ComponentMaterialStatus.NotAssigned, null, "No material is assigned to this part.")
                : new ComponentMaterial(ComponentMaterialStatus.Assigned, name, null);
        }
        catch (Exception ex)
        {
            return new ComponentMaterial(ComponentMaterialStatus.ReadFailed, null, "SolidWorks did not return the material: " + ex.Message);
        }
    }
}
