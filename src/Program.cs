/*
 * Hosts the physics-aware mesh service. Main registers the operation handlers, loads geometries,
 * simulations and mesh workspaces from a JSON data file into in-memory stores, and exposes those
 * stores through dependency injection. Geometries live in ModuleManager's store, keyed by id,
 * while simulations and workspaces live in InMemoryRootRepositorySource, keyed by runtime type and
 * id. GeneratePamMeshHandler runs one request: it builds the controls, meshes and writes a
 * per-operation file when a meshing handler is present, and returns counts.
 */
namespace Melmedex.Artemis.Services.Pam
{
    using System.Collections.Concurrent;
    using System.Text.Json;

    using Melmedex.Artemis.Data.Contracts.Models;
    using Melmedex.Artemis.Data.Contracts.Repositories;
    using Melmedex.Artemis.Data.Contracts.State.Operations.Outputs;
    using Melmedex.Artemis.Geometry.Kernel;
    using Melmedex.Artemis.Mesh.Engine;
    using Melmedex.Artemis.Mesh.Module.Contracts.Handlers.Operations;
    using Melmedex.Artemis.Mesh.Pam.Contracts.Contexts;
    using Melmedex.Artemis.Mesh.Pam.Contracts.Handlers.Operations;
    using Melmedex.Artemis.Module.Contracts;
    using Melmedex.Artemis.Module.Contracts.Handlers.Operations;
    using Melmedex.Artemis.Module.Contracts.Persistence;
    using Melmedex.Artemis.Rules.Contracts;
    using Melmedex.Artemis.Rules.Contracts.RuleResults;
    using Melmedex.Artemis.Simulation.Contracts.Data.Enums;
    using Melmedex.Artemis.Simulation.Contracts.Data.Operations;

    public class Program
    {
        public static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            // Resolves a configured path against the content root. Path.Combine returns the
            // setting itself when the setting is an absolute path.
            string PathOf(string setting) => Path.Combine(builder.Environment.ContentRootPath, builder.Configuration[setting]);

            var moduleManager = new ModuleManager();
            var operations = moduleManager.OperationManager;
            operations.Register<IOperationHandler<GeneratePhysicsAwareMeshOperation>>(new GeneratePamMeshHandler());
            // Structural simulations need the "Hexahedral" backing registered below.
            // Electromagnetic3d names none, and no meshing handler is registered under a null key.
            operations.Register(new GeneratePamMeshControlsHandler("Hexahedral"), SimulationType.Structural);
            operations.Register(new GeneratePamMeshControlsHandler(null), SimulationType.Electromagnetic3d);
            operations.Register<IOperationHandler<MeshOperation>>(new HexahedralMeshHandler(), "Hexahedral");

            // The Web options read camelCase property names and match them case-insensitively.
            var data = JsonSerializer.Deserialize<PamData>(File.ReadAllText(PathOf("DataFile")), JsonSerializerOptions.Web);
            var repositories = new InMemoryRootRepositorySource();
            data.Geometries.ForEach(geometry => moduleManager.AddToStore(geometry.Id, geometry));
            data.Simulations.ForEach(simulation => repositories.Save(simulation.Id, simulation));
            data.MeshWorkspaces.ForEach(workspace => repositories.Save(workspace.Id, workspace));

            builder.Services.AddSingleton<IModuleManager>(moduleManager)
                .AddSingleton<IRootRepositorySource>(repositories)
                .AddSingleton<IFileManager>(new FileManager(PathOf("PersistedDataRoot")))
                .AddSingleton<IRuleEngine>(new RuleEngine(PamRules.All))
                .AddControllers();

            var app = builder.Build();
            app.MapControllers();
            app.Run();
        }
    }

    public record PamData(List<BoxGeometryView> Geometries, List<ArtemisSimulationEntity> Simulations, List<ArtemisMeshWorkspaceEntity> MeshWorkspaces);

    public class ModuleManager : IModuleManager
    {
        private readonly Dictionary<Guid, object> _store = new();

        public OperationManager OperationManager { get; } = new();

        /// <summary>
        /// An absent id and an item of another type both give default, which is null for reference
        /// types.
        /// </summary>
        public T? GetOrDefaultFromStore<T>(Guid id) => _store.GetValueOrDefault(id) is T found ? found : default;

        public void AddToStore(Guid id, object item) => _store[id] = item;
    }

    public class InMemoryRootRepositorySource : IRootRepositorySource
    {
        private readonly ConcurrentDictionary<(Type Type, Guid Id), object> _entities = new();

        public bool Initialized<T>(Guid id) => _entities.ContainsKey((typeof(T), id));

        /// <summary>
        /// True only for a non-null stored entity, and source is set even when the result is false.
        /// </summary>
        public bool TryGetSource<T>(Guid id, out RepositorySource<T> source) => (source = GetSource<T>(id)).Entity is not null;

        public RepositorySource<T> GetSource<T>(Guid id) => new(id, _entities.TryGetValue((typeof(T), id), out var entity) ? (T)entity : default);

        public Task DeleteSource<T>(RepositorySource<T> source) => Task.FromResult(_entities.TryRemove((typeof(T), source.Id), out _));

        /// <summary>
        /// Copied into a list, so the caller gets a snapshot that later adds and removes do not
        /// change.
        /// </summary>
        public IEnumerable<Guid> GetIds<T>() => _entities.Keys.Where(key => key.Type == typeof(T)).Select(key => key.Id).ToList();

        /// <summary>
        /// Keyed by the runtime type, so an entity saved through an interface is found only by
        /// GetSource of its exact class, such as ArtemisGeneratePamMeshOperationEntity.
        /// </summary>
        public void Save(Guid id, object entity) => _entities[(entity.GetType(), id)] = entity;
    }

    public class FileManager(string rootFolder) : IFileManager
    {
        /// <summary>
        /// Creates the module folder under the root if it is absent, on every call, and returns
        /// root/Pam/id.json for ModuleIdentifier.Pam.
        /// </summary>
        public string GetPersistedDataPath(ModuleIdentifier module, Guid id) => Path.Combine(Directory.CreateDirectory(Path.Combine(rootFolder, $"{module}")).FullName, $"{id}.json");

        /// <summary>
        /// File.Delete does nothing when the file is absent, and the path call has already made
        /// sure the folder exists.
        /// </summary>
        public void DeletePersistedData(ModuleIdentifier module, Guid id) => File.Delete(GetPersistedDataPath(module, id));
    }

    public class RuleEngine(IEnumerable<Func<IRuleContext, RuleResult>> rules) : IRuleEngine
    {
        public DtoMapper DtoMapper { get; } = new();

        /// <summary>
        /// Every rule runs with none skipped, so the report holds one result per rule, in the
        /// rules' order.
        /// </summary>
        public RuleReport Evaluate(IRuleContext context) => new(rules.Select(rule => rule(context)).ToList());
    }

    public static class PamRules
    {
        /// <summary>
        /// Each rule casts the context to PamRuleContext and accepts no other context type.
        /// ElementSizeAboveZero also fails when the workspace is null, since null &gt; 0 is false.
        /// </summary>
        public static Func<IRuleContext, RuleResult>[] All { get; } =
        [
            context => new("GeometryPresent", ((PamRuleContext)context).Geometry is not null, "A geometry is needed"),
            context => new("MeshWorkspacePresent", ((PamRuleContext)context).MeshWorkspace is not null, "A mesh workspace is needed"),
            context => new("SimulationPresent", ((PamRuleContext)context).Simulation is not null, "A simulation is needed"),
            context => new("ElementSizeAboveZero", ((PamRuleContext)context).MeshWorkspace?.ElementSize > 0, "The element size must be above zero")
        ];
    }

    public class GeneratePamMeshHandler : IOperationHandler<GeneratePhysicsAwareMeshOperation>
    {
        public async Task<object?> RunAsync(GeneratePhysicsAwareMeshOperation operation, object context)
        {
            var pamContext = (GeneratePhysicsAwareMeshContext)context;
            var controls = pamContext.ControlsHandler.CreateControls(pamContext);
            // Stays empty when there is no meshing handler, which gives counts of 0 and writes no
            // file.
            var mesh = new MeshData([], []);
            if (pamContext.GenerateMeshHandler is { } meshHandler)
            {
                // The meshing handler must return MeshData for this cast to hold.
                mesh = (MeshData)await meshHandler.RunAsync(operation, controls);
                await File.WriteAllTextAsync(pamContext.FileManager.GetPersistedDataPath(ModuleIdentifier.Pam, operation.OperationId), JsonSerializer.Serialize(mesh));
            }

            return new GeneratePhysicsAwareMeshOperationOutput(
                pamContext.ControlsHandler.RequiredMeshBacking, controls.ElementSize, [.. controls.ProtectedParts.Select(part => part.Id)], mesh.Nodes.Count, mesh.Elements.Count);
        }
    }
}
