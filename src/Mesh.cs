/*
 * Ties mesh generation to the operation manager. Extension methods look up handlers: meshing
 * handlers by mesh backing name, the physics-aware mesh handler under a null key, and controls
 * handlers by simulation type. The records carry what a physics-aware mesh run needs, and the
 * controls handler turns a run context into GeneratePamMeshControls, the input a meshing handler
 * receives.
 */
namespace Melmedex.Artemis.Mesh.Module.Contracts.Handlers.Operations
{
    using Melmedex.Artemis.Module.Contracts.Handlers.Operations;
    using Melmedex.Artemis.Simulation.Contracts.Data.Operations;

    // Node coordinates, and the eight node indices of each hexahedron.
    public record MeshData(List<double[]> Nodes, List<int[]> Elements);

    public static class MeshOperationManagerExtensions
    {
        /// <summary>
        /// A null meshBacking finds a handler only if one was registered under a null key, and
        /// Program registers none.
        /// </summary>
        public static bool TryGetGenerateMeshHandler(this OperationManager manager, string meshBacking, out IOperationHandler<MeshOperation> handler) => manager.TryGetHandler(meshBacking, out handler);
    }
}

namespace Melmedex.Artemis.Mesh.Pam.Contracts.Contexts
{
    using Melmedex.Artemis.Data.Contracts.Views;
    using Melmedex.Artemis.Geometry.Data.Contracts.Views;
    using Melmedex.Artemis.Mesh.Pam.Contracts.Handlers.Operations;
    using Melmedex.Artemis.Module.Contracts;
    using Melmedex.Artemis.Module.Contracts.Handlers.Operations;
    using Melmedex.Artemis.Module.Contracts.Persistence;
    using Melmedex.Artemis.Rules.Contracts;
    using Melmedex.Artemis.Simulation.Contracts.Data.Operations;

    public record PamRuleContext(ILogger Logger, Guid OperationId, IGeometryView? Geometry, IMeshWorkspaceView? MeshWorkspace, ISimulationView? Simulation) : IRuleContext;

    /// <summary>
    /// GenerateMeshHandler is null when no meshing is to be done. Simulation, MeshWorkspace and
    /// Geometry may also be null, and the PAM rules check these same three on PamRuleContext.
    /// </summary>
    public record GeneratePhysicsAwareMeshContext(
        IModuleManager ModuleManager, Guid OperationId, ILogger Logger, IFileManager FileManager,
        IOperationHandler<MeshOperation>? GenerateMeshHandler, GeneratePamMeshControlsHandler ControlsHandler,
        ISimulationView? Simulation, IMeshWorkspaceView? MeshWorkspace, IGeometryView? Geometry, ISet<IPartView> ProtectedParts);
}

namespace Melmedex.Artemis.Mesh.Pam.Contracts.Handlers.Operations
{
    using Melmedex.Artemis.Data.Contracts.Models;
    using Melmedex.Artemis.Geometry.Data.Contracts.Views;
    using Melmedex.Artemis.Mesh.Pam.Contracts.Contexts;
    using Melmedex.Artemis.Module.Contracts.Handlers.Operations;
    using Melmedex.Artemis.Simulation.Contracts.Data.Enums;
    using Melmedex.Artemis.Simulation.Contracts.Data.Operations;

    public record GeneratePamMeshControls(IGeometryView Geometry, double ElementSize, ISet<IPartView> ProtectedParts);

    public record GeneratePamMeshControlsHandler(string? RequiredMeshBacking)
    {
        /// <summary>
        /// Needs context.MeshWorkspace to be non-null, while Geometry is passed on even if null.
        /// The element size comes from the workspace, and the protected parts come from the context
        /// unchanged.
        /// </summary>
        public GeneratePamMeshControls CreateControls(GeneratePhysicsAwareMeshContext context) => new(context.Geometry, context.MeshWorkspace.ElementSize, context.ProtectedParts);
    }

    public static class PamOperationManagerExtensions
    {
        public static bool TryGetGeneratePamMeshHandler(this OperationManager manager, out IOperationHandler<GeneratePhysicsAwareMeshOperation> handler) => manager.TryGetHandler(null, out handler);

        public static bool TryGetGeneratePamMeshControlsHandler(this OperationManager manager, SimulationDefinitionDto definition, out GeneratePamMeshControlsHandler handler) =>
            manager.TryGetGeneratePamMeshControlsHandler(definition.Options, out handler);

        /// <summary>
        /// The simulation type is the key, so Structural gives the handler registered under
        /// SimulationType.Structural. The boxed enum in the key is compared by value.
        /// </summary>
        public static bool TryGetGeneratePamMeshControlsHandler(this OperationManager manager, SimulationOptionsDto options, out GeneratePamMeshControlsHandler handler) =>
            manager.TryGetHandler(options.GetSimulationType(), out handler);
    }
}
