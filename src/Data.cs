/*
 * Holds the data contracts of the mesh service: stored entities, the read-only views handed to the
 * rest of the code, a repository abstraction and small helpers. Simulation and mesh workspace
 * entities implement ISimulationView and IMeshWorkspaceView. RepositoryViewExtensions turns a
 * repository lookup by id into one of those views, or null when nothing is stored.
 * CompoundObjectProvider answers compound object lookups from a simulation view first and a mesh
 * workspace view second.
 */
namespace Melmedex.Artemis.Data.Contracts.Models
{
    using Melmedex.Artemis.Data.Contracts.State.Operations;
    using Melmedex.Artemis.Data.Contracts.Views;
    using Melmedex.Artemis.Simulation.Contracts.Data.Enums;
    using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Physics;

    public class ArtemisMeshWorkspaceEntity : IMeshWorkspaceView
    {
        public Guid Id { get; set; }
        public double ElementSize { get; set; }
        /// <summary>
        /// Maps a compound object id to its member ids, and starts empty rather than null.
        /// </summary>
        public Dictionary<string, List<string>> CompoundObjects { get; set; } = new();
    }

    /// <summary>
    /// Definition is what GetSimulationView hands out as the simulation's ISimulationView.
    /// </summary>
    public record ArtemisSimulationEntity(Guid Id, SimulationDefinitionDto Definition);

    public class SimulationDefinitionDto : ISimulationView
    {
        public SimulationOptionsDto Options { get; set; }
        public Dictionary<string, PhysicsRegionDto> PhysicsRegions { get; set; } = new();
        public Dictionary<string, List<string>> CompoundObjects { get; set; } = new();
    }

    public record SimulationOptionsDto(SimulationType SimulationType);

    public class ArtemisGeneratePamMeshOperationEntity : IOperationEntity
    {
        public Guid Id { get; set; }
        /// <summary>
        /// Null until the run ends, then the operation output, or the mapped error when the run
        /// throws.
        /// </summary>
        public object? Result { get; set; }
    }
}

namespace Melmedex.Artemis.Data.Contracts.Queries
{
    using Melmedex.Artemis.Data.Contracts.Models;

    // The in-memory store holds whole entities, so an include loads nothing more.
    public class EntityQuery<T>
    {
    }

    public static class QueryExtensions
    {
        public static EntityQuery<ArtemisSimulationEntity> IncludeSimulationOptions(this EntityQuery<ArtemisSimulationEntity> query) => query;

        public static EntityQuery<ArtemisGeneratePamMeshOperationEntity> IncludeResult(this EntityQuery<ArtemisGeneratePamMeshOperationEntity> query) => query;
    }
}

namespace Melmedex.Artemis.Data.Contracts.Repositories
{
    using Melmedex.Artemis.Data.Contracts.Queries;

    public record RepositorySource<T>(Guid Id, T Entity)
    {
        /// <summary>
        /// The query is not applied, and the stored entity comes back as it is, null included.
        /// </summary>
        public T GetRoot(Func<EntityQuery<T>, EntityQuery<T>> query) => Entity;

        /// <summary>
        /// True only when Entity is non-null and id equals this source's Id. The out entity is set
        /// to Entity either way, so a false result can still leave it non-null.
        /// </summary>
        public bool TryGetOne(Guid id, out T entity, Func<EntityQuery<T>, EntityQuery<T>> queryChain = null) => (entity = Entity) is not null && id == Id;
    }

    public interface IRootRepositorySource
    {
        bool Initialized<T>(Guid id);

        bool TryGetSource<T>(Guid id, out RepositorySource<T> source);

        RepositorySource<T> GetSource<T>(Guid id);

        Task DeleteSource<T>(RepositorySource<T> source);

        IEnumerable<Guid> GetIds<T>();

        void Save(Guid id, object entity);
    }
}

namespace Melmedex.Artemis.Data.Contracts.RuleResults
{
    public record RuleResultDto
    {
        public string Name { get; init; }
        public bool Passed { get; init; }
        public string Message { get; init; }
    }
}

namespace Melmedex.Artemis.Data.Contracts.State.Operations
{
    public interface IOperationEntity
    {
        Guid Id { get; set; }

        object? Result { get; set; }
    }
}

namespace Melmedex.Artemis.Data.Contracts.State.Operations.Exceptions
{
    using Melmedex.Artemis.Rules.Contracts.RuleResults;

    public static class ExceptionExtensions
    {
        /// <summary>
        /// Uses the exception's type name as the rule name and marks the result failed. For
        /// example, an InvalidOperationException gives Name "InvalidOperationException", Passed
        /// false and the exception's message.
        /// </summary>
        public static RuleResult ToRuleResult(this Exception exception) => new(exception.GetType().Name, false, exception.Message);
    }
}

namespace Melmedex.Artemis.Data.Contracts.State.Operations.Outputs
{
    public record GeneratePhysicsAwareMeshOperationOutput(string? MeshBacking, double ElementSize, List<string> ProtectedPartIds, int NodeCount, int ElementCount);
}

namespace Melmedex.Artemis.Data.Contracts.Util
{
    using Melmedex.Artemis.Data.Contracts.Views;

    public class CompoundObjectProvider(ISimulationView simulationView, IMeshWorkspaceView? meshWorkspaceView)
    {
        /// <summary>
        /// The simulation's dictionary is checked first, so an id defined in both gives the
        /// simulation's members. The workspace is tried only on a miss, and with a null workspace
        /// the miss is final and members is null.
        /// </summary>
        public bool TryGetMembers(string id, out List<string> members) =>
            simulationView.CompoundObjects.TryGetValue(id, out members) || (meshWorkspaceView?.CompoundObjects.TryGetValue(id, out members) ?? false);
    }
}

namespace Melmedex.Artemis.Data.Contracts.Views
{
    using Melmedex.Artemis.Data.Contracts.Models;
    using Melmedex.Artemis.Data.Contracts.Queries;
    using Melmedex.Artemis.Data.Contracts.Repositories;
    using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Physics;

    public interface ISimulationView
    {
        SimulationOptionsDto Options { get; }

        Dictionary<string, PhysicsRegionDto> PhysicsRegions { get; }

        Dictionary<string, List<string>> CompoundObjects { get; }
    }

    public interface IMeshWorkspaceView
    {
        double ElementSize { get; }

        Dictionary<string, List<string>> CompoundObjects { get; }
    }

    public static class RepositoryViewExtensions
    {
        /// <summary>
        /// Returns the stored simulation's Definition, not the entity, or null when no
        /// ArtemisSimulationEntity is stored under id.
        /// </summary>
        public static ISimulationView? GetSimulationView(this IRootRepositorySource repositories, Guid id) =>
            repositories.TryGetSource<ArtemisSimulationEntity>(id, out var source) ? source.GetRoot(query => query.IncludeSimulationOptions()).Definition : null;

        public static IMeshWorkspaceView? GetMeshWorkspaceView(this IRootRepositorySource repositories, Guid id) =>
            repositories.TryGetSource<ArtemisMeshWorkspaceEntity>(id, out var source) ? source.Entity : null;
    }
}
