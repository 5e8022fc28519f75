/*
 * An ASP.NET Core controller under the "pam" route that validates, starts, runs to completion,
 * reads, deletes and lists physics aware meshing operations. Validate loads the geometry, mesh
 * workspace and simulation, builds a PamRuleContext and has the PAM mesh handler run the rule
 * engine over it. The start and run endpoints both go through TryStartPamOperationAsync, which
 * chains context creation, handler lookup, rule validation and saving the output as an
 * ArtemisGeneratePamMeshOperationEntity before starting the operation through the module manager.
 * The get, delete and list endpoints then work on those saved entities, and GetProtectedTopology
 * feeds the new context the parts that boundary physics conditions refer to.
 */
namespace Melmedex.Artemis.Services.Pam.Controllers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    using Melmedex.Artemis.Data.Contracts.Models;
    using Melmedex.Artemis.Data.Contracts.Queries;
    using Melmedex.Artemis.Data.Contracts.Repositories;
    using Melmedex.Artemis.Data.Contracts.RuleResults;
    using Melmedex.Artemis.Data.Contracts.State.Operations;
    using Melmedex.Artemis.Data.Contracts.State.Operations.Exceptions;
    using Melmedex.Artemis.Data.Contracts.State.Operations.Outputs;
    using Melmedex.Artemis.Data.Contracts.Util;
    using Melmedex.Artemis.Data.Contracts.Views;
    using Melmedex.Artemis.Geometry.Data.Contracts.Views;
    using Melmedex.Artemis.Mesh.Module.Contracts.Handlers.Operations;
    using Melmedex.Artemis.Mesh.Pam.Contracts.Contexts;
    using Melmedex.Artemis.Mesh.Pam.Contracts.Handlers.Operations;
    using Melmedex.Artemis.Module.Contracts;
    using Melmedex.Artemis.Module.Contracts.Handlers.Operations;
    using Melmedex.Artemis.Module.Contracts.Handlers.Operations.Request;
    using Melmedex.Artemis.Module.Contracts.Persistence;
    using Melmedex.Artemis.Rules.Contracts;
    using Melmedex.Artemis.Rules.Contracts.RuleResults;
    using Melmedex.Artemis.Simulation.Contracts.Data.Enums;
    using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Physics;
    using Melmedex.Artemis.Simulation.Contracts.Data.Operations;

    using Microsoft.AspNetCore.Mvc;
    using Microsoft.Extensions.Logging;

    /// <summary>
    /// Holds no per-request state of its own; every endpoint works only through the injected
    /// services below, so requests share only what those services share.
    /// </summary>
    [ApiController]
    [ApiConventionType(typeof(DefaultApiConventions))]
    [Route("pam")]
    public class PhysicsAwareMeshController : ControllerBase
    {
        private readonly IRootRepositorySource _repositories;
        private readonly IFileManager _rootFileManager;
        private readonly ILogger<PhysicsAwareMeshController> _logger;
        private readonly IModuleManager _moduleManager;
        private readonly IRuleEngine _ruleEngine;

        /// <summary>
        /// Stores the injected services unchanged; the file manager is kept as _rootFileManager and
        /// is also handed to the operation builder's Start call.
        /// </summary>
        public PhysicsAwareMeshController(
            IModuleManager moduleManager,
            IRootRepositorySource repositories,
            ILogger<PhysicsAwareMeshController> logger,
            IFileManager fileManager,
            IRuleEngine ruleEngine)
        {
            _moduleManager = moduleManager;
            _repositories = repositories;
            _logger = logger;
            _rootFileManager = fileManager;
            _ruleEngine = ruleEngine;
        }

        /// <summary>
        /// Returns rule results as DTOs, not a pass or fail flag; operationId is optional and
        /// defaults to Guid.Empty.
        /// </summary>
        [HttpGet("validate")]
        public ActionResult<IEnumerable<RuleResultDto>> Validate(Guid meshWorkspaceId, Guid geometryId, Guid simulationId, Guid operationId = default)
        {
            // The PAM handler lookup comes first, so when meshing is unavailable no geometry view
            // is opened and no repository is touched.
            if (!_moduleManager.OperationManager.TryGetGeneratePamMeshHandler(out var generatePhysicsAwareMeshHandler))
            {
                return BadRequest("Physics Aware Meshing is not currently available");
            }

            // The using block disposes the geometry view on every return below, including each
            // early BadRequest after the view was obtained.
            using (var geometryView = _moduleManager.GetOrDefaultFromStore<IGeometryView>(geometryId))
            {
                if (geometryView is null)
                {
                    return BadRequest($"No geometry found for id {geometryId}");
                }

                // This only checks that the workspace exists; its view is fetched later, once all
                // the other checks have passed.
                if (!_repositories.Initialized<ArtemisMeshWorkspaceEntity>(meshWorkspaceId))
                {
                    return BadRequest($"No mesh workspace found for id {meshWorkspaceId}");
                }

                if (!_repositories.TryGetSource<ArtemisSimulationEntity>(simulationId, out var simulationSource))
                {
                    return BadRequest($"No simulation found for id {simulationId}");
                }

                // The root is queried with simulation options included, and the Definition taken
                // from it selects the controls handler below.
                var simulation = simulationSource.GetRoot(query => query.IncludeSimulationOptions());

                // Here the controls handler is looked up from the simulation root's Definition,
                // while TryStartPamOperationAsync looks it up from simulationView.Options.
                if (!_moduleManager.OperationManager.TryGetGeneratePamMeshControlsHandler(simulation.Definition, out var generatePamMeshControlsHandler))
                {
                    return BadRequest("The selected simulation's physics type does not support Physics Aware Meshing");
                }

                // A null RequiredMeshBacking means the controls handler needs no underlying mesh
                // generator, so the availability check only runs when a backing is named.
                var meshBacking = generatePamMeshControlsHandler.RequiredMeshBacking;
                if (meshBacking is not null && !_moduleManager.OperationManager.TryGetGenerateMeshHandler(meshBacking, out _))
                {
                    return BadRequest("The mesh backing required for the simulation's Physics Aware Meshing is not available");
                }

                var meshWorkspaceView = _repositories.GetMeshWorkspaceView(meshWorkspaceId);
                var simulationView = _repositories.GetSimulationView(simulationId);

                // An empty id is replaced so the rule context always carries a non-empty operation
                // id; the generated id is used only inside this validation call.
                if (operationId == Guid.Empty)
                {
                    operationId = Guid.NewGuid();
                }

                var context = new PamRuleContext(_logger, operationId, geometryView, meshWorkspaceView, simulationView);

                // Failed rules come back as entries in the report, so this endpoint answers 200
                // with the results rather than a BadRequest.
                var report = generatePhysicsAwareMeshHandler.Validate(_ruleEngine, context);

                return Ok(report.ToDtos());
            }
        }

        /// <summary>
        /// Runs Physics Aware Meshing using the data in the request, and returns the operation id.
        /// Aborts if another Physics Aware Meshing operation is in progress.
        /// </summary>
        /// <param name="meshWorkspaceId">Id of mesh workspace to use for meshing.</param>
        /// <param name="geometryId">Id of geometry to mesh.</param>
        /// <param name="simulationId">Id of the simulation which contains the mesh options.</param>
        /// <param name="operationId">Id for this operation.</param>
        /// <returns>Operation id which can be queried for completion.</returns>
        [HttpPost("start")]
        public async Task<ActionResult<Guid>> StartGenerateMeshAsync(
            Guid meshWorkspaceId,
            Guid geometryId,
            Guid simulationId,
            Guid operationId)
        {
            // Starts the operation without waiting for it to finish; the active operation is
            // discarded and the caller's own operationId is echoed back on success.
            var (result, _) = await TryStartPamOperationAsync(meshWorkspaceId, geometryId, simulationId, operationId);

            // Any failure code other than None is returned as the BadRequest body, so the client
            // sees which check stopped the start.
            return result switch
            {
                OperationRequestFailureCode.None => Ok(operationId),
                _ => BadRequest(result)
            };
        }

        /// <summary>
        /// Runs Physics Aware Meshing using the data in the request, and returns the operation id.
        /// Waits until meshing completes and returns an indication of success or failure.
        /// Aborts if another Physics Aware Meshing operation is in progress.
        /// </summary>
        /// <param name="meshWorkspaceId">Id of mesh workspace to use for meshing.</param>
        /// <param name="geometryId">Id of geometry to mesh.</param>
        /// <param name="simulationId">Id of the simulation which contains the mesh options.</param>
        /// <param name="operationId">Id for this operation.</param>
        /// <returns>Indication of meshing success or failure along with mesh operation id.</returns>
        [HttpPost("run")]
        public async Task<ActionResult<Guid>> GenerateMeshAsync(
            Guid meshWorkspaceId,
            Guid geometryId,
            Guid simulationId,
            Guid operationId)
        {
            // The try covers both starting and awaiting the operation, so a failure in either path
            // ends in the same "Mesh was aborted" response.
            try
            {
                var (result, activeOperation) = await TryStartPamOperationAsync(meshWorkspaceId, geometryId, simulationId, operationId);

                // A None code with no active operation is treated as a failure as well, because
                // there would be nothing to await.
                if (result is not OperationRequestFailureCode.None || activeOperation is null)
                {
                    return BadRequest(result);
                }

                // Awaiting the operation's task rethrows any exception from the meshing run, and
                // the catch below handles it.
                await activeOperation.Task;
            }
            catch (Exception ex)
            {
                // The null-conditional call keeps the catch block from throwing again when no
                // logger was injected.
                _logger?.LogError(ex, "Generate PAM Mesh failed.");
                return BadRequest("Mesh was aborted");
            }

            return Ok(operationId);
        }

        /// <summary>
        /// Gets the operation output for the given operation id.
        /// </summary>
        /// <param name="operationId">Id of the mesh operation.</param>
        /// <returns>Mesh output associated with the operation id.</returns>
        [HttpGet("{operationId}")]
        public async Task<ActionResult<GeneratePhysicsAwareMeshOperationOutput>> GetAsync(Guid operationId)
        {
            // IncludeResult is added to the query chain so that the entity's Result is loaded for
            // the type check below.
            if (_repositories.GetSource<ArtemisGeneratePamMeshOperationEntity>(operationId).TryGetOne(
                operationId,
                out var pamMeshOperation,
                queryChain: source => source.IncludeResult()))
            {

                // A found operation whose Result is null or of another type falls through to the
                // same "not found" BadRequest as a missing id.
                if (pamMeshOperation.Result is GeneratePhysicsAwareMeshOperationOutput output)
                {
                    return Ok(output);
                }
            }

            return BadRequest("Could not find operation requested");
        }

        /// <summary>
        ///  This will remove the operation entry from the repository and the saved blob from storage.
        ///  but it will not remove the transient results created, which should work with a run.
        /// </summary>
        /// <param name="operationId">Id of operation to delete.</param>
        /// <returns>Status code of 200 with Guid if successful else a status code of 404 with message if not.</returns>
        [HttpDelete]
        public async Task<ActionResult> DeleteAsync(Guid operationId)
        {
            // An unknown id yields 404, and nothing is deleted from file storage or the
            // repository.
            if (!_repositories.TryGetSource<ArtemisGeneratePamMeshOperationEntity>(operationId, out var source))
            {
                return NotFound("Mesh does not exist");
            }

            // The persisted PAM data for the operation is removed first, then the repository
            // entry; transient results made during the run are left in place.
            _rootFileManager.DeletePersistedData(ModuleIdentifier.Pam, operationId);

            await _repositories.DeleteSource(source);

            return Ok(operationId);
        }

        /// <summary>
        /// Retrieves all MeshOperation Ids.
        /// </summary>
        /// <returns>Status code of 200 with Guids.</returns>
        [HttpGet]
        public async Task<ActionResult<IEnumerable<Guid>>> GetAllAsync()
        {
            // Lists the ids of every stored PAM mesh operation entity, whatever state or result
            // each one has.
            var allMeshOperationIds = _repositories.GetIds<ArtemisGeneratePamMeshOperationEntity>();

            return Ok(allMeshOperationIds);
        }

        /// <summary>
        /// Builds the operation definition and runs it through the request builder; the result
        /// pairs a failure code with the active operation, which callers read as (result,
        /// activeOperation).
        /// </summary>
        private async Task<OperationRequestStartResult<GeneratePhysicsAwareMeshOperation>> TryStartPamOperationAsync(
            Guid meshWorkspaceId,
            Guid geometryId,
            Guid simulationId,
            Guid operationId)
        {
            // The simulation id is stored as SimulationSnapshotId, and the geometry id goes only
            // into the context built below, not into the definition.
            var operationDefinition = new GeneratePhysicsAwareMeshOperation
            {
                OperationId = operationId,
                SimulationSnapshotId = simulationId,
                MeshWorkspaceId = meshWorkspaceId
            };

            return await new OperationRequestBuilder<GeneratePhysicsAwareMeshOperation, GeneratePhysicsAwareMeshContext>(operationDefinition)
                .WithContext(builder =>
                {
                    var simulationView = _repositories.GetSimulationView(simulationId);
                    var meshWorkspaceView = _repositories.GetMeshWorkspaceView(meshWorkspaceId);
                    var geometryView = builder.GetGeometryViewSafe(geometryId);

                    // A physics type without a controls handler ends context creation with
                    // NotSupportedException, so no context is built.
                    if (!_moduleManager.OperationManager.TryGetGeneratePamMeshControlsHandler(simulationView.Options, out var generatePamMeshControlsHandler))
                    {
                        throw new NotSupportedException("The selected simulation's physics type does not support Physics Aware Meshing");
                    }

                    // Verify and obtain the meshing operation if the physics based meshing requested a meshing operation
                    IOperationHandler<MeshOperation>? generateMeshHandler = null;
                    var meshBacking = generatePamMeshControlsHandler.RequiredMeshBacking;
                    // generateMeshHandler stays null when no backing is needed, and the context is
                    // then built with a null mesh handler.
                    if (meshBacking is not null && !_moduleManager.OperationManager.TryGetGenerateMeshHandler(meshBacking, out generateMeshHandler))
                    {
                        throw new NotSupportedException("The mesh backing required for the simulation's Physics Aware Meshing is not available");
                    }

                    // The protected topology is worked out from the same three views given to the
                    // context, so both see the same simulation and workspace state.
                    return new GeneratePhysicsAwareMeshContext(
                        builder.ModuleManager,
                        operationId,
                        builder.Logger,
                        builder.FileManager,
                        generateMeshHandler,
                        generatePamMeshControlsHandler,
                        simulationView,
                        meshWorkspaceView,
                        geometryView,
                        GetProtectedTopology(geometryView, simulationView, meshWorkspaceView));
                })
                .WithHandler(context =>
                {
                    // When the PAM handler is unavailable this step gives the builder null instead
                    // of throwing.
                    if (!_moduleManager.OperationManager.TryGetGeneratePamMeshHandler(out var generatePhysicsAwareMeshHandler))
                    {
                        return null;
                    }

                    return generatePhysicsAwareMeshHandler;
                })
                .WithValidation(_ruleEngine, context => new PamRuleContext(context.Logger, operationId, context.Geometry, context.MeshWorkspace, context.Simulation))
                .WithSaveOutputToDB<ArtemisGeneratePamMeshOperationEntity>(_repositories, ex => _ruleEngine.DtoMapper.Map<RuleResultDto>(ex.ToRuleResult()))
                .Start(_moduleManager, _logger, _rootFileManager);
        }

        /// <summary>
        /// Gathers the parts that boundary physics conditions refer to. For example, two boundaries
        /// on faces of the same part add that part only once, because the result is a set.
        /// </summary>
        private ISet<IPartView> GetProtectedTopology(
            IGeometryView? geometryView,
            ISimulationView? simulationView,
            IMeshWorkspaceView? meshWorkspaceView)
        {
            // An empty set is returned when geometry or simulation is missing, so callers always
            // get a non-null set.
            var protectedParts = new HashSet<IPartView>();

            if (geometryView is null || simulationView is null)
            {
                return protectedParts;
            }

            // The provider combines simulation and workspace views for location lookup;
            // meshWorkspaceView may be null here.
            var contributor = new CompoundObjectProvider(simulationView, meshWorkspaceView);

            if (simulationView.Options.GetSimulationType() is SimulationType.Electromagnetic3d)
            {
                // Enclosures are not protected in Hertz-A
                return protectedParts;
            }

            // Of each region's physics conditions, only those whose base definition is a
            // PhysicsLocationBoundaryDto add parts.
            foreach (var region in simulationView.PhysicsRegions)
            {
                foreach (var location in region.Value.PhysicsConditions.Select(pc => pc.Value.BaseDefinition).OfType<PhysicsLocationBoundaryDto>())
                {
                    // A location that can't be resolved against the geometry is skipped, so its
                    // parts are not protected and no error is raised.
                    if (geometryView.TryGetLocationView(location.Location, contributor, out var views) is false)
                    {
                        continue;
                    }

                    // Referenced object scopes are broken down into parts, and UnionWith drops any
                    // part already added by an earlier boundary.
                    protectedParts.UnionWith(views.DecomposeReferencedObjectScopes().GetAllReferencedParts());
                }
            }

            return protectedParts;
        }
    }
}
