/*
 * Defines simulation types, physics regions with their conditions, and the mesh operations the
 * service runs. GeneratePhysicsAwareMeshOperation extends MeshOperation, so it can be passed to a
 * handler of MeshOperation.
 */
namespace Melmedex.Artemis.Simulation.Contracts.Data.Enums
{
    using System.Text.Json.Serialization;

    using Melmedex.Artemis.Data.Contracts.Models;

    /// <summary>
    /// Read and written by name, for example "Structural", in the simulation JSON.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum SimulationType
    {
        Structural,
        Electromagnetic3d
    }

    public static class SimulationOptionsExtensions
    {
        public static SimulationType GetSimulationType(this SimulationOptionsDto options) => options.SimulationType;
    }
}

namespace Melmedex.Artemis.Simulation.Contracts.Data.Objects.Physics
{
    using System.Text.Json.Serialization;

    public record PhysicsRegionDto(Dictionary<string, PhysicsConditionDto> PhysicsConditions);

    public record PhysicsConditionDto(PhysicsBaseDefinitionDto BaseDefinition);

    // A base definition without "$type" is a condition of another kind.
    [JsonDerivedType(typeof(PhysicsLocationBoundaryDto), "locationBoundary")]
    public class PhysicsBaseDefinitionDto
    {
    }

    /// <summary>
    /// Deserialized through its constructor when "$type" is "locationBoundary", with the JSON
    /// location property bound to the location parameter.
    /// </summary>
    public class PhysicsLocationBoundaryDto(List<string> location) : PhysicsBaseDefinitionDto
    {
        public List<string> Location => location;
    }
}

namespace Melmedex.Artemis.Simulation.Contracts.Data.Operations
{
    public class MeshOperation
    {
        public Guid OperationId { get; set; }
    }

    public class GeneratePhysicsAwareMeshOperation : MeshOperation
    {
        public Guid SimulationSnapshotId { get; set; }
        public Guid MeshWorkspaceId { get; set; }
    }
}
