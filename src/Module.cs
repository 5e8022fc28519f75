/*
 * Defines how modules run operations. OperationManager holds handlers keyed by handler type and an
 * optional key. OperationRequestBuilder stores stage delegates through its With methods, then
 * Start runs context creation, handler lookup and validation in that order and returns the code of
 * the first failing stage. A started run is saved as an operation entity before its background
 * task begins. The task is recorded in ActiveOperations so that only one operation of each type
 * runs at a time.
 */
namespace Melmedex.Artemis.Module.Contracts
{
    using Melmedex.Artemis.Module.Contracts.Handlers.Operations;

    public enum ModuleIdentifier
    {
        Pam
    }

    public interface IModuleManager
    {
        OperationManager OperationManager { get; }

        T? GetOrDefaultFromStore<T>(Guid id);
    }
}

namespace Melmedex.Artemis.Module.Contracts.Handlers.Operations
{
    using Melmedex.Artemis.Rules.Contracts;
    using Melmedex.Artemis.Rules.Contracts.RuleResults;

    /// <summary>
    /// Contravariant, so a handler of MeshOperation also serves as a handler of
    /// GeneratePhysicsAwareMeshOperation. Validate by default just evaluates the rule engine
    /// against the context.
    /// </summary>
    public interface IOperationHandler<in TOperation>
    {
        RuleReport Validate(IRuleEngine ruleEngine, IRuleContext context) => ruleEngine.Evaluate(context);

        Task<object?> RunAsync(TOperation operation, object context);
    }

    // Handlers by type and key; the last task started per operation type.
    public class OperationManager
    {
        private readonly Dictionary<(Type, object?), object> _handlers = new();

        public Dictionary<Type, Task> ActiveOperations { get; } = new();

        /// <summary>
        /// THandler is the compile-time type, so a handler must be registered under the type it is
        /// later looked up by, for example IOperationHandler&lt;MeshOperation&gt; rather than its
        /// class. A second registration with the same type and key replaces the first.
        /// </summary>
        public void Register<THandler>(THandler handler, object? key = null) => _handlers[(typeof(THandler), key)] = handler;

        /// <summary>
        /// False when nothing is registered under that type and key. The cast cannot fail, because
        /// the entry was stored under typeof(THandler).
        /// </summary>
        public bool TryGetHandler<THandler>(object? key, out THandler handler) => (handler = (THandler)_handlers.GetValueOrDefault((typeof(THandler), key))) is not null;
    }
}

namespace Melmedex.Artemis.Module.Contracts.Handlers.Operations.Request
{
    using System.Text.Json.Serialization;

    using Melmedex.Artemis.Data.Contracts.Repositories;
    using Melmedex.Artemis.Data.Contracts.RuleResults;
    using Melmedex.Artemis.Data.Contracts.State.Operations;
    using Melmedex.Artemis.Geometry.Data.Contracts.Views;
    using Melmedex.Artemis.Module.Contracts.Persistence;
    using Melmedex.Artemis.Rules.Contracts;
    using Melmedex.Artemis.Simulation.Contracts.Data.Operations;

    /// <summary>
    /// Written by name, for example "ValidationFailed" rather than 3.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum OperationRequestFailureCode
    {
        None,
        ContextCreationFailed,
        HandlerNotFound,
        ValidationFailed,
        OperationInProgress
    }

    public record ActiveOperation(Task Task);

    public record OperationRequestStartResult<TOp>(OperationRequestFailureCode Code, ActiveOperation? ActiveOperation);

    public class OperationRequestBuilder<TOp, TCtx>(TOp operation)
        where TOp : MeshOperation
    {
        private Func<OperationRequestBuilder<TOp, TCtx>, TCtx> _createContext;
        private Func<TCtx, IOperationHandler<TOp>?> _getHandler;
        private Func<IOperationHandler<TOp>, TCtx, bool> _validate;
        private IRootRepositorySource _repositories;
        private Func<IOperationEntity> _createEntity;
        private Func<Exception, RuleResultDto> _mapError;

        public IModuleManager ModuleManager { get; private set; }

        public ILogger Logger { get; private set; }

        public IFileManager FileManager { get; private set; }

        /// <summary>
        /// Reads ModuleManager, which Start sets, so this is usable only from within the context
        /// factory or later.
        /// </summary>
        public IGeometryView? GetGeometryViewSafe(Guid geometryId) => ModuleManager.GetOrDefaultFromStore<IGeometryView>(geometryId);

        public OperationRequestBuilder<TOp, TCtx> WithContext(Func<OperationRequestBuilder<TOp, TCtx>, TCtx> createContext) => With(() => _createContext = createContext);

        public OperationRequestBuilder<TOp, TCtx> WithHandler(Func<TCtx, IOperationHandler<TOp>?> getHandler) => With(() => _getHandler = getHandler);

        /// <summary>
        /// The rule context is built from the operation context during Start, and the request
        /// passes only if every rule in the report passes.
        /// </summary>
        public OperationRequestBuilder<TOp, TCtx> WithValidation(IRuleEngine ruleEngine, Func<TCtx, IRuleContext> createRuleContext) =>
            With(() => _validate = (handler, context) => handler.Validate(ruleEngine, createRuleContext(context)).Passed);

        public OperationRequestBuilder<TOp, TCtx> WithSaveOutputToDB<TEntity>(IRootRepositorySource repositories, Func<Exception, RuleResultDto> mapError)
            where TEntity : IOperationEntity, new() =>
            With(() => (_repositories, _createEntity, _mapError) = (repositories, () => new TEntity { Id = operation.OperationId }, mapError));

        /// <summary>
        /// Returns an already completed task, and the run itself is the task inside
        /// ActiveOperation. Every stage delegate is invoked, so WithHandler, WithValidation and
        /// WithSaveOutputToDB must all be called first.
        /// </summary>
        public Task<OperationRequestStartResult<TOp>> Start(IModuleManager moduleManager, ILogger logger, IFileManager fileManager)
        {
            (ModuleManager, Logger, FileManager) = (moduleManager, logger, fileManager);
            TCtx context;
            try
            {
                context = _createContext(this);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Could not create the context of operation {OperationId}", operation.OperationId);
                return Result(OperationRequestFailureCode.ContextCreationFailed);
            }

            if (_getHandler(context) is not { } handler)
            {
                return Result(OperationRequestFailureCode.HandlerNotFound);
            }

            if (!_validate(handler, context))
            {
                return Result(OperationRequestFailureCode.ValidationFailed);
            }

            var active = moduleManager.OperationManager.ActiveOperations;
            // The check and the insert happen under one lock, so two concurrent starts of the same
            // type cannot both pass. A finished or faulted task counts as completed and lets a new
            // run in.
            lock (active)
            {
                // Keyed by operation type alone, so any run of TOp blocks another, whatever its
                // operation id.
                if (active.TryGetValue(typeof(TOp), out var running) && !running.IsCompleted)
                {
                    return Result(OperationRequestFailureCode.OperationInProgress);
                }

                var entity = _createEntity();
                // Saved before the task starts, so the entry is listed while the run is in
                // progress, with Result still null.
                _repositories.Save(entity.Id, entity);
                // An error is stored as the entity's result, and the task faults.
                var task = active[typeof(TOp)] = Task.Run(async () =>
                {
                    try
                    {
                        entity.Result = await handler.RunAsync(operation, context);
                    }
                    catch (Exception ex)
                    {
                        entity.Result = _mapError(ex);
                        throw;
                    }
                });
                return Result(OperationRequestFailureCode.None, new(task));
            }
        }

        private OperationRequestBuilder<TOp, TCtx> With(Action configure)
        {
            configure();
            return this;
        }

        private static Task<OperationRequestStartResult<TOp>> Result(OperationRequestFailureCode code, ActiveOperation? activeOperation = null) =>
            Task.FromResult(new OperationRequestStartResult<TOp>(code, activeOperation));
    }
}

namespace Melmedex.Artemis.Module.Contracts.Persistence
{
    public interface IFileManager
    {
        string GetPersistedDataPath(ModuleIdentifier module, Guid id);

        void DeletePersistedData(ModuleIdentifier module, Guid id);
    }
}
