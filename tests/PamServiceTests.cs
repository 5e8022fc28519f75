/*
 * Runs the service end to end through an in-process test host, with the persisted data folder
 * moved to a fresh temporary directory. The helpers build request paths from fixed geometry,
 * simulation and workspace ids, send the requests and return each body as text whatever the status
 * code. The tests cover validation, blocking and background runs, listing and deleting outputs,
 * and the order in which a start request fails.
 */
namespace Melmedex.Artemis.Services.Pam.Tests
{
    using Melmedex.Artemis.Module.Contracts;
    using Melmedex.Artemis.Module.Contracts.Handlers.Operations;
    using Melmedex.Artemis.Simulation.Contracts.Data.Operations;

    using Microsoft.AspNetCore.Mvc.Testing;
    using Microsoft.Extensions.DependencyInjection;

    using Xunit;

    public class PamServiceTests
    {
        private readonly string _persisted = Directory.CreateTempSubdirectory().FullName;
        private readonly IServiceProvider _services;
        private readonly HttpClient _client;

        public PamServiceTests()
        {
            // UseSetting overrides PersistedDataRoot, so mesh files land in the folder that
            // MeshFile reads.
            var factory = new WebApplicationFactory<Program>().WithWebHostBuilder(builder => builder.UseSetting("PersistedDataRoot", _persisted));
            (_services, _client) = (factory.Services, factory.CreateClient());
        }

        [Fact]
        public async Task Validate_GivesOneResultPerRule_AndNamesTheMissingGeometry()
        {
            // Four "passed":true occurrences split the body into five parts, one part per PAM
            // rule.
            Assert.Equal(5, (await _client.GetStringAsync(Query("validate"))).Split("\"passed\":true").Length);
            // Replacing the prefix turns the geometry id into one that is not stored.
            Assert.Equal("No geometry found for id a1111111-0000-0000-0000-000000000001", await Send(HttpMethod.Get, Query("validate").Replace("a0000000", "a1111111")));
            Assert.Contains("\"ElementSizeAboveZero\",\"passed\":false", await Send(HttpMethod.Get, Query("validate", workspace: "2")));
        }

        [Fact]
        public async Task Run_MeshesBySimulationType_AndGetGivesTheOutput()
        {
            // base and the protected thin-plate: 2x2x1 cells, 18 nodes each; block: 3x1x1 cells, 16 nodes; thin-fin is dropped.
            var id = await Run("1");
            // The counts add up as 18 + 18 + 16 = 52 nodes and 4 + 4 + 3 = 11 hexahedra.
            Assert.Equal("{\"meshBacking\":\"Hexahedral\",\"elementSize\":1,\"protectedPartIds\":[\"base\",\"thin-plate\"],\"nodeCount\":52,\"elementCount\":11}", await _client.GetStringAsync($"pam/{id}"));
            Assert.True(File.Exists(MeshFile(id)));

            id = await Run("2");
            // Simulation 2 gets no mesh backing, so no mesh is made and no file is written.
            Assert.Equal("{\"meshBacking\":null,\"elementSize\":1,\"protectedPartIds\":[],\"nodeCount\":0,\"elementCount\":0}", await _client.GetStringAsync($"pam/{id}"));
            Assert.False(File.Exists(MeshFile(id)));
        }

        [Fact]
        public async Task Start_ReturnsTheIdAtOnce_AndTheOutputComesWhenTheRunEnds()
        {
            var id = Guid.NewGuid();
            Assert.Equal($"\"{id}\"", await Send(HttpMethod.Post, Query("start", id)));
            // Start answers before the run ends, so the test polls for the output.
            await Until(async () => (await Send(HttpMethod.Get, $"pam/{id}")).Contains("\"elementCount\":11"));
        }

        [Fact]
        public async Task ListGivesTheStoredIds_AndDeleteRemovesTheEntryAndMeshFile()
        {
            var id = await Run("1");
            Assert.Equal($"[\"{id}\"]", await _client.GetStringAsync("pam"));
            Assert.Equal($"\"{id}\"", await Send(HttpMethod.Delete, $"pam?operationId={id}"));
            Assert.False(File.Exists(MeshFile(id)));
            Assert.Equal("[]", await _client.GetStringAsync("pam"));
            Assert.Equal("Mesh does not exist", await Send(HttpMethod.Delete, $"pam?operationId={id}"));
        }

        [Fact]
        public async Task Start_StopsAtTheFirstFailingStage_AndAFailedMeshAbortsTheRun()
        {
            var operations = _services.GetRequiredService<IModuleManager>().OperationManager;
            var mesh = new TaskCompletionSource<object>();
            // Replaces the Hexahedral handler in the host's shared manager with one that finishes
            // only when the test sets its result.
            operations.Register<IOperationHandler<MeshOperation>>(new PendingMeshHandler(mesh.Task), "Hexahedral");
            // Both of these failures come from stages before the in-progress check.
            Assert.Equal("\"ContextCreationFailed\"", await Send(HttpMethod.Post, Query("start", simulation: "9")));
            Assert.Equal("\"ValidationFailed\"", await Send(HttpMethod.Post, Query("start", workspace: "2")));

            var run = Send(HttpMethod.Post, Query("run", Guid.NewGuid()));
            // The saved entity appears in the list once the run has started.
            await Until(async () => await _client.GetStringAsync("pam") != "[]");
            Assert.Equal("\"OperationInProgress\"", await Send(HttpMethod.Post, Query("start")));
            // Faulting the mesh ends the pending run, which then reports the abort.
            mesh.SetException(new InvalidOperationException());
            Assert.Equal("Mesh was aborted", await run);
        }

        private static string Query(string action, Guid operationId = default, string simulation = "1", string workspace = "1") =>
            $"pam/{action}?meshWorkspaceId=e0000000-0000-0000-0000-00000000000{workspace}&geometryId=a0000000-0000-0000-0000-000000000001&simulationId=d0000000-0000-0000-0000-00000000000{simulation}&operationId={operationId}";

        private static async Task Until(Func<Task<bool>> done)
        {
            // Up to 50 checks, 100 ms apart, about five seconds in all, followed by one last check
            // that must pass.
            for (var tries = 0; tries < 50 && !await done(); tries++)
            {
                await Task.Delay(100);
            }

            Assert.True(await done());
        }

        private string MeshFile(Guid id) => Path.Combine(_persisted, "Pam", $"{id}.json");

        private async Task<string> Send(HttpMethod method, string url) => await (await _client.SendAsync(new(method, url))).Content.ReadAsStringAsync();

        private async Task<Guid> Run(string simulation)
        {
            var id = Guid.NewGuid();
            // Callers read the output right after this, so they count on run answering only once
            // the operation is over.
            Assert.Equal($"\"{id}\"", await Send(HttpMethod.Post, Query("run", id, simulation)));
            return id;
        }

        private class PendingMeshHandler(Task<object> mesh) : IOperationHandler<MeshOperation>
        {
            public Task<object> RunAsync(MeshOperation operation, object context) => mesh;
        }
    }
}
