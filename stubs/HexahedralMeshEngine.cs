// Stand-in for the meshing engine: splits each box part of the geometry stand-in into a grid of hexahedra.
namespace Melmedex.Artemis.Mesh.Engine
{
    using Melmedex.Artemis.Geometry.Kernel;
    using Melmedex.Artemis.Mesh.Module.Contracts.Handlers.Operations;
    using Melmedex.Artemis.Mesh.Pam.Contracts.Handlers.Operations;
    using Melmedex.Artemis.Module.Contracts.Handlers.Operations;
    using Melmedex.Artemis.Simulation.Contracts.Data.Operations;

    public class HexahedralMeshHandler : IOperationHandler<MeshOperation>
    {
        public Task<object?> RunAsync(MeshOperation operation, object context)
        {
            var (geometry, size, protectedParts) = (GeneratePamMeshControls)context;
            var mesh = new MeshData([], []);
            foreach (var part in ((BoxGeometryView)geometry).Parts)
            {
                var extent = part.Max.Zip(part.Min, (max, min) => max - min).ToArray();
                if (extent.Any(length => length < size) && !protectedParts.Contains(part))
                {
                    continue;
                }

                var cells = extent.Select(length => Math.Max(1, (int)Math.Ceiling(length / size))).ToArray();
                int[] strides = [1, cells[0] + 1, (cells[0] + 1) * (cells[1] + 1)];
                int[] corners = [0, 1, 1 + strides[1], strides[1]];
                int[] offsets = [.. corners, .. corners.Select(corner => corner + strides[2])];
                var first = mesh.Nodes.Count;
                for (var node = 0; node < strides[2] * (cells[2] + 1); node++)
                {
                    int[] at = [node % strides[1], node / strides[1] % (cells[1] + 1), node / strides[2]];
                    mesh.Nodes.Add([.. at.Select((index, axis) => part.Min[axis] + (index * extent[axis] / cells[axis]))]);
                    if (at.Zip(cells).All(pair => pair.First < pair.Second))
                    {
                        mesh.Elements.Add([.. offsets.Select(offset => first + node + offset)]);
                    }
                }
            }

            return Task.FromResult<object?>(mesh);
        }
    }
}
